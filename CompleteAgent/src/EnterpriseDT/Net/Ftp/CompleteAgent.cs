/*
 * Watches a local upload directory and sends each file found there to an SFTP server, and can also
 * poll a remote directory and download new or changed files. Watcher events and the first scan in
 * Start all go through ProcessAsync, which makes sure at most one upload task is running; that
 * task drains the directory pass by pass and ends once a pass finds nothing to do. Each upload
 * goes to a temporary remote name and is then renamed into place; the local file then moves to the
 * completed directory, or to the failed directory once its retry window runs out. The download
 * task keeps name, size and timestamp records in a file to decide what is new, and Stop clears the
 * loop flags and waits for both tasks before releasing the directory lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EnterpriseDT.Util;
using System.IO;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
    public class CompleteAgent
    {
        /// <summary>
        /// One static logger shared by every instance; per-file appenders added in ProcessFile are
        /// attached to the Logger class, so they catch output from this logger too.
        /// </summary>
        private static readonly Logger logger = Logger.GetLogger("CompleteAgent");
        private readonly AgentConfiguration Config;

        /// <summary>
        /// Only top-level entries of the upload directory raise events; Created events trigger a
        /// delayed scan rather than an upload of that one path.
        /// </summary>
        private readonly FileSystemWatcher watcher = new FileSystemWatcher();

        /// <summary>
        /// Guards the start/stop handoff between ProcessAsync and the end of Process, so a file
        /// arriving as a pass finishes still causes another scan.
        /// </summary>
        private readonly object processingLock = new object();
        /// <summary>
        /// True while an upload task is running; Stop clears it to make the pass loop in Process
        /// exit after the current file.
        /// </summary>
        private bool processing = false;
        /// <summary>
        /// Set by each ProcessAsync call and cleared at the start of each pass; if still set when
        /// Process ends, a newer request arrived during the last pass.
        /// </summary>
        private bool rescanRequested = false;

        /// <summary>
        /// Loop flag for PollForDownloads; Stop clears it, and the file listing loop also checks it
        /// so a long listing stops early.
        /// </summary>
        private bool polling = false;

        /// <summary>
        /// Signalled by Stop to cut short the wait between retry passes in Process.
        /// </summary>
        private System.Threading.AutoResetEvent haltRetryEvent = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Used only by the upload task; the downloader has its own connection so the two tasks
        /// never share one session.
        /// </summary>
        private readonly SecureFTPConnection ftpConnection = new SecureFTPConnection();
        private readonly SecureFTPConnection ftpDownloadConnection = new SecureFTPConnection();

        /// <summary>
        /// Handles of the background tasks, kept so Stop can wait for them to finish.
        /// </summary>
        private Task processorTask;
        private Task downloaderTask;

        /// <summary>
        /// Held open with no sharing for the agent's lifetime; that open handle is the lock that
        /// keeps a second instance off the same directory.
        /// </summary>
        private Stream lockStream;
        private ELFWriter logWriter;
        private ELFWriter statusWriter;

        /// <summary>
        /// Keyed by remote file name; records the size and timestamp of the last successful
        /// download of each name, loaded from and saved to DownloadRecordPath.
        /// </summary>
        private readonly Dictionary<string, DownloadRecord> downloadRecords = new Dictionary<string, DownloadRecord>();

        public CompleteAgent(AgentConfiguration config)
        {
            this.Config = config;
            watcher.IncludeSubdirectories = false;
            watcher.Created += Watcher_Created;
        }

        /// <summary>
        /// The delay is truncated to whole seconds before scaling, so a DelayPeriod of 2.7 s waits
        /// 2000 ms; the scan runs on a continuation, not on the watcher's thread.
        /// </summary>
        public void StartProcessingSoon(string path)
        {
            Task.Delay((int)Config.DelayPeriod.TotalSeconds * 1000).ContinueWith(t => ProcessAsync(path));
        }

        /// <summary>
        /// Returns true on success; any failure, such as a held lock or a missing root, surfaces as
        /// an exception instead.
        /// </summary>
        public bool Start()
        {
            LogStatus("Starting CompleteAgent");
            LogStatus($"Server is {Config.ServerAddress}:{Config.ServerPort}");
            Config.WriteToLog(Level.DEBUG);

            if (Config.AutoCreateDirectories)
            {
                CreateDirectoryIfMissing(Config.UploadDir);
                CreateDirectoryIfMissing(Config.UploadCompletedDir);
                CreateDirectoryIfMissing(Config.UploadFailedDir);
                CreateDirectoryIfMissing(Config.LogDirectoryPath);
            }

            // Taken before any watching or scanning so two agents never process the same
            // directory; throws ConcurrentAccessException if another holder has the file.
            LockDirectory();

            watcher.Path = Config.UploadDir;
            // Scans files already present before events are enabled; a file created between the
            // two is still covered, because its later event requests a rescan.
            ProcessAsync();
            watcher.EnableRaisingEvents = true;
            LogStatus("CompleteAgent is watching local directory " + watcher.Path);

            // Downloading is enabled only when a remote download directory is configured;
            // otherwise no downloader task exists and Stop skips waiting for it.
            if (Config.RemoteDownloadDir != null)
            {
                if (Config.AutoCreateDirectories)
                {
                    CreateDirectoryIfMissing(Config.DownloadCompletedDir);
                    CreateDirectoryIfMissing(Config.DownloadFailedDir);
                    CreateDirectoryIfMissing(Config.DownloadInProgressDir);
                }

                // Records must be loaded before polling starts so files fetched in earlier runs
                // are not downloaded again.
                LoadDownloadRecords();
                downloaderTask = Task.Run(() => PollForDownloads());
                downloaderTask.GetAwaiter().OnCompleted(() => logger.Debug("Download processor exiting"));
                LogStatus("CompleteAgent is polling " + Config.RemoteDownloadDir + " on " + Config.ServerAddress);
            }

            return true;
        }

        /// <summary>
        /// Reads one record per line as name|lastModified|size; blank lines and lines without
        /// exactly three parts are skipped, and a later line for the same name replaces an earlier
        /// one. A date or size that fails to parse throws out of Start.
        /// </summary>
        private void LoadDownloadRecords()
        {
            if (!File.Exists(Config.DownloadRecordPath))
            {
                return;
            }
            using (StreamReader reader = new StreamReader(File.OpenRead(Config.DownloadRecordPath)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    // A name containing '|' yields more than three parts, so that record is
                    // dropped.
                    string[] parts = line.Split(new char[] { '|' });
                    if (parts.Length != 3)
                    {
                        continue;
                    }
                    // Parsed with the current culture, matching the default DateTime.ToString used
                    // when the record was written.
                    DateTime lastModified = DateTime.Parse(parts[1]);
                    long size = long.Parse(parts[2]);
                    DownloadRecord record = new DownloadRecord(parts[0], lastModified, size);
                    downloadRecords[parts[0]] = record;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole record file from memory each time (FileMode.Create truncates it), in
        /// the format LoadDownloadRecords reads.
        /// </summary>
        private void SaveDownloadRecords()
        {
            using (StreamWriter writer = new StreamWriter(File.Open(Config.DownloadRecordPath, FileMode.Create)))
            {
                foreach (DownloadRecord record in downloadRecords.Values)
                {
                    writer.WriteLine(record.ToString());
                }
            }
        }

        /// <summary>
        /// A server file counts as new when it has no record, its size differs, or its timestamp is
        /// more than one minute later than the recorded one. For example, a file recorded at
        /// 10:00:00 and now listed at 10:00:40 with the same size is skipped; at 10:01:30 it is
        /// downloaded again. An earlier server timestamp never counts as newer.
        /// </summary>
        private bool NewerFileOnServer(FTPFile ftpFile)
        {
            if (!downloadRecords.ContainsKey(ftpFile.Name))
            {
                return true;
            }
            DownloadRecord record = downloadRecords[ftpFile.Name];
            if (record.GetSize() != ftpFile.Size)
            {
                return true;
            }
            if ((ftpFile.LastModified - record.GetLastModified()) > TimeSpan.FromMinutes(1))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the listing's metadata, the same values NewerFileOnServer compares on later
        /// polls, replacing any earlier record for the name.
        /// </summary>
        private void RecordDownload(FTPFile ftpFile)
        {
            downloadRecords[ftpFile.Name] = new DownloadRecord(ftpFile.Name, ftpFile.LastModified, ftpFile.Size);
        }

        /// <summary>
        /// Order matters: events are disabled and loop flags cleared first, then the retry wait is
        /// woken and live transfers cancelled so both tasks can reach their loop checks, and only
        /// then does it wait for them.
        /// </summary>
        public bool Stop()
        {
            logger.Debug("Stopping CompleteAgent");
            watcher.EnableRaisingEvents = false;
            processing = false;
            polling = false;

            // Wakes Process if it is sleeping between retry passes; the event stays signalled
            // until one wait consumes it.
            haltRetryEvent.Set();

            ftpConnection.CancelTransfer();
            ftpDownloadConnection.CancelTransfer();

            // Blocks until the upload task ends; Start always creates this task through its first
            // ProcessAsync call.
            processorTask.Wait();
            if (downloaderTask != null)
            {
                downloaderTask.Wait();
            }
            if (logWriter != null)
            {
                logWriter.Dispose();
            }
            if (statusWriter != null)
            {
                statusWriter.Dispose();
            }
            // The lock is released only after both tasks have stopped touching the directory.
            UnlockDirectory();
            LogStatus("CompleteAgent stopped");
            return true;
        }

        /// <summary>
        /// Runs on the watcher's thread; the work is handed off through a delay so this handler
        /// returns at once.
        /// </summary>
        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            StartProcessingSoon(e.FullPath);
        }

        /// <summary>
        /// Process files if not already processing
        /// </summary>
        /// <param name="newFilePath">If not null, will be logged as a new file</param>
        private void ProcessAsync(string newFilePath = null)
        {
            // Every call, with or without a path, marks a rescan as wanted before deciding whether
            // a new task is needed.
            if (newFilePath != null)
            {
                logger.Debug("New file " + newFilePath);
            }

            // Set before processing is read, so that a processor that is just finishing sees it
            lock (processingLock)
            {
                // Setting this before the processing check means either this call starts a task or
                // the running one sees the flag in its finally block and restarts.
                rescanRequested = true;
            }
            if (!processing)
            {
                lock (processingLock)
                {
                    // Re-check inside lock
                    if (!processing)
                    {
                        processing = true;
                        logger.Debug("Upload processor starting");
                        processorTask = Task.Run(() => Process());
                        processorTask.GetAwaiter().OnCompleted(() =>
                        {
                            logger.Debug("Upload processor exiting");
                        });
                    }
                }
            }
            else
            {
                logger.Debug("Already processing");
            }
        }

        /// <summary>
        /// Runs on the downloader task: each cycle connects, lists the remote directory, downloads
        /// new or changed files, closes the connection and sleeps DelayPeriod, until Stop clears
        /// polling.
        /// </summary>
        private void PollForDownloads()
        {
            polling = true;
            // The retry count spreads RetryFor over attempts RetryInterval apart; for example
            // RetryFor of 10 minutes and RetryInterval of 30 s gives 20 retries, each 30 s apart.
            ftpDownloadConnection.RetryDelay = (int)Config.RetryInterval.TotalSeconds;
            ftpDownloadConnection.RetryCount = (int)(Config.RetryFor.TotalSeconds / Config.RetryInterval.TotalSeconds);
            logger.Debug("Polling server for downloads");
            while (polling)
            {
                try
                {
                    EnsureFTPConnection(ftpDownloadConnection, Config.RemoteDownloadDir);

                    // TakeWhile re-reads polling for each file, so Stop ends the listing after the
                    // current download rather than after the whole list.
                    foreach (var file in ftpDownloadConnection.GetFileInfos().TakeWhile(f => polling))
                    {
                        if (NewerFileOnServer(file))
                        {
                            DownloadFile(file);
                            // Records are saved after each file, so a stop or crash mid-listing
                            // keeps what was already downloaded.
                            SaveDownloadRecords();
                        }
                        else
                        {
                            logger.Debug("Skipping file " + file.Name + " for download");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Listing and connection errors are logged and the cycle ends; errors inside a
                    // single download are handled in DownloadFile and do not end the cycle.
                    logger.Warn("Error establishing connection:  " + e.Message);
                }
                finally
                {
                    // Each cycle starts from a fresh connection, since this runs after success and
                    // failure alike.
                    CloseFTPConnection(ftpDownloadConnection);
                }

                logger.Debug($"Sleeping for {(int)Config.DelayPeriod.TotalSeconds}s");
                // The sleep is not interruptible, so Stop may wait up to one DelayPeriod for this
                // task to notice polling is false.
                System.Threading.Thread.Sleep((int)Config.DelayPeriod.TotalSeconds * 1000);
            }
        }

        /// <summary>
        /// Downloads into the in-progress directory and moves the file to the completed directory
        /// only when the transfer finishes; the record is updated only on success, so a failed file
        /// is tried again on the next poll.
        /// </summary>
        private void DownloadFile(FTPFile file)
        {
            logger.Debug("Downloading file " + file.Name);
            string inProgressPath = Path.Combine(Config.DownloadInProgressDir, file.Name);
            try
            {
                // Reuses the connection opened by PollForDownloads when it is still connected;
                // after a failed download it reconnects here.
                EnsureFTPConnection(ftpDownloadConnection, Config.RemoteDownloadDir);

                ftpDownloadConnection.DownloadFile(inProgressPath, file.Name);
                string completedPath = Path.Combine(Config.DownloadCompletedDir, file.Name);
                // File.Move fails if the target exists, so an older completed copy is removed
                // first and the new download replaces it.
                if (File.Exists(completedPath))
                {
                    File.Delete(completedPath);
                }
                File.Move(inProgressPath, completedPath);
                RecordDownload(file);

                LogStatus("Successfully downloaded " + file.Name + " and moved to " + completedPath);
            }
            catch (Exception e)
            {
                // Closing here forces the next file to reconnect rather than reuse a session left
                // in an unknown state.
                CloseFTPConnection(ftpDownloadConnection);
                LogError($"Error while downloading file {file.Name}: {e.Message}", e);

                // Any partial file is moved to the failed directory, replacing an earlier failed
                // copy with the same name.
                var downloadFailedFilePath = Path.Combine(Config.DownloadFailedDir, file.Name);
                if (File.Exists(downloadFailedFilePath))
                {
                    File.Delete(downloadFailedFilePath);
                }
                if (File.Exists(inProgressPath))
                {
                    File.Move(inProgressPath, downloadFailedFilePath);
                }
            }
        }

        /// <summary>
        /// Runs on the upload task. Each pass of the do-loop enumerates the upload directory and
        /// processes every entry SkipFile does not exclude; passes repeat while any entry was
        /// handled or any file failed and is awaiting retry, with a wait of up to RetryInterval
        /// between retry passes.
        /// </summary>
        private void Process()
        {
            logger.Debug("Processing files for upload");
            try
            {
                // Maps a local path to the time of its first failure; kept across passes so the
                // RetryFor window is measured from that first failure.
                Dictionary<string, DateTime> uploadFailureTimes = new Dictionary<string, DateTime>();
                // Time of the first failure in the current pass, or null if nothing failed; drives
                // both the wait between passes and whether another pass runs.
                DateTime? retryDeadline;
                HashSet<string> skippedFiles = new HashSet<string>();
                bool found = false;
                do
                {
                    found = false;
                    retryDeadline = null;
                    // Cleared without the lock; a ProcessAsync call after this point sets it again
                    // and is seen in the finally block.
                    rescanRequested = false;

                    // The enumeration is lazy, so files moved out during the pass do not break it;
                    // the using disposes the enumerator at the end of each pass.
                    using var localFileEnum = Directory.EnumerateFileSystemEntries(Config.UploadDir).GetEnumerator();

                    // Checking processing before each entry lets Stop end a pass after the file in
                    // progress.
                    while (processing && localFileEnum.MoveNext())
                    {
                        var localEntry = localFileEnum.Current;
                        try
                        {
                            if (SkipFile(localEntry))
                            {
                                logger.Debug("Skipping file {0}", localEntry);
                                continue;
                            }

                            // Any handled entry, successful or not, forces another pass; a pass in
                            // which everything is skipped ends the loop unless a retry is pending.
                            found = true;
                            logger.Debug("Found file " + localEntry);
                            ProcessFile(localEntry, uploadFailureTimes);
                        }
                        catch (Exception e)
                        {
                            // RetryException comes from HandleProcessingFailure, which has already
                            // logged the failure and the retry time, so only other exceptions are
                            // logged here.
                            if (!(e is RetryException))
                            {
                                LogError($"Unexpected error while processing {localEntry}: {e.Message}", e);
                            }
                            UpdateRetryState(ref retryDeadline, skippedFiles, localEntry);
                        }
                    }
                    skippedFiles.Clear();

                    // Waits until RetryInterval has passed since the first failure of the pass.
                    // For example, with RetryInterval 60 s and a first failure at 12:00:00, a pass
                    // ending at 12:00:45 waits 15 s; a pass ending after 12:01:00 retries at once.
                    // A zero RetryInterval never waits.
                    if (Config.RetryInterval > TimeSpan.Zero && retryDeadline != null)
                    {
                        if (DateTime.Now - retryDeadline.Value < Config.RetryInterval)
                        {
                            TimeSpan wait = Config.RetryInterval - (DateTime.Now - retryDeadline.Value);
                            logger.Debug($"Waiting to retry for {wait.TotalMilliseconds}ms");
                            if (wait.TotalMilliseconds > 0)
                            {
                                // WaitOne returns true only when Stop signals the event; breaking
                                // then skips any further pass, but the connection is still closed
                                // below.
                                if (haltRetryEvent.WaitOne((int)wait.TotalMilliseconds))
                                {
                                    logger.Debug("Waiting interrupted");
                                    break;
                                }
                            }
                        }
                    }
                }
                while (processing && (found || retryDeadline != null));

                // Runs after the last pass, so one SFTP session is reused across all files and
                // passes of this run.
                CloseFTPConnection(ftpConnection);
            }
            finally
            {
                // Cleared under the lock so a concurrent ProcessAsync either sees processing still
                // true and relies on the rescan check below, or sees it false and starts its own
                // task.
                lock (processingLock)
                {
                    processing = false;
                }
                logger.Debug("Finished processing files");
                // A file that arrived after the last pass began found processing still set
                if (rescanRequested && watcher.EnableRaisingEvents)
                {
                    // Skipped once Stop has disabled the watcher, so no new task starts during
                    // shutdown.
                    ProcessAsync();
                }
            }
        }

        /// <summary>
        /// Excludes entries whose paths contain the completed or failed directory path, the lock
        /// file itself, and files whose failed-directory marker file holds a time that, plus
        /// RestartPeriod, is still in the future. Deleting the marker makes the file eligible again
        /// on the next pass.
        /// </summary>
        private bool SkipFile(string localEntry)
        {
            if (StringEx.IContains(localEntry, Config.UploadCompletedDir) ||
                StringEx.IContains(localEntry, Config.UploadFailedDir) ||
                StringEx.IEquals(localEntry, Config.LockFilePath))
            {
                return true;
            }
            try
            {
                // The marker is looked up under the failed directory by file name, the same path
                // MoveToFailed writes.
                string retryPath = GetFailedFilePath(localEntry) + ".delete-to-retry";
                return File.Exists(retryPath) &&
                    DateTime.Parse(File.ReadAllText(retryPath)) + Config.RestartPeriod > DateTime.Now;
            }
            catch (Exception e)
            {
                // An unreadable or unparsable marker does not block the file; it is processed as
                // usual.
                logger.Error("Couldn't read retry file", e);
                return false;
            }
        }

        /// <summary>
        /// Operation, Status and SubStatus values are written to the notification log through
        /// GetValue, both as names and as numeric codes.
        /// </summary>
        enum Operation
        {
            Upload
        }

        enum Status
        {
            TransferSuccess = 200,
            TransferFailure = 300,
        }

        /// <summary>
        /// Codes in the 1000s are local steps and 2000s remote steps; ProcessFile updates the value
        /// as it goes, so a failure is logged with the step that was running when it threw.
        /// </summary>
        enum SubStatus
        {
            Completed = 0,

            BuildingPaths = 1000,
            PreparingLogFile = 1010,
            OpeningLocalFile = 1020,

            OpeningConnection = 2000,
            ComparingFiles = 2010,
            DeletingRemoteFile = 2020,
            UploadingFile = 2030,
            UpdatingRemoteTimestamp = 2040,
            RenamingRemoteFile = 2050,

            MovingLocalFile = 1030,
            RemovingLogFile = 1040,
        }

        /// <summary>
        /// Uploads one local file: open it exclusively, compare it with both the final and the
        /// temporary remote names, upload or resume into the temporary name, rename it over the
        /// final name, then move the local file to the completed directory. Failures either throw
        /// RetryException (still inside RetryFor) or move the file to the failed directory and
        /// return normally.
        /// </summary>
        private void ProcessFile(string localPath, Dictionary<string, DateTime> localPathFailureTimes)
        {
            logger.Debug($"Processing file {localPath}");
            SubStatus subStatus = SubStatus.BuildingPaths;

            // The prefix is matched without regard to case and then stripped with its leading
            // separators; for an upload directory of C:\Up and a path of C:\Up\a.txt the result is
            // a.txt.
            string relativePath = localPath;
            if (relativePath.ToLower().StartsWith(Config.UploadDir.ToLower()))
            {
                relativePath = relativePath.Substring(Config.UploadDir.Length).TrimStart(Path.DirectorySeparatorChar);
            }
            // Backslashes become '/', the separator used in remote paths.
            string remotePath = relativePath.Replace("\\", "/");

            string logFilePath = GetLogFilePath(localPath);
            FileAppender fileLogAppender = null;
            // The per-file appender captures every log line written while this file is handled; on
            // success the log file is deleted, on final failure MoveToFailed moves it to the
            // failed directory.
            if (Config.LogEachFailure)
            {
                subStatus = SubStatus.PreparingLogFile;
                DeleteExistingLogFile(logFilePath);
                fileLogAppender = new FileAppender(logFilePath);
                Logger.AddAppender(fileLogAppender);
            }

            FileStream localStream = null;
            DateTime startTime = DateTime.Now;
            // Both stay null unless a transfer happens, so the statistics record leaves these
            // fields empty when no upload or resume took place.
            long? bytesTransferred = null, resumeOffset = null;
            BytesTransferredHandler bytesTransferredHandler = (sender, e) =>
                {
                    if (bytesTransferred == null)
                    {
                        bytesTransferred = 0;
                    }
                    bytesTransferred += e.ByteCount;
                    resumeOffset = e.ResumeOffset;
                };

            try
            {
                LogStatus("Processing " + relativePath);
                subStatus = SubStatus.OpeningLocalFile;
                // FileShare.None keeps other processes from opening the file while it is handled;
                // if another process still holds it open, this throws and the file goes down the
                // retry path.
                localStream = File.Open(localPath, FileMode.Open, FileAccess.Read, FileShare.None);
                logger.Debug("Opened " + relativePath);

                subStatus = SubStatus.OpeningConnection;
                EnsureFTPConnection(ftpConnection, Config.RemoteUploadDir);
                ftpConnection.BytesTransferred += bytesTransferredHandler;

                // Write file to a .cftpupload file, then move it into place
                string remoteTempPath = remotePath + ".cftpupload";

                // Passed by ref so GetDifferencesFromServer computes the local CRC once per call
                // over the length it needs.
                uint? localCrc = null;
                subStatus = SubStatus.ComparingFiles;

                // Only existence and an exact match matter for the final name; whether it could be
                // resumed is ignored.
                bool existsOnServer, matches;
                (existsOnServer, matches, _) = GetDifferencesFromServer(localStream, remotePath, ref localCrc);

                bool tempFileExists, tempMatches, resumable;
                // Reset because each CRC covers only the first remoteSize bytes of the local file,
                // and the two remote files can differ in size.
                localCrc = null;
                (tempFileExists, tempMatches, resumable) = GetDifferencesFromServer(localStream, remoteTempPath, ref localCrc);

                // When the final file already matches, nothing is uploaded, but the local file is
                // still moved to completed below.
                if (matches)
                {
                    // Already at the destination - just remove temp file if it's 
                    // there for some reason
                    logger.Debug("Remote file matches local file");
                    if (tempFileExists)
                    {
                        subStatus = SubStatus.DeletingRemoteFile;
                        logger.Debug("Deleting old temp file " + remoteTempPath);
                        ftpConnection.DeleteFile(remoteTempPath);
                    }
                }
                else
                {
                    // A temp file that already matches fully is reused; otherwise it is uploaded,
                    // resuming when the temp file matches the start of the local file and
                    // overwriting when it does not.
                    if (!tempMatches)
                    {
                        // Set to zero so a statistics record shows a transfer started even if no
                        // BytesTransferred events fire.
                        resumeOffset = bytesTransferred = 0;

                        // Rewinds the stream to its start before the upload, whatever the CRC
                        // checks did to its position.
                        localStream.Seek(0, SeekOrigin.Begin);
                        logger.Debug("Uploading " + localStream.Name + " to " + remoteTempPath);
                        subStatus = SubStatus.UploadingFile;
                        ftpConnection.UploadStream(localStream, remoteTempPath,
                            resumable ? WriteMode.Resume : WriteMode.Overwrite);
                    }
                    else
                    {
                        // Temp file already fully uploaded - just update its timestamp
                        logger.Debug("Updating timestamp of " + remotePath);
                        subStatus = SubStatus.UpdatingRemoteTimestamp;
                        ftpConnection.SetLastWriteTime(remoteTempPath, DateTime.Now);
                    }

                    // The old final file is removed before the rename, so the rename targets a
                    // free name.
                    if (existsOnServer)
                    {
                        logger.Debug("Deleting " + remotePath);
                        subStatus = SubStatus.DeletingRemoteFile;
                        ftpConnection.DeleteFile(remotePath);
                    }
                    logger.Debug("Renaming " + remoteTempPath + " to " + remotePath);
                    subStatus = SubStatus.RenamingRemoteFile;
                    ftpConnection.RenameFile(remoteTempPath, remotePath);
                }


                subStatus = SubStatus.MovingLocalFile;

                // Uses remotePath, so a nested relative path would need the same subdirectories
                // under the completed directory.
                string completedFilePath = Path.Combine(Config.UploadCompletedDir, remotePath);

                LogStatus("Successfully processed " + relativePath + " - moving to Completed directory");

                // The exclusive handle must be released before the file can be moved.
                localStream.Close();
                localStream = null;

                // File.Move fails if the target exists, so a previous completed copy of the same
                // name is replaced.
                if (File.Exists(completedFilePath))
                {
                    File.Delete(completedFilePath);
                }

                File.Move(localPath, completedFilePath);

                // The appender is closed and detached before deletion because it still holds the
                // log file open.
                if (File.Exists(logFilePath))
                {
                    subStatus = SubStatus.RemovingLogFile;
                    if (fileLogAppender != null)
                    {
                        fileLogAppender.Close();
                        Logger.RemoveAppender(fileLogAppender);
                        fileLogAppender = null;
                    }
                    logger.Debug("Deleting log-file, " + logFilePath);
                    File.Delete(logFilePath);
                }

                subStatus = SubStatus.Completed;
                LogStatistics(remotePath, Status.TransferSuccess, subStatus,
                    resumeOffset, bytesTransferred,
                    DateTime.Now - startTime, ftpConnection, Operation.Upload);
            }
            catch (Exception e)
            {
                // Every failure first drops the connection and local stream so the next attempt
                // starts clean.
                LogError("Error while processing file " + relativePath + ": " + e.Message, e);
                CloseFTPConnection(ftpConnection);
                if (localStream != null)
                {
                    localStream.Close();
                    localStream = null;
                }

                // Within RetryFor of the first failure, HandleProcessingFailure throws
                // RetryException out of this catch block; the finally block below still runs.
                if (CheckShouldRetry(localPathFailureTimes, localPath))
                {
                    HandleProcessingFailure(relativePath, e);
                }
                else
                {
                    // Giving up: the statistics record carries the full local path and the
                    // SubStatus reached before the failure.
                    MoveToFailed(localPathFailureTimes, localPath);
                    LogStatistics(localPath, Status.TransferFailure, subStatus,
                        resumeOffset, bytesTransferred,
                        DateTime.Now - startTime, ftpConnection, Operation.Upload);
                }
            }
            finally
            {
                // The handler is detached on every exit so later files do not add to this file's
                // counters.
                ftpConnection.BytesTransferred -= bytesTransferredHandler;
                if (localStream != null)
                {
                    localStream.Close();
                }
                if (fileLogAppender != null)
                {
                    fileLogAppender.Close();
                    Logger.RemoveAppender(fileLogAppender);
                }
            }
        }

        /// <summary>
        /// Logs when the next attempt is due and always throws RetryException, so Process records
        /// the retry; the date is shown only if RetryInterval is at least a day, e.g. 2 days gives
        /// "yyyy/MM/dd HH:mm:ss" and 30 s gives just the time.
        /// </summary>
        private void HandleProcessingFailure(string relativePath, Exception ex)
        {
            DateTime nextAttempt = DateTime.Now + Config.RetryInterval;
            bool tomorrow = (nextAttempt - DateTime.Now).TotalDays >= 1;
            string nextAttemptStr = nextAttempt.ToString((tomorrow ? "yyyy/MM/dd " : "") + "HH:mm:ss");

            LogStatus("Will retry " + relativePath + " after " + nextAttemptStr);

            // Save it for the end of processing
            throw new RetryException("Retry due to " + ex.Message, ex);
        }

        /// <summary>
        /// Moves the file and its per-file log into the failed directory, replacing earlier copies,
        /// and forgets its failure time so a later file with the same path gets a fresh RetryFor
        /// window.
        /// </summary>
        private void MoveToFailed(Dictionary<string, DateTime> localPathFailureTimes,
            string localPath)
        {
            LogStatus("Giving up on " + localPath + " - moving to Failed directory " + Config.UploadFailedDir);
            string failedPath = GetFailedFilePath(localPath);

            try
            {
                if (File.Exists(failedPath))
                {
                    File.Delete(failedPath);
                }

                // If this move fails the file stays in the upload directory; the marker written
                // below is what makes SkipFile leave it alone until the stored time passes or the
                // marker is deleted.
                File.Move(localPath, failedPath);
            }
            catch (Exception moveError)
            {
                DateTime tryAgainAt = DateTime.Now + Config.RestartPeriod;
                try
                {
                    // The marker holds the time now plus RestartPeriod; SkipFile reads it back
                    // with DateTime.Parse.
                    File.WriteAllText(failedPath + ".delete-to-retry", tryAgainAt.ToString("yyyy/MM/dd HH:mm:ss"));
                    LogError($"Couldn't move {localPath} to Failed directory.  " +
                        $"Created marker file - delete it to trigger a retry or wait until {tryAgainAt}.", moveError);
                }
                catch (Exception markerError)
                {
                    LogError($"Couldn't move {localPath} to Failed directory.  Couldn't create marker file {failedPath}", markerError);
                }
            }

            string logFilePath = GetLogFilePath(localPath);
            logger.Info("Moving error log " + logFilePath + " to Failed directory " + Config.UploadFailedDir);
            // The log keeps the failed file's name with ".log" appended, so the two sit side by
            // side.
            string failedLogFilePath = failedPath + ".log";
            if (File.Exists(logFilePath))
            {
                if (File.Exists(failedLogFilePath))
                {
                    File.Delete(failedLogFilePath);
                }
                File.Move(logFilePath, failedLogFilePath);
            }

            // We don't want to retry any more
            localPathFailureTimes.Remove(localPath);
        }

        /// <summary>
        /// Reuses an open connection unchanged, including its current directory; otherwise it sets
        /// up an SFTP connection, picks the authentication method from which of password and
        /// private key path are configured (both gives the combined method), connects and changes
        /// to the given directory. Neither configured throws ConfigurationException before any
        /// connect.
        /// </summary>
        private void EnsureFTPConnection(SecureFTPConnection connection, string directory)
        {
            if (connection.IsConnected)
            {
                logger.Debug("Already connected");
                return;
            }

            connection.ServerAddress = Config.ServerAddress;
            connection.ServerPort = Config.ServerPort;
            connection.Protocol = FileTransferProtocol.SFTP;
            connection.UserName = Config.UserName;

            if (Config.Password != null && Config.PrivateKeyFilePath != null)
            {
                connection.AuthenticationMethod = EnterpriseDT.Net.Ssh.AuthenticationType.PublicKeyAndPassword;
            }
            else if (Config.Password != null)
            {
                connection.AuthenticationMethod = EnterpriseDT.Net.Ssh.AuthenticationType.Password;
            }
            else if (Config.PrivateKeyFilePath != null)
            {
                connection.AuthenticationMethod = EnterpriseDT.Net.Ssh.AuthenticationType.PublicKey;
            }
            else
            {
                throw new ConfigurationException("Either a password or a private key must be set", null);
            }

            connection.Password = Config.Password;
            connection.ClientPrivateKeyFile = Config.PrivateKeyFilePath;
            connection.ClientPrivateKeyPassphrase = Config.PrivateKeyPassword;
            
            logger.Debug("Connecting to " + connection.ServerAddress + "...");
            connection.Connect();
            logger.Debug("Connected to " + connection.ServerAddress + " successfully");

            // Set after Connect, so relative names in later calls resolve against this directory.
            connection.ServerDirectory = directory;
        }

        /// <summary>
        /// Closes if connected and swallows close errors so cleanup code never throws;
        /// ServerDirectory is reset even when closing failed.
        /// </summary>
        private void CloseFTPConnection(SecureFTPConnection connection)
        {
            try
            {
                if (!connection.IsConnected)
                {
                    logger.Debug("Not connected");
                    return;
                }
                logger.Debug("Closing connection...");
                connection.Close();
                logger.Debug("Connection closed");
            }
            catch (Exception ex)
            {
                logger.Debug("Error while closing connection", ex);
            }
            connection.ServerDirectory = null;
        }

        /// <summary>
        /// Opens the lock file for writing with no sharing; if that open fails for any reason it is
        /// reported as another instance holding the directory.
        /// </summary>
        private void LockDirectory()
        {
            // Release any previous lock
            if (lockStream != null)
            {
                lockStream.Close();
            }
            try
            {
                logger.Debug("Opening lock-file");
                lockStream = File.Open(Config.LockFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            }
            catch (Exception)
            {
                throw new ConcurrentAccessException("Another instance of CompleteAgent is watching " + Config.UploadDir + ".", null);
            }
        }

        /// <summary>
        /// Closes the lock handle, then tries to delete the file; a failed delete is only logged,
        /// and the next LockDirectory reopens the existing file.
        /// </summary>
        private void UnlockDirectory()
        {
            logger.Debug("Releasing lock file");
            if (lockStream != null)
            {
                lockStream.Close();
            }
            try
            {
                File.Delete(Config.LockFilePath);
                logger.Debug("Lock file deleted");
            }
            catch (Exception e)
            {
                logger.Debug("Could not delete lock file: " + e.Message);
            }
        }

        /// <summary>
        /// Returns (exists, matches, resumable) for a remote path. A remote file larger than the
        /// local one is neither a match nor resumable. Otherwise both CRCs are taken over the
        /// remote size: equal CRCs mean resumable, and equal CRCs plus equal sizes mean a match.
        /// For example, a 400-byte remote file whose CRC equals that of the first 400 bytes of a
        /// 1000-byte local file is resumable but not a match.
        /// </summary>
        private (bool, bool, bool) GetDifferencesFromServer(FileStream localStream, string remotePath,
            ref uint? localCrc)
        {
            bool existsOnServer = false;
            bool matches = false;
            bool resumable = false;

            if (ftpConnection.Exists(remotePath))
            {
                existsOnServer = true;
                logger.Debug("File exists on server " + remotePath);
                long remoteSize = ftpConnection.GetSize(remotePath);

                long localSize = localStream.Length;

                if (remoteSize <= localSize)
                {
                    logger.Debug("Checking server CRC " + remotePath);
                    uint remoteCrc = ftpConnection.GetRemoteCrc(remotePath, 0, -1);
                    if (localCrc == null)
                    {
                        logger.Debug("Checking local CRC " + localStream.Name);
                        // Computed only when the caller passed null, so a value supplied by the
                        // caller is reused as is.
                        localCrc = new CRC32().CalculateCRC(localStream, 0, remoteSize);
                    }

                    resumable = (remoteCrc == localCrc);
                    matches = (remoteCrc == localCrc && remoteSize == localSize);

                    if (Logger.CurrentLevel == Level.DEBUG)
                    {
                        logger.Debug(string.Format("Local CRC({0}) = {1}",
                            localStream.Name, localCrc));
                        logger.Debug(string.Format("Server CRC({0}) = {1}",
                            remotePath, remoteCrc));
                    }
                }

                if (Logger.CurrentLevel == Level.DEBUG)
                {
                    logger.Debug(string.Format("Local length({0}) = {1}",
                        localStream.Name, localSize));
                    logger.Debug(string.Format("Server length({0}) = {1}",
                        remotePath, remoteSize));
                    logger.Debug(string.Format("Files match = {0}", matches));
                    logger.Debug(string.Format("Resume = {0}", resumable));
                }
            }

            return (existsOnServer, matches, resumable);
        }

        // Returns TRUE if the file should be retried
        private bool CheckShouldRetry(Dictionary<string, DateTime> localPathFailureTimes, string localPath)
        {
            // Records the first failure time on a path's first failure and returns true while less
            // than RetryFor has passed since then. For example, with RetryFor of 1 hour and a
            // first failure at 10:00, a failure at 10:40 retries and one at 11:05 gives up; a zero
            // RetryFor gives up on the first failure.
            DateTime currentDate = DateTime.Now;
            if (!localPathFailureTimes.ContainsKey(localPath))
            {
                localPathFailureTimes[localPath] = currentDate;
            }

            if ((currentDate - localPathFailureTimes[localPath]) < Config.RetryFor)
            {
                logger.Debug("Will retry until {0:yyyy/MMM/d HH:mm:ss}", localPathFailureTimes[localPath] + Config.RetryFor);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the time of the first failure in a pass, which Process uses to time the wait
        /// before the next pass, and adds the entry to the pass's set.
        /// </summary>
        private static void UpdateRetryState(ref DateTime? retryDeadline, HashSet<string> skippedFiles, string localEntry)
        {
            if (retryDeadline == null)
            {
                retryDeadline = DateTime.Now;
            }
            skippedFiles.Add(localEntry);
        }

        /// <summary>
        /// Per-file logs are named after the file alone, so same-named files from different paths
        /// would share a log.
        /// </summary>
        private string GetLogFilePath(string localPath)
        {
            return Path.Combine(Config.LogDirectoryPath, Path.GetFileName(localPath)) + ".log";
        }

        private string GetFailedFilePath(string localPath)
        {
            return Path.Combine(Config.UploadFailedDir, Path.GetFileName(localPath));
        }

        /// <summary>
        /// Appends one record to the notification file when a path is configured; the writer is
        /// opened on first use and kept open until Stop disposes it, and field values are produced
        /// in the writer's field order.
        /// </summary>
        private void LogStatistics(string path, Status status, SubStatus subStatus,
            long? byteOffset, long? byteCount, TimeSpan? timeTaken,
            SecureFTPConnection connection, Operation operation)
        {
            if (!string.IsNullOrWhiteSpace(Config.NotificationFilePath))
            {
                // Opened with FileShare.Read so other processes can read the log while it is
                // written.
                if (statusWriter == null)
                {
                    statusWriter = CreateStatusWriter(
                        File.Open(Config.NotificationFilePath, FileMode.Append, FileAccess.Write, FileShare.Read)
                    );
                }
                statusWriter.Write(statusWriter.Fields.Select(f =>
                    GetValue(f, path, status, subStatus, byteOffset, byteCount, timeTaken, connection, operation)));
            }
        }

        /// <summary>
        /// Called after File.Open in Append mode has already created the file, so the zero-length
        /// check is what detects a new file and adds the header only then.
        /// </summary>
        private ELFWriter CreateStatusWriter(Stream outputStream)
        {
            return new ELFWriter(outputStream)
            {
                Version = "1.0",
                Software = "CompleteAgent",
                FieldSpecification = Config.NotificationFields,
                IncludeHeader = (!File.Exists(Config.NotificationFilePath)
                    || new FileInfo(Config.NotificationFilePath).Length == 0)
            };
        }

        /// <summary>
        /// Maps one log field to its value for this record; both date fields return the same UTC
        /// DateTime and both local fields the same local DateTime. Any field not listed throws
        /// NotSupportedException.
        /// </summary>
        private object GetValue(ELFField field, string path, Status status, SubStatus subStatus,
            long? byteOffset, long? byteCount, TimeSpan? timeTaken,
            SecureFTPConnection connection, Operation operation)
        {
            switch (field)
            {
                case ELFField.DateUTC:
                case ELFField.TimeUTC:
                    return DateTime.UtcNow;
                case ELFField.Date:
                case ELFField.Time:
                    return DateTime.Now;
                case ELFField.ServerName:
                    return connection.ServerAddress;
                case ELFField.ServerPort:
                    return connection.ServerPort;
                case ELFField.Version:
                    return connection.Protocol;
                case ELFField.UserName:
                    return connection.UserName;
                case ELFField.ClientName:
                    return Environment.MachineName;
                case ELFField.URI:
                    var uri = new System.Text.StringBuilder();

                    uri.Append(connection.Protocol.ToString().ToLower())
                        .Append("://")
                        .Append(connection.UserName)
                        .Append("@")
                        .Append(connection.ServerAddress);
                    if (connection.ServerPort != 22)
                    {
                        uri.Append($":{connection.ServerPort}");
                    }

                    // Each segment is encoded on its own so '/' separators survive;
                    // WebUtility.UrlEncode turns spaces into '+'.
                    uri.Append(string.Join("/", PathUtil.Combine(connection.ServerDirectory, path).Split('/').Select(s => System.Net.WebUtility.UrlEncode(s))));
                    return uri.ToString();

                case ELFField.Path:
                    return path;
                case ELFField.Operation:
                    return operation.ToString();
                case ELFField.Status:
                    return status.ToString();
                case ELFField.StatusCode:
                    return (int)status;
                case ELFField.SubStatus:
                    return subStatus.ToString();
                case ELFField.SubStatusCode:
                    return (int)subStatus;
                case ELFField.BytesOffset:
                    return byteOffset;
                case ELFField.BytesTransferred:
                    return byteCount;
                case ELFField.TimeTaken:
                    return timeTaken;
                default:
                    throw new NotSupportedException(String.Format("Field {0} is not yet supported", field));
            }
        }

        /// <summary>
        /// Always writes to the logger; the console copy is skipped when Quiet is set, or when
        /// console logging is on and info is enabled, since the logger then shows it already.
        /// </summary>
        public void LogStatus(string message)
        {
            logger.Info(message);
            if (!Config.Quiet)
            {
                // Don't log to console and to logger
                if (!Config.LogToConsole || !logger.InfoEnabled)
                {
                    Console.Out.Write("{0:yyyy/MM/dd HH:mm:ss}  {1}\n", DateTime.Now, message);
                }
            }
        }

        /// <summary>
        /// Same console rule as LogStatus, keyed on whether error logging is enabled; only the
        /// message, not the exception, goes to the console.
        /// </summary>
        public void LogError(string message, Exception ex)
        {
            logger.Error(message, ex);
            if (!Config.Quiet)
            {
                // Don't log to console and to logger
                if (!Config.LogToConsole || !logger.ErrorEnabled)
                {
                    Console.Out.Write("{0:yyyy/MM/dd HH:mm:ss}  {1}\n", DateTime.Now, message);
                }
            }
        }

        /// <summary>
        /// A failed delete is only warned about; the new appender then writes to the existing file.
        /// </summary>
        private static void DeleteExistingLogFile(string logFilePath)
        {
            try
            {
                if (File.Exists(logFilePath))
                {
                    File.Delete(logFilePath);
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Couldn't delete file-specific log-file, {logFilePath}", ex);
            }
        }

        /// <summary>
        /// Creates the directory after creating any missing parents recursively; throws
        /// DirectoryNotFoundException when the root itself is missing, such as an absent drive.
        /// </summary>
        public static void CreateDirectoryIfMissing(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            if (dir.Exists)
            {
                return;
            }
            if (!dir.Root.Exists)
            {
                throw new DirectoryNotFoundException(dir.Root.FullName);
            }
            if (!dir.Parent.Exists)
            {
                logger.Debug("Parent doesn't exist - creating");
                CreateDirectoryIfMissing(dir.Parent.FullName);
            }
            logger.Debug("Creating " + dir.FullName);
            dir.Create();
        }

        /// <summary>
        /// Same recursion as CreateDirectoryIfMissing but without its debug logging.
        /// </summary>
        public void EnsureDirectoryExists(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            if (dir.Exists)
            {
                return;
            }
            if (!dir.Root.Exists)
            {
                throw new DirectoryNotFoundException(dir.Root.FullName);
            }
            if (!dir.Parent.Exists)
            {
                EnsureDirectoryExists(dir.Parent.FullName);
            }
            dir.Create();
        }

        /// <summary>
        /// Immutable snapshot of a remote file's name, timestamp and size as they were when it was
        /// last downloaded.
        /// </summary>
        internal class DownloadRecord
        {
            private readonly string name;
            private readonly DateTime lastModified;
            private readonly long size;

            internal DownloadRecord(string name, DateTime lastModified, long size)
            {
                this.name = name;
                this.lastModified = lastModified;
                this.size = size;
            }

            internal string Name
            {
                get { return name; }
            }

            internal DateTime GetLastModified()
            {
                return lastModified;
            }

            internal long GetSize()
            {
                return size;
            }

            /// <summary>
            /// Produces the name|lastModified|size line that LoadDownloadRecords parses; the
            /// default DateTime format drops fractions of a second, which the one-minute tolerance
            /// in NewerFileOnServer covers.
            /// </summary>
            public override string ToString()
            {
                var builder = new System.Text.StringBuilder(Name);
                builder.Append("|").Append(GetLastModified().ToString());
                builder.Append("|").Append(GetSize().ToString());
                return builder.ToString();
            }
        }
    }
}
