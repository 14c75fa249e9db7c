/*
 * Drives Program.Main, both in-process and as a separate dotnet process. The tests cover help
 * output, exit code 1 with the validation message for bad settings, log rolling by size and count,
 * and removal of the lock file after SIGTERM. They also run the install, start, stop and uninstall
 * service commands, with the stubs folder placed first on PATH.
 */
using EnterpriseDT.Net.Ftp;
using System.Diagnostics;
using Xunit;

[Collection("ssh")]
public class ProgramTests
{
    private readonly SshServer server;

    public ProgramTests(SshServer server)
    {
        this.server = server;
    }

    private static (int, string) Main(params string[] args)
    {
        // Stdout and stderr go into one writer, so each test gets the printed text together with
        // the exit code. Fresh writers on the real streams are installed afterwards because the
        // previous Console writers are not kept.
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            return (Program.Main(args), output.ToString());
        }
        finally
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        }
    }

    [Fact]
    public void HelpPrintsShortAndLongHelp()
    {
        var (code, output) = Main("-h");
        Assert.Equal(0, code);
        // Each help line must appear once, followed by the platform newline: the short form for -h
        // and the long form for -hh.
        Assert.Equal(string.Concat(AgentConfiguration.GetHelp(false).Select(l => l + Environment.NewLine)), output);
        var (longCode, longOutput) = Main("-hh");
        Assert.Equal(0, longCode);
        Assert.Equal(string.Concat(AgentConfiguration.GetHelp(true).Select(l => l + Environment.NewLine)), longOutput);
    }

    [Fact]
    public void BadSettingsPrintTheirMessageAndFail()
    {
        var (code, output) = Main("-rd", SshServer.Temp());
        Assert.Equal(1, code);
        Assert.Equal("ServerAddress must be set", output.Trim());
        (code, output) = Main("-rd", SshServer.Temp(), "-ri", "soon");
        Assert.Equal(1, code);
        Assert.Contains("soon", output);
    }

    [Fact]
    public void LogFileRollsAtLogMaxSizeKeepingLogMaxFiles()
    {
        // Debug logging with -ls 2000 and -lm 3 writes enough over five uploads to roll the log.
        // The agent runs as its own process so that SIGTERM exercises its shutdown and exit code.
        var run = server.Agent("-l", "Debug", "-ls", "2000", "-lm", "3");
        for (int i = 0; i < 5; i++)
        {
            File.WriteAllText(Path.Combine(run.UploadDir, $"f{i}.txt"), "x");
        }
        var agent = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "CompleteAgent.dll") }.Concat(run.Args));
        SshServer.WaitFor(() => File.Exists(run.Completed("f4.txt")));
        SshServer.Run("kill", "-TERM", agent.Id.ToString());
        agent.WaitForExit();
        Assert.Equal(0, agent.ExitCode);
        // Exactly three files match diagnostics.log*, each non-empty and no larger than 2000
        // bytes. So rolling both limits file size and removes older files beyond -lm.
        var logs = Directory.GetFiles(Path.Combine(run.Root, "logs"), "diagnostics.log*").Select(f => new FileInfo(f)).ToArray();
        Assert.Equal(3, logs.Length);
        Assert.All(logs, log => Assert.InRange(log.Length, 1, 2000));
        // After a clean stop the lock file in the upload folder must be gone.
        Assert.False(File.Exists(Path.Combine(run.UploadDir, "CompleteAgent.lock")));
    }

    [Fact]
    public void ServiceCommandsInstallStartStopAndUninstallTheAgent()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        string state = Environment.GetEnvironmentVariable("SC_STATE_DIR");
        // The service commands find the stubs folder's programs before any others on PATH, and
        // SC_STATE_DIR points them at a fresh folder. Both variables are restored in finally.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(SshServer.Repo, "stubs") + ":" + path);
        Environment.SetEnvironmentVariable("SC_STATE_DIR", SshServer.Temp());
        try
        {
            var run = server.Agent();
            // install takes the agent's switches, while start, stop and uninstall take none. start
            // after uninstall must fail.
            Assert.Equal(0, Main(new[] { "install" }.Concat(run.Args).ToArray()).Item1);
            Assert.Equal(0, Main("start").Item1);
            File.WriteAllText(Path.Combine(run.UploadDir, "service.txt"), "from the service");
            SshServer.WaitFor(() => File.Exists(run.Completed("service.txt")));
            Assert.Equal("from the service", File.ReadAllText(Path.Combine(run.RemoteUp, "service.txt")));
            Assert.Equal(0, Main("stop").Item1);
            Assert.False(File.Exists(Path.Combine(run.UploadDir, "CompleteAgent.lock")));
            Assert.Equal(0, Main("uninstall").Item1);
            Assert.NotEqual(0, Main("start").Item1);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("SC_STATE_DIR", state);
        }
    }
}
