/*
 * Holds the agent's settings: local folder layout, server address and credentials, retry timings,
 * and logging and notification options. The parameterless constructor sets defaults, and the
 * IConfiguration constructor then overlays values through ReadPropertiesFromConfiguration. Read
 * layers prefixed environment variables and command-line switches and builds once, only to learn
 * ConfigFilePath. It then adds that JSON or INI file and builds again. Path settings are stored
 * raw, often with brace tokens such as {RootDirectory}, and their getters pass them through the
 * substitution helpers on each read. Validate enforces the required settings, and ToStrings and
 * WriteToLog dump the resolved values with secrets masked.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using EnterpriseDT.Util.Debug;
using Microsoft.Extensions.Configuration;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Path getters call the substitution helpers every time they are read, so they return a
	/// computed value rather than the stored text. The stored text for the defaults still holds the
	/// brace tokens.
	/// </summary>
	public class AgentConfiguration : Configuration
	{
		/// <summary>
		/// Shared by every instance and by the static Read, which uses it to warn when the config
		/// file is missing.
		/// </summary>
		private static Logger Log = Logger.GetLogger(nameof(AgentConfiguration));
		/// <summary>
		/// Built-in defaults, computed once when the type is first used. A backslash directory
		/// separator selects the Windows layout under the machine-wide application data folder,
		/// with capitalised names. Any other separator selects a lowercase layout under the user's
		/// home folder.
		/// </summary>
		private static class PathDefaults
		{
			private static readonly string CommonApplicationDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			private static readonly string UserProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

			/// <summary>
			/// Only RootDirectory is a complete path here. Every other path below is a template
			/// starting with {RootDirectory} or {LogDirectoryPath}, left for the property getters
			/// to resolve.
			/// </summary>
			internal static readonly string RootDirectory = System.IO.Path.DirectorySeparatorChar == '\\' ?
				CommonApplicationDataDir + "\\Northwind Software\\CompleteAgent" :
				UserProfileDir + "/completeagent";

			internal static readonly string ConfigFilePath = System.IO.Path.DirectorySeparatorChar == '\\' ?
				"{RootDirectory}\\CompleteAgent.ini" :
				"{RootDirectory}/completeagent.ini";

			internal static readonly string UploadDir = System.IO.Path.DirectorySeparatorChar == '\\' ?
				"{RootDirectory}\\Uploads\\ToBeUploaded" :
				"{RootDirectory}/uploads/tobeuploaded";
			internal static readonly string UploadCompletedDir = System.IO.Path.DirectorySeparatorChar == '\\' ?
				"{RootDirectory}\\Uploads\\Completed" :
				"{RootDirectory}/uploads/completed/";
			internal static readonly string DownloadCompletedDir = System.IO.Path.DirectorySeparatorChar == '\\' ?
				"{RootDirectory}\\Downloads\\Completed" :
				"{RootDirectory}/downloads/completed";
			internal static readonly string DownloadInProgressDir = System.IO.Path.DirectorySeparatorChar == '\\' ?
				"{RootDirectory}\\Downloads\\InProgress" :
				"{RootDirectory}/downloads/inprogress";
			internal static readonly string UploadFailedDir = System.IO.Path.DirectorySeparatorChar == '\\' ?
				"{RootDirectory}\\Uploads\\Failed" :
				"{RootDirectory}/uploads/failed";
			internal static readonly string DownloadFailedDir = System.IO.Path.DirectorySeparatorChar == '\\' ?
				"{RootDirectory}\\Downloads\\Failed" :
				"{RootDirectory}/downloads/failed";


			internal static readonly string LogDirectoryPath = System.IO.Path.DirectorySeparatorChar == '\\' ?
				"{RootDirectory}\\Logs" :
				"{RootDirectory}/logs";
			/// <summary>
			/// This template refers to {LogDirectoryPath}, whose own default refers to
			/// {RootDirectory}. Resolving the default therefore involves two levels of tokens, and
			/// the same holds for NotificationFilePath.
			/// </summary>
			internal static readonly string LogFilePath = System.IO.Path.DirectorySeparatorChar == '\\' ?
				"{LogDirectoryPath}\\Diagnostics.log" :
				"{LogDirectoryPath}/diagnostics.log";

			internal static readonly string NotificationFilePath = System.IO.Path.DirectorySeparatorChar == '\\' ? 
				"{LogDirectoryPath}\\Notifications.log" :
				"{LogDirectoryPath}/notifications.log";

			/// <summary>
			/// Space-separated field names; whatever value ends up configured is checked by
			/// Validate through ELFWriter.ParseFields.
			/// </summary>
			public static readonly string NotificationFields = "Date Time Status Path BytesOffset BytesTransferred";
		}


		/// <summary>
		/// Backing fields hold values exactly as assigned, including unresolved brace tokens. Only
		/// the getters apply substitution and EnsureTrailingSlash, so code in this class that reads
		/// a field directly sees the raw text.
		/// </summary>
		private string _rootDirectory;
		private string _configFilePath;
		private string _uploadDir;
		private string _uploadCompletedDir;
		private string _uploadFailedDir;
		private string _downloadCompletedDir;
		private string _downloadInProgressDir;
		private string _downloadFailedDir;
		private string _serverAddress;
		private int _serverPort;
		private string _userName;
		private string _password;
		private string _privateKeyFilePath;
		private string _privateKeyPassword;
		private string _remoteUploadDir;
		private string _remoteDownloadDir;
		private TimeSpan _retryInterval;
		private TimeSpan _retryFor;
		private TimeSpan _restartPeriod;
		private TimeSpan _delayPeriod;

		private bool _quiet;
		private bool _logToConsole;
		private LogLevel _logLevel;
		private string _logDirectoryPath;
		private string _logFilePath;
		private int _logMaxFiles;
		private int _logMaxSize;
		private bool _logEachFailure;

		private string _notificationFilePath;
		private string _notificationFields;

		private bool _autoCreateDirectories;

		/// <summary>
		/// When true, which is the default, Validate skips all of its directory existence checks.
		/// </summary>
		public bool AutoCreateDirectories
		{
			get => _autoCreateDirectories;
			set => _autoCreateDirectories = value;
		}

		public string RootDirectory
		{
			// An empty or "." root means the process's current working directory, fetched on every
			// read, so the root follows later changes of working directory. The result goes
			// through SubstituteSpecialCharacters, not SubstitutePropertyValues.
			get => SubstituteSpecialCharacters((_rootDirectory == "" || _rootDirectory == ".") ? System.IO.Directory.GetCurrentDirectory() : _rootDirectory);
			set => _rootDirectory = value;
		}
		public string ConfigFilePath
		{
			get => SubstitutePropertyValues(_configFilePath);
			set => _configFilePath = value;
		}
		/// <summary>
		/// The lock file sits inside the upload directory, so it moves whenever UploadDir changes.
		/// Path.Combine copes with UploadDir whether or not it ends in a separator.
		/// </summary>
		public string LockFilePath => System.IO.Path.Combine(UploadDir, "CompleteAgent.lock");
		public string UploadDir
		{
			// Each local directory property below follows the same pattern. The getter resolves
			// tokens first and then applies EnsureTrailingSlash, while the setter stores the raw
			// template.
			get => EnsureTrailingSlash(SubstitutePropertyValues(_uploadDir));
			set => _uploadDir = value;
		}
		public string UploadCompletedDir
		{ 
			get => EnsureTrailingSlash(SubstitutePropertyValues(_uploadCompletedDir));
			set => _uploadCompletedDir = value;
		}
		public string UploadFailedDir
		{
			get => EnsureTrailingSlash(SubstitutePropertyValues(_uploadFailedDir));
			set => _uploadFailedDir = value;
		}
		public string DownloadCompletedDir
		{
			get => EnsureTrailingSlash(SubstitutePropertyValues(_downloadCompletedDir));
			set => _downloadCompletedDir = value;
		}

		public string DownloadInProgressDir
		{
			get => EnsureTrailingSlash(SubstitutePropertyValues(_downloadInProgressDir));
			set => _downloadInProgressDir = value;
		}

		/// <summary>
		/// The record file lives in the completed-downloads folder; its leading dot makes it a
		/// hidden file on Unix-like systems.
		/// </summary>
		public string DownloadRecordPath => System.IO.Path.Combine(DownloadCompletedDir, ".activedownloads");

		public string DownloadFailedDir
		{
			get => EnsureTrailingSlash(SubstitutePropertyValues(_downloadFailedDir));
			set => _downloadFailedDir = value;
		}
		public string ServerAddress
		{
			get => _serverAddress;
			set => _serverAddress = value;
		}
		public int ServerPort
		{
			get => _serverPort;
			set => _serverPort = value;
		}
		public string UserName
		{
			get => _userName;
			set => _userName = value;
		}
		public string Password
		{
			get => _password;
			set => _password = value;
		}
		public string RemoteUploadDir
		{
			get => _remoteUploadDir;
			set => _remoteUploadDir = value;
		}
		public string RemoteDownloadDir
		{
			get => _remoteDownloadDir;
			set => _remoteDownloadDir = value;
		}
		public string PrivateKeyFilePath
		{
			// The key path is resolved like the directory settings but gets no trailing separator,
			// since it names a file.
			get => SubstitutePropertyValues(_privateKeyFilePath);
			set => _privateKeyFilePath = value;
		}
		public string PrivateKeyPassword
		{
			get => _privateKeyPassword;
			set => _privateKeyPassword = value;
		}
		public TimeSpan RetryInterval
		{
			get => _retryInterval;
			set => _retryInterval = value;
		}
		public TimeSpan RetryFor
		{
			get => _retryFor;
			set => _retryFor = value;
		}
		public TimeSpan RestartPeriod
		{
			get => _restartPeriod;
			set => _restartPeriod = value;
		}
		public TimeSpan DelayPeriod
		{
			get => _delayPeriod;
			set => _delayPeriod = value;
		}

		public bool Quiet
		{
			get => _quiet;
			set => _quiet = value;
		}

		public bool LogToConsole
		{
			get => _logToConsole;
			set => _logToConsole = value;
		}
		public LogLevel LogLevel
		{
			get => _logLevel;
			set => _logLevel = value;
		}
		public string LogFilePath
		{
			get => SubstitutePropertyValues(_logFilePath);
			set => _logFilePath = value;
		}
		public string LogDirectoryPath
		{
			get => SubstitutePropertyValues(_logDirectoryPath);
			set => _logDirectoryPath = value;
		}
		public int LogMaxFiles
		{
			get => _logMaxFiles;
			set => _logMaxFiles = value;
		}
		public int LogMaxSize
		{
			get => _logMaxSize;
			set => _logMaxSize = value;
		}

		public bool LogEachFailure
		{
			get => _logEachFailure;
			set => _logEachFailure = value;
		}

		/// <summary>
		/// An empty or whitespace value turns off the notification-field checks in Validate.
		/// </summary>
		public string NotificationFilePath
		{
			get => SubstitutePropertyValues(_notificationFilePath);
			set => _notificationFilePath = value;
		}
		public string NotificationFields
		{
			get => _notificationFields;
			set => _notificationFields = value;
		}

		/// <summary>
		/// Directory paths receive the PathDefaults templates rather than resolved paths, so they
		/// keep following RootDirectory. ServerAddress, UserName, Password, PrivateKeyFilePath and
		/// both remote directories stay null. Validate therefore fails until an address, a user and
		/// a credential are supplied.
		/// </summary>
		public AgentConfiguration()
		{
			AutoCreateDirectories = true;
			RootDirectory = PathDefaults.RootDirectory;
			ConfigFilePath = PathDefaults.ConfigFilePath;
			UploadDir = PathDefaults.UploadDir;
			UploadCompletedDir = PathDefaults.UploadCompletedDir;
			UploadFailedDir = PathDefaults.UploadFailedDir;
			DownloadCompletedDir = PathDefaults.DownloadCompletedDir;
			DownloadInProgressDir = PathDefaults.DownloadInProgressDir;
			DownloadFailedDir = PathDefaults.DownloadFailedDir;
			// Set to an empty string rather than null; ToStrings shows an empty value for it
			// either way.
			PrivateKeyPassword = string.Empty;
			// 22 is the well-known SSH port and matches the default quoted in GetHelp.
			ServerPort = 22;
			// TimeSpan(hours, minutes, seconds) gives a 10-second retry interval, one hour of
			// retrying, a 24-hour restart period and a 5-second delay. These match the defaults
			// quoted in GetHelp.
			RetryInterval = new TimeSpan(0, 0, 10);
			RetryFor = new TimeSpan(1, 0, 0);
			RestartPeriod = new TimeSpan(24, 0, 0);
			DelayPeriod = new TimeSpan(0, 0, 5);
			Quiet = false;
			LogToConsole = false;
			LogDirectoryPath = PathDefaults.LogDirectoryPath;
			LogFilePath = PathDefaults.LogFilePath;
			LogLevel = LogLevel.Information;
			LogMaxFiles = 10;
			// The defaults of 10 files and 5000000 are both quoted in the help text.
			LogMaxSize = 5000000;
			LogEachFailure = true;
			NotificationFilePath = PathDefaults.NotificationFilePath;
			NotificationFields = PathDefaults.NotificationFields;
		}


		/// <summary>
		/// Chains to the parameterless constructor first, so every field holds its default before
		/// ReadPropertiesFromConfiguration applies the configured values.
		/// </summary>
		public AgentConfiguration(IConfiguration configuration) : this()
		{
			ReadPropertiesFromConfiguration(configuration);
		}

		/// <summary>
		/// Checks run in a fixed order, and the first failure throws a ConfigurationException, so
		/// one call reports at most one problem. Paths are checked in their resolved form, through
		/// the getters.
		/// </summary>
		public void Validate()
		{
			// These existence checks run only when AutoCreateDirectories is false; they cover the
			// root, upload, upload-completed, upload-failed and log directories.
			if(!AutoCreateDirectories)
			{
				if (!System.IO.Directory.Exists(RootDirectory))
				{
					throw new ConfigurationException("Root directory does not exist: RootDirectory = " + RootDirectory);
				}
				if (!System.IO.Directory.Exists(UploadDir))
				{
					throw new ConfigurationException("Upload directory does not exist: UploadDir = " + UploadDir);
				}
				if (!System.IO.Directory.Exists(UploadCompletedDir))
				{
					throw new ConfigurationException("Completed directory does not exist: CompletedDirectoryPath = " + UploadCompletedDir);
				}
				if (!System.IO.Directory.Exists(UploadFailedDir))
				{
					throw new ConfigurationException("FailedPath directory does not exist: FailedDirectoryPath = " + UploadFailedDir);
				}
				if (!System.IO.Directory.Exists(LogDirectoryPath))
				{
					throw new ConfigurationException("Logging directory does not exist, " + LogDirectoryPath);
				}
			}
			if (string.IsNullOrWhiteSpace(ServerAddress))
			{
				throw new ConfigurationException("ServerAddress must be set");
			}
			if (string.IsNullOrWhiteSpace(UserName))
			{
				throw new ConfigurationException("UserName must be set");
			}
			// Either credential is enough. A whitespace-only password counts as missing, so a key
			// file path is then required.
			if (string.IsNullOrWhiteSpace(Password) && string.IsNullOrWhiteSpace(PrivateKeyFilePath))
			{
				throw new ConfigurationException("Password or PrivateKeyFilePath must be set");
			}
			// The key file's existence is checked only when a path is set, so a password-only
			// setup passes.
			if (!string.IsNullOrWhiteSpace(PrivateKeyFilePath) && !System.IO.File.Exists(PrivateKeyFilePath))
			{
				throw new ConfigurationException("Private key file does not exist: PrivateKeyFilePath = " + PrivateKeyFilePath);
			}
			// Notification fields are checked only when a notification file is configured; without
			// a path, even an empty field list passes.
			if (!string.IsNullOrWhiteSpace(NotificationFilePath))
			{
				// The names of the ELFField enum, joined with single spaces, go into both error
				// messages below as the list of accepted values.
				var names = string.Join(" ", Enum.GetNames(typeof(ELFField)));
				if(string.IsNullOrWhiteSpace(NotificationFields))
				{
					throw new ConfigurationException("NotificationFields must contain one or more of: " + names);
				}
				try
				{
					// ParseFields is called only so that it can throw; its result is discarded.
					ELFWriter.ParseFields(NotificationFields);
				}
				catch (ArgumentException ex)
				{
					// The ArgumentException's ParamName goes into the message, and the original
					// exception is not attached as an inner exception.
					throw new ConfigurationException("Unrecognized notification file field, " + ex.ParamName + ".  Must be one of " + names);
				}
			}
		}

		/// <summary>
		/// In the configuration builder, later sources override earlier ones. A key therefore comes
		/// first from the config file, then the command line, then environment variables. A null
		/// args is treated as an empty argument list.
		/// </summary>
		public static AgentConfiguration Read(IEnumerable<string> args = null) 
		{
			// Maps each short and long switch to a configuration key, and several switches can
			// share one key. For example, -fd, -FailedDirectoryPath, -uf and -UploadFailedDir all
			// set UploadFailedDir.
			var switchMappings = new Dictionary<string, string>
			{
				["-rd"] = "RootDirectory",
				["-RootDirectory"] = "RootDirectory",
				["-cf"] = "ConfigFilePath",
				["-ConfigFilePath"] = "ConfigFilePath",
				["-ud"] = "UploadDir",
				["-UploadDir"] = "UploadDir",
				["-cu"] = "UploadCompletedDir",
				["-UploadCompletedDir"] = "UploadCompletedDir",
				["-fd"] = "UploadFailedDir",
				["-FailedDirectoryPath"] = "UploadFailedDir",
				["-uf"] = "UploadFailedDir",
				["-UploadFailedDir"] = "UploadFailedDir",
				["-df"] = "DownloadFailedDir",
				["-DownloadFailedDir"] = "DownloadFailedDir",
				["-dc"] = "DownloadCompletedDir",
				["-DownloadCompletedDir"] = "DownloadCompletedDir",
				["-di"] = "DownloadInProgressDir",
				["-DownloadInProgressDir"] = "DownloadInProgressDir",
				["-s"] = "ServerAddress",
				["-ServerAddress"] = "ServerAddress",
				["-sp"] = "ServerPort",
				["-ServerPort"] = "ServerPort",
				["-su"] = "RemoteUploadDir",
				["-RemoteUploadDir"] = "RemoteUploadDir",
				["-sd"] = "RemoteDownloadDir",
				["-RemoteDownloadDir"] = "RemoteDownloadDir",
				["-u"] = "UserName",
				["-UserName"] = "UserName",
				["-p"] = "Password",
				["-Password"] = "Password",
				["-kf"] = "PrivateKeyFilePath",
				["-PrivateKeyFilePath"] = "PrivateKeyFilePath",
				["-kp"] = "PrivateKeyPassword",
				["-PrivateKeyPassword"] = "PrivateKeyPassword",
				["-ri"] = "RetryInterval",
				["-RetryInterval"] = "RetryInterval",
				["-rf"] = "RetryFor",
				["-RetryFor"] = "RetryFor",
				["-rp"] = "RestartPeriod",
				["-RestartPeriod"] = "RestartPeriod",
				["-dp"] = "DelayPeriod",
				["-DelayPeriod"] = "DelayPeriod",
				["-q"] = "Quiet",
				["-Quiet"] = "Quiet",
				["-lc"] = "LogToConsole",
				["-LogToConsole"] = "LogToConsole",
				["-l"] = "LogLevel",
				["-LogLevel"] = "LogLevel",
				["-lf"] = "LogFilePath",
				["-LogFilePath"] = "LogFilePath",
				["-ld"] = "LogDirectoryPath",
				["-LogDirectoryPath"] = "LogDirectoryPath",
				["-lm"] = "LogMaxFiles",
				["-LogMaxFiles"] = "LogMaxFiles",
				["-ls"] = "LogMaxSize",
				["-LogMaxSize"] = "LogMaxSize",
				["-le"] = "LogEachFailure",
				["-LogEachFailure"] = "LogEachFailure",
				["-np"] = "NotificationFilePath",
				["-NotificationFilePath"] = "NotificationFilePath",
				["-nf"] = "NotificationFields",
				["-NotificationFields"] = "NotificationFields",
			};

			// Environment variables are matched by the prefix and read with the prefix removed
			// from their names. Command-line arguments are added after them, so a switch beats an
			// environment variable for the same key.
			var builder = new ConfigurationBuilder()
				.AddEnvironmentVariables(prefix: "CompleteAgent_")
				.AddCommandLine(args?.ToArray() ?? new string[] { }, switchMappings);

			// This first build exists only to resolve ConfigFilePath. That path may come from -cf
			// or the environment and may depend on a root given by -rd.
			var config = new AgentConfiguration(builder.Build());
			// Without -cf or an environment value, ConfigFilePath is the PathDefaults template, so
			// the file under the resolved root is tried.
			if (!string.IsNullOrWhiteSpace(config.ConfigFilePath))
			{
				// Both file sources are added as required sources. The Exists check is what turns
				// a missing file into a warning instead of an error when the configuration is
				// built.
				if (System.IO.File.Exists(config.ConfigFilePath))
				{
					// The extension test is case-insensitive; any other name, such as one ending
					// in .ini or .conf, is parsed as INI.
					if (config.ConfigFilePath.ToLower().EndsWith(".json"))
					{
						builder.AddJsonFile(config.ConfigFilePath);
					}
					else
					{
						// The file source is added after the command line, so its values override
						// switches and environment variables for the same key.
						builder.AddIniFile(config.ConfigFilePath);
					}
				}
				else
				{
					// A missing file only logs a warning; the environment and command-line
					// settings still apply.
					Log.Warn("Config file does not exist: " + config.ConfigFilePath);
				}
			}

			// This second build includes the file. A ConfigFilePath key inside the file is not
			// followed, because no further file source is added.
			return new AgentConfiguration(builder.Build());
		}

		/// <summary>
		/// Returns the short list, or with includeAllOptions the short list followed by the
		/// remaining options through a deferred Concat. The quoted defaults are the raw
		/// PathDefaults templates, so the help shows text such as {RootDirectory}/logs rather than
		/// resolved directories.
		/// </summary>
		public static IEnumerable<string> GetHelp(bool includeAllOptions)
		{
			var help = new []
			{
				"install - install CompleteAgent as a Windows service",
				"uninstall - uninstall the CompleteAgent service",
				"start - start the CompleteAgent service",
				"stop - stop the CompleteAgent service",
				"-rd or -RootDirectory - the base directory under which all files and directories will be placed by default - defaults to " + PathDefaults.RootDirectory,
				"-s or -ServerAddress - IP address or host-name of server",
				"-sp or -ServerPort - server port - defaults to 22",
				"-u or -UserName - user-name of account on server",
				"-p or -Password - password of account on server",
				"-kf or -PrivateKeyFilePath - path of private key file to use",
				"-kp or -PrivateKeyPassword - password for private key file",
				"-su or -RemoteUploadDir - remote target directory on server for uploads - defaults to user's home directory",
				"-sd or -RemoteDownloadDir - remote target directory on server for polling for downloads - if not supplied, no polling for downloads is initiated",
				"-l or -LogLevel - logging level (All, Debug, Information, Warning, Error) - defaults to Information",
				"-h or -help - show help for most important options",
				"-hh - show help for all options",
			};
			var otherOptionsHelp = new[]
			{
				"-cf or -ConfigFilePath - path of the configuration file - defaults to " + PathDefaults.ConfigFilePath,
				"-ud or -UploadDir - local directory in which files should be dropped - defaults to " + PathDefaults.UploadDir,
				"-cu or -UploadCompletedDir - local directory to which files are moved after they've been uploaded successfully - defaults to " + PathDefaults.UploadCompletedDir,
				"-uf or -UploadFailedDir - local directory to which files are moved after CompleteAgent has given up trying to upload them - defaults to " + PathDefaults.UploadFailedDir,
				"-df or -DownloadFailedDir - local directory to which partially downloaded files are moved after CompleteAgent has given up trying to download them - defaults to " + PathDefaults.DownloadFailedDir,
				"-dc or -DownloadCompletedDir - local directory to which downloaded files are moved after they've been downloaded successfully - defaults to " + PathDefaults.DownloadCompletedDir,
				"-di or -DownloadInProgressDir - local directory to which downloaded files are temporarily written to - defaults to " + PathDefaults.DownloadInProgressDir,
				"-ri or -RetryInterval - time to wait before retrying a transfer - defaults to 0:00:10",
				"-rf or -RetryFor - time to keep retrying for - defaults to 1:00:00",
				"-rp or -RestartPeriod - time before restarting the transfer of inaccessible files - defaults to 24:00:00",
				"-dp or -DelayPeriod - time before initiating processing after new file is dropped in UploadDir - defaults to 00:00:05",
				"-q or -Quiet - don't write any output to console - defaults to false",
				"-lc or -LogToConsole - log to console - defaults to false",
				"-lf or -LogFilePath - path of logging files - defaults to " + PathDefaults.LogFilePath,
				"-ld or -LogDirectoryPath - path of directory logging files - defaults to " + PathDefaults.LogDirectoryPath,
				"-lm or -LogMaxFiles - maximum number of (rolling) log files - defaults to 10",
				"-ls or -LogMaxSize - maximum size of each (rolling) log file - defaults to 5000000",
				"-le or -LogEachFailure - keep a separate log file for each failure (file-name is name of file plus .log)- defaults to true",
				"-np or -NotificationFilePath - path of notification file (format is Extended Logging Format)",
				"-nf or -NotificationFields - fields of notification file - defaults to " + PathDefaults.NotificationFields,
			};
			return includeAllOptions ? help.Concat(otherOptionsHelp) : help;
		}

		/// <summary>
		/// Gives one line per setting from ToStrings, separated by Environment.NewLine.
		/// </summary>
		public override string ToString()
		{
			return string.Join(Environment.NewLine, ToStrings());
		}

		/// <summary>
		/// Values come through the getters, so paths appear resolved. Password and
		/// PrivateKeyPassword appear as eight asterisks when set, and empty when null or empty.
		/// </summary>
		public string[] ToStrings()
		{
			return new[]
			{
				$"AutoCreateDirectories = {AutoCreateDirectories}",
				"RootDirectory = " + RootDirectory,
				"ConfigFilePath = " + ConfigFilePath,
				"UploadDir = " + UploadDir,
				"UploadCompletedDir = " + UploadCompletedDir,
				"UploadFailedDir = " + UploadFailedDir,
				"DownloadFailedDir = " + DownloadFailedDir,
				"DownloadCompletedDir = " + DownloadCompletedDir,
				"DownloadInProgressDir = " + DownloadInProgressDir,
				"ServerAddress = " + ServerAddress,
				$"ServerPort = {ServerPort}",
				"UserName = " + UserName,
				"Password = " + (string.IsNullOrEmpty(Password) ? "" : "********"),
				"PrivateKeyFilePath = " + PrivateKeyFilePath,
				"PrivateKeyPassword = " + (string.IsNullOrEmpty(PrivateKeyPassword) ? "" : "********"),
				"RemoteUploadDir = " + RemoteUploadDir,
				"RemoteDownloadDir = " + RemoteDownloadDir,
				$"RetryInterval = {RetryInterval}",
				$"RetryFor = {RetryFor}",
				$"RestartPeriod = {RestartPeriod}",
				$"DelayPeriod = {DelayPeriod}",
				$"Quiet = {Quiet}",
				$"LogToConsole = {LogToConsole}",
				$"LogLevel = {LogLevel}",
				"LogDirectoryPath = " + LogDirectoryPath,
				$"LogMaxFiles = {LogMaxFiles}",
				$"LogMaxSize = {LogMaxSize}",
				$"LogEachFailure = {LogEachFailure}",
				"NotificationFilePath = " + NotificationFilePath,
				"NotificationFields = " + NotificationFields,
			};
		}

		/// <summary>
		/// Checks the level once up front, so the settings text is not built when the logger would
		/// drop it. Each setting is then written as its own entry at the given level.
		/// </summary>
		public void WriteToLog(Level level)
		{
			if (Log.IsEnabledFor(level))
			{
				// ToString joins with Environment.NewLine, and splitting on it turns the text
				// back into one log entry per setting.
				foreach (var line in ToString().Split(Environment.NewLine))
				{
					Log.Log(level, line);
				}
			}
		}
	}
}
