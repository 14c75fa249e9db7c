/*
 * Shared fixture for the "ssh" collection. SshServer starts sshd once with a generated ed25519
 * host key and client key, and Dispose kills it. AgentRun builds the switches that point an agent
 * at that server, using fresh temp folders. The static helpers make temp folders, run programs
 * that must exit with 0, and poll conditions until a deadline.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using EnterpriseDT.Net.Ftp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Debian's sshd on 127.0.0.1 at a free port, with its own host key, a client key made for the
/// run and the PuTTY test keys in tests/keys authorised.
/// </summary>
public class SshServer : IDisposable
{
    /// <summary>
    /// Computed once per process by walking up from the test binaries to the first folder that
    /// holds stubs.
    /// </summary>
    public static readonly string Repo = FindRepo();
    public readonly string Folder = Temp();
    public readonly int Port;
    public readonly string ClientKey;
    private readonly Process sshd;

    public SshServer()
    {
        ClientKey = Path.Combine(Folder, "client_key");
        // -N "" writes keys without a passphrase so sshd and the tests can load them, and -q keeps
        // ssh-keygen quiet.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(Folder, "host_key"));
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", ClientKey);
        File.WriteAllText(Path.Combine(Folder, "authorized_keys"),
            File.ReadAllText(ClientKey + ".pub") + File.ReadAllText(Path.Combine(Repo, "tests/keys/authorized_keys")));
        // Binding port 0 lets the system choose a free port, which is read and then released for
        // sshd to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // StrictModes no lets sshd use key files in temp folders whatever their permissions.
        // internal-sftp serves SFTP inside sshd itself.
        File.WriteAllLines(Path.Combine(Folder, "sshd_config"), new[]
        {
            "Port " + Port, "ListenAddress 127.0.0.1", "HostKey " + Path.Combine(Folder, "host_key"),
            "AuthorizedKeysFile " + Path.Combine(Folder, "authorized_keys"), "StrictModes no", "UsePAM no",
            "PidFile none", "Subsystem sftp internal-sftp",
        });
        // sshd needs /run/sshd to exist before it starts.
        Directory.CreateDirectory("/run/sshd");
        // -D keeps sshd in the foreground, so this Process is the server itself, and -E writes
        // sshd's log to a file in Folder.
        sshd = Process.Start("/usr/sbin/sshd", new[] { "-D", "-f", Path.Combine(Folder, "sshd_config"), "-E", Path.Combine(Folder, "log") });
        // The server is ready once a TCP connect to the port succeeds. If that never happens
        // within 30 seconds, construction fails.
        WaitFor(() =>
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });
    }

    public void Dispose()
    {
        sshd.Kill();
        sshd.WaitForExit();
    }

    /// <summary>An agent under a new root folder that uploads to RemoteUp and polls RemoteDown
    /// on this server.</summary>
    public AgentRun Agent(params string[] switches)
    {
        return new AgentRun(this, switches);
    }

    public static string Temp()
    {
        // Each call creates a new folder with an agent-test prefix, and none of them are deleted.
        return Directory.CreateTempSubdirectory("agent-test").FullName;
    }

    public static void Run(string program, params string[] args)
    {
        using var process = Process.Start(program, args);
        process.WaitForExit();
        // Any non-zero exit code fails the calling test, or the fixture if it is called from
        // there.
        Assert.Equal(0, process.ExitCode);
    }

    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        // Checks every 100 ms. A failed check after the deadline makes Assert.True throw "timed
        // out", so the condition gets one last check past the deadline.
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < deadline, "timed out");
            Thread.Sleep(100);
        }
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }
}

[CollectionDefinition("ssh")]
public class SshCollection : ICollectionFixture<SshServer>
{
}

public class AgentRun
{
    /// <summary>
    /// Each run has its own root and its own remote upload and download folders, so tests on the
    /// shared server never see each other's files.
    /// </summary>
    public readonly string Root = SshServer.Temp();
    public readonly string RemoteUp = SshServer.Temp();
    public readonly string RemoteDown = SshServer.Temp();
    public readonly string[] Args;

    public AgentRun(SshServer server, string[] switches)
    {
        // The base switches give this server, the current user, the run's client key, both remote
        // folders, -dp 0:00:01 and a notification file in the root. A test's own switches come
        // after them.
        Args = new[]
        {
            "-rd", Root, "-s", "127.0.0.1", "-sp", server.Port.ToString(), "-u", Environment.UserName,
            "-kf", server.ClientKey, "-su", RemoteUp, "-sd", RemoteDown, "-dp", "0:00:01", "-np", Path.Combine(Root, "notify.log"), "-q", "true",
        }.Concat(switches).ToArray();
        // Created up front so tests can drop files in before the agent starts.
        Directory.CreateDirectory(UploadDir);
    }

    public string UploadDir => Path.Combine(Root, "uploads/tobeuploaded");

    public string Completed(string name) => Path.Combine(Root, "uploads/completed", name);

    /// <summary>Reads the settings and starts the agent, as the start does.</summary>
    public CompleteAgent Start()
    {
        // Validate runs before the agent is built, so bad settings throw here rather than inside
        // the agent.
        var config = AgentConfiguration.Read(Args);
        config.Validate();
        var agent = new CompleteAgent(config);
        agent.Start();
        return agent;
    }
}
