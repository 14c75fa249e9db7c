/*
 * Tests private-key handling. The agent must upload while authenticating with PuTTY key files: a
 * passphrase-protected RSA key and an ECDSA key without one. The parser must report a missing
 * passphrase, a wrong passphrase and an altered private block. An SSH2 public key file exported by
 * ssh-keygen must parse to the same key blob.
 */
using EnterpriseDT.Net.Ftp.Ssh;
using PuttyKeyFormats;
using SecshPublicKeys;
using Xunit;

[Collection("ssh")]
public class KeyTests
{
    private readonly SshServer server;

    public KeyTests(SshServer server)
    {
        this.server = server;
    }

    private static string Key(string name) => Path.Combine(SshServer.Repo, "tests/keys", name);

    [Theory]
    [InlineData("rsa-enc.ppk", "secret phrase")]
    [InlineData("ecdsa.ppk", "")]
    public void UploadsWithPuttyKey(string key, string passphrase)
    {
        // These switches are appended after AgentRun's defaults, which already carry a -kf. The
        // server accepts the PuTTY keys because tests/keys/authorized_keys is added to its
        // authorised keys. The uploaded text is the key's file name, so the remote copy can be
        // checked.
        var run = server.Agent("-kf", Key(key), "-kp", passphrase);
        File.WriteAllText(Path.Combine(run.UploadDir, "keyed.txt"), key);
        var agent = run.Start();
        try
        {
            SshServer.WaitFor(() => File.Exists(run.Completed("keyed.txt")));
        }
        finally
        {
            agent.Stop();
        }
        Assert.Equal(key, File.ReadAllText(Path.Combine(run.RemoteUp, "keyed.txt")));
    }

    [Fact]
    public void PuttyKeyErrors()
    {
        byte[] encrypted = File.ReadAllBytes(Key("rsa-enc.ppk"));
        Assert.Equal("A passphrase must be supplied", Assert.Throws<SFTPException>(() => new PuttyPrivateKeyParser().GetKeyPair(encrypted, "")).Message);
        Assert.Equal("Wrong passphrase", Assert.Throws<SFTPException>(() => new PuttyPrivateKeyParser().GetKeyPair(encrypted, "secret phrasE")).Message);

        string[] lines = File.ReadAllLines(Key("rsa.ppk"));
        int first = Array.FindIndex(lines, l => l.StartsWith("Private-Lines")) + 1;
        // Swaps the first character of the first Private-Lines line between A and B. Both are
        // valid base64, so decoding still works and the parser has to fail on the MAC check.
        lines[first] = (lines[first][0] == 'A' ? "B" : "A") + lines[first].Substring(1);
        byte[] changed = System.Text.Encoding.ASCII.GetBytes(string.Join("\n", lines));
        Assert.Equal("MAC failed", Assert.Throws<SFTPException>(() => new PuttyPrivateKeyParser().GetKeyPair(changed, "")).Message);
    }

    [Fact]
    public void ReadsSsh2PublicKeyFile()
    {
        string exported = Path.Combine(SshServer.Temp(), "key.ssh2");
        // ssh-keygen -e writes the run's client public key in SSH2 format. The parsed bytes must
        // equal the base64 blob in the .pub file, which is the second space-separated field.
        SshServer.Run("sh", "-c", $"ssh-keygen -e -f {server.ClientKey}.pub > {exported}");
        byte[] file = File.ReadAllBytes(exported);
        var format = new SecshPublicKeyFormat();
        Assert.True(format.CanHandle(file));
        Assert.Equal(Convert.FromBase64String(File.ReadAllText(server.ClientKey + ".pub").Split(' ')[1]), format.ParseKey(file));

        // Without the end marker the file is incomplete, and ParseKey must throw.
        string cut = File.ReadAllText(exported).Replace("---- END SSH2 PUBLIC KEY ----", "");
        Assert.Throws<SFTPException>(() => format.ParseKey(System.Text.Encoding.ASCII.GetBytes(cut)));
    }
}
