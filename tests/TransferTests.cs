/*
 * End-to-end tests of CompleteAgent against the shared server. Uploads move from tobeuploaded to
 * completed, an identical remote file is skipped and a .cftpupload partial is resumed. Failing
 * uploads are retried and end in the failed folder with a log, and files are downloaded again only
 * when the remote copy changes. SIGTERM must end the process promptly while downloads keep
 * failing, and a second agent on the same folder is refused.
 */
using EnterpriseDT.Net.Ftp;
using Xunit;

[Collection("ssh")]
public class TransferTests
{
    private readonly SshServer server;

    public TransferTests(SshServer server)
    {
        this.server = server;
    }

    [Fact]
    public void UploadsDroppedFilesAndMovesThemToCompleted()
    {
        var run = server.Agent();
        // 300 000 seeded random bytes, many times the 32 768-byte copy buffer, so the upload is
        // written in many chunks.
        byte[] big = new byte[300000];
        new Random(1).NextBytes(big);
        File.WriteAllBytes(Path.Combine(run.UploadDir, "big.bin"), big);
        File.WriteAllText(Path.Combine(run.UploadDir, "small.txt"), "small");
        var agent = run.Start();
        try
        {
            SshServer.WaitFor(() => File.Exists(run.Completed("big.bin")) && File.Exists(run.Completed("small.txt")));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(run.RemoteUp, "big.bin")));
            Assert.Equal("small", File.ReadAllText(Path.Combine(run.RemoteUp, "small.txt")));

            // A file dropped after start shows that the agent keeps watching the folder, not only
            // what was there when it started.
            File.WriteAllText(Path.Combine(run.UploadDir, "late.txt"), "late");
            SshServer.WaitFor(() => File.Exists(run.Completed("late.txt")));
            Assert.Equal("late", File.ReadAllText(Path.Combine(run.RemoteUp, "late.txt")));
            // No temporary .cftpupload file may be left on the server once uploads complete.
            Assert.Empty(Directory.GetFiles(run.RemoteUp, "*.cftpupload"));
        }
        finally
        {
            agent.Stop();
        }
        Assert.False(File.Exists(Path.Combine(run.UploadDir, "CompleteAgent.lock")));
    }

    [Fact]
    public void IdenticalRemoteFileIsNotSentAndPartialUploadIsResumed()
    {
        var run = server.Agent();
        // same.txt already exists remotely with the same bytes and a 2020 time. If the agent skips
        // it, the remote time stays in 2020.
        File.WriteAllText(Path.Combine(run.RemoteUp, "same.txt"), "same bytes");
        File.SetLastWriteTime(Path.Combine(run.RemoteUp, "same.txt"), new DateTime(2020, 1, 1));
        File.WriteAllText(Path.Combine(run.UploadDir, "same.txt"), "same bytes");
        // The partial holds the first 10 of the 16 local bytes. Resuming sends 6 bytes from offset
        // 10, which the notification line records as BytesOffset 10 and BytesTransferred 6.
        File.WriteAllText(Path.Combine(run.RemoteUp, "part.txt.cftpupload"), "0123456789");
        File.WriteAllText(Path.Combine(run.UploadDir, "part.txt"), "0123456789abcdef");
        var agent = run.Start();
        try
        {
            SshServer.WaitFor(() => File.Exists(run.Completed("same.txt")) && File.Exists(run.Completed("part.txt")));
        }
        finally
        {
            agent.Stop();
        }
        Assert.Equal(2020, File.GetLastWriteTime(Path.Combine(run.RemoteUp, "same.txt")).Year);
        Assert.Equal("0123456789abcdef", File.ReadAllText(Path.Combine(run.RemoteUp, "part.txt")));

        string[] notes = File.ReadAllLines(Path.Combine(run.Root, "notify.log"));
        Assert.Equal("#Version: 1.0", notes[0]);
        Assert.Equal("#Software: CompleteAgent", notes[1]);
        Assert.StartsWith("#Date: ", notes[2]);
        Assert.Equal("#Fields: Date Time Status Path BytesOffset BytesTransferred", notes[3]);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d TransferSuccess part.txt 10 6$", notes.Single(l => l.Contains("part.txt")));
        // A skipped file still counts as TransferSuccess, with "-" in both byte fields.
        Assert.EndsWith(" TransferSuccess same.txt - -", notes.Single(l => l.Contains("same.txt")));
    }

    [Fact]
    public void FailingUploadIsRetriedThenMovedToFailedWithItsLog()
    {
        // Nothing is expected to listen on port 1, so every attempt fails. With -ri 0:00:01 and
        // -rf 0:00:03 the file must reach failed between 3 and 20 seconds after start.
        var run = server.Agent("-sp", "1", "-ri", "0:00:01", "-rf", "0:00:03");
        File.WriteAllText(Path.Combine(run.UploadDir, "doomed.txt"), "doomed");
        var started = DateTime.Now;
        var agent = run.Start();
        try
        {
            SshServer.WaitFor(() => File.Exists(Path.Combine(run.Root, "uploads/failed/doomed.txt")));
        }
        finally
        {
            agent.Stop();
        }
        Assert.InRange((DateTime.Now - started).TotalSeconds, 3, 20);
        string log = File.ReadAllText(Path.Combine(run.Root, "uploads/failed/doomed.txt.log"));
        Assert.Contains("Giving up on", log);
        Assert.Contains(" TransferFailure ", File.ReadAllText(Path.Combine(run.Root, "notify.log")));
    }

    [Fact]
    public void DownloadsNewFilesOnceAndChangedFilesAgain()
    {
        var run = server.Agent();
        string remote = Path.Combine(run.RemoteDown, "news.txt");
        File.WriteAllText(remote, "old news");
        // After the first download is confirmed, the local copy is deleted. Because
        // .activedownloads now lists news.txt, the agent must not fetch it again until the remote
        // file is rewritten.
        File.SetLastWriteTime(remote, DateTime.Now.AddMinutes(-10));
        string completed = Path.Combine(run.Root, "downloads/completed");
        var agent = run.Start();
        try
        {
            SshServer.WaitFor(() => File.Exists(Path.Combine(completed, "news.txt")));
            Assert.Equal("old news", File.ReadAllText(Path.Combine(completed, "news.txt")));
            Assert.StartsWith("news.txt|", File.ReadAllText(Path.Combine(completed, ".activedownloads")));
            File.Delete(Path.Combine(completed, "news.txt"));
            // Three seconds is three times the -dp 0:00:01 that AgentRun passes.
            Thread.Sleep(3000);
            Assert.False(File.Exists(Path.Combine(completed, "news.txt")));

            File.WriteAllText(remote, "new news");
            SshServer.WaitFor(() => File.Exists(Path.Combine(completed, "news.txt")));
            Assert.Equal("new news", File.ReadAllText(Path.Combine(completed, "news.txt")));
        }
        finally
        {
            agent.Stop();
        }
    }

    [Fact]
    public void StopDuringFailingDownloadsEndsPromptly()
    {
        // Deleting downloads/inprogress once it exists makes downloads fail, and -rf 0:00:40 would
        // keep retrying for 40 seconds. SIGTERM must still end the process within 15 seconds.
        var run = server.Agent("-l", "Debug", "-ri", "0:00:01", "-rf", "0:00:40");
        var agent = System.Diagnostics.Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "CompleteAgent.dll") }.Concat(run.Args));
        string inProgress = Path.Combine(run.Root, "downloads/inprogress");
        SshServer.WaitFor(() => Directory.Exists(inProgress));
        Directory.Delete(inProgress);
        File.WriteAllText(Path.Combine(run.RemoteDown, "one.txt"), "one");
        File.WriteAllText(Path.Combine(run.RemoteDown, "two.txt"), "two");
        string log = Path.Combine(run.Root, "logs/diagnostics.log");
        // Waits for the Debug log to show that a download has begun, so the signal arrives during
        // the failing attempts.
        SshServer.WaitFor(() => File.ReadAllText(log).Contains("Downloading file"));
        var stopping = DateTime.Now;
        SshServer.Run("kill", "-TERM", agent.Id.ToString());
        agent.WaitForExit();
        Assert.InRange((DateTime.Now - stopping).TotalSeconds, 0, 15);
    }

    [Fact]
    public void SecondAgentOnTheSameFolderEndsWithItsMessage()
    {
        var run = server.Agent();
        var agent = run.Start();
        try
        {
            var error = new StringWriter();
            // stderr is captured to read the second instance's message, and the real stream is
            // restored in finally.
            Console.SetError(error);
            Assert.NotEqual(0, Program.Main(run.Args));
            // The expected message names the upload folder followed by a slash.
            Assert.Equal("Another instance of CompleteAgent is watching " + run.UploadDir + "/.", error.ToString().Trim());

            // The refused second start must leave the first agent still uploading.
            File.WriteAllText(Path.Combine(run.UploadDir, "still.txt"), "first agent still runs");
            SshServer.WaitFor(() => File.Exists(run.Completed("still.txt")));
        }
        finally
        {
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            agent.Stop();
        }
    }
}
