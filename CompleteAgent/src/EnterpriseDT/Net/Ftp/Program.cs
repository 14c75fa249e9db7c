/*
 * Picks one of three paths from the arguments: help text, an sc.exe call that installs, removes,
 * starts or stops the Windows service, or a run of the agent. A run reads and validates the
 * settings and sets up logging before building the agent. Under the Windows service manager the
 * service object starts and stops the agent; otherwise Main starts it, blocks until SIGINT or
 * SIGTERM, then stops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// The start: prints help, carries out the service commands through sc.exe, or reads the
    /// settings and runs the agent until Ctrl+C or SIGTERM (or, as a Windows service, until the
    /// service is stopped).
    /// </summary>
    public static class Program
    {
        private const string ServiceName = "CompleteAgent";

        public static int Main(string[] args)
        {
            // Help wins over every other argument wherever it stands; -hh asks GetHelp for the
            // longer form.
            if (args.Contains("-h") || args.Contains("-help") || args.Contains("-hh"))
            {
                foreach (var line in AgentConfiguration.GetHelp(args.Contains("-hh")))
                {
                    Console.WriteLine(line);
                }
                return 0;
            }
            switch (args.FirstOrDefault())
            {
                case "install":
                    // sc.exe wants each "name=" and its value as separate arguments; the arguments
                    // after "install" become the switches on the service's command line.
                    return RunServiceControl("create", ServiceName, "binPath=", AgentCommandLine(args.Skip(1)), "start=", "auto");
                case "uninstall":
                    return RunServiceControl("delete", ServiceName);
                case "start":
                case "stop":
                    return RunServiceControl(args[0], ServiceName);
            }

            // Any other first argument, or none, falls through to a run with all arguments handed
            // to AgentConfiguration.Read.
            CompleteAgent agent;
            try
            {
                var config = AgentConfiguration.Read(args);
                config.Validate();
                SetUpLogging(config);
                agent = new CompleteAgent(config);
                // A non-interactive process on Windows is taken as started by the service manager;
                // ServiceBase.Run blocks until the service stops, and OnStart and OnStop drive the
                // agent.
                if (!Environment.UserInteractive && OperatingSystem.IsWindows())
                {
                    ServiceBase.Run(new AgentService(agent));
                    return 0;
                }
                agent.Start();
            }
            catch (Exception e)
            {
                // Errors from reading, validating, logging setup, construction or start end the
                // process with exit code 1.
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            using (var stopped = new ManualResetEventSlim())
            {
                Action<PosixSignalContext> stop = context =>
                {
                    // Cancel stops the runtime from ending the process itself, so control comes
                    // back to agent.Stop below.
                    context.Cancel = true;
                    stopped.Set();
                };
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
                {
                    stopped.Wait();
                }
            }
            agent.Stop();
            return 0;
        }

        private static void SetUpLogging(AgentConfiguration config)
        {
            // LogLevel and Level list their members in the same order.
            Logger.CurrentLevel = (Level)config.LogLevel;
            if (config.AutoCreateDirectories)
            {
                // GetFullPath comes first so that a bare file name such as "agent.log" still
                // yields its folder rather than an empty string.
                CompleteAgent.CreateDirectoryIfMissing(Path.GetDirectoryName(Path.GetFullPath(config.LogFilePath)));
            }
            Logger.AddAppender(new FileAppender(config.LogFilePath) { MaxSize = config.LogMaxSize, MaxFiles = config.LogMaxFiles });
            if (config.LogToConsole && !config.Quiet)
            {
                Logger.AddAppender(new ConsoleAppender());
            }
        }

        /// <summary>
        /// The command line that starts this agent with the given switches.
        /// </summary>
        private static string AgentCommandLine(IEnumerable<string> switches)
        {
            string assembly = typeof(Program).Assembly.Location;
            // A null extension removes it: "CompleteAgent.dll" becomes "CompleteAgent" off Windows
            // and "CompleteAgent.exe" on it; if no such launcher exists, the line runs the
            // assembly through dotnet.
            string executable = Path.ChangeExtension(assembly, OperatingSystem.IsWindows() ? ".exe" : null);
            var words = File.Exists(executable) ? new[] { executable } : new[] { "dotnet", assembly };
            // Words holding a space are wrapped in double quotes, for example a path under
            // "Program Files".
            return string.Join(" ", words.Concat(switches).Select(w => w.Contains(' ') ? "\"" + w + "\"" : w));
        }

        private static int RunServiceControl(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("sc.exe");
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private class AgentService : ServiceBase
        {
            private readonly CompleteAgent agent;

            public AgentService(CompleteAgent agent)
            {
                // Must match the name given to sc.exe at install, start, stop and uninstall.
                ServiceName = Program.ServiceName;
                this.agent = agent;
            }

            protected override void OnStart(string[] args)
            {
                agent.Start();
            }

            protected override void OnStop()
            {
                agent.Stop();
            }
        }
    }
}
