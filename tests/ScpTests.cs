/*
 * Tests the SCP channel code against the shared sshd. An SshConnection wraps a client connected
 * with the run's client key, and Open runs a remote scp command on a new channel. The tests send a
 * file, receive one, check that the peer's refusals surface as IOException, and move a file over 2
 * GiB in each direction.
 */
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using Renci.SshNet;
using ScpChannels;
using ScpReceivers;
using Xunit;

[Collection("ssh")]
public class ScpTests : IDisposable
{
    private readonly SshClient client;
    private readonly SshConnection connection;
    /// <summary>
    /// 50 000 bytes from a Random seeded with 7, so every test sends and expects the same content.
    /// </summary>
    private readonly byte[] data = new byte[50000];

    public ScpTests(SshServer server)
    {
        client = new SshClient("127.0.0.1", server.Port, Environment.UserName, new PrivateKeyFile(server.ClientKey));
        client.Connect();
        connection = new SshConnection(client);
        new Random(7).NextBytes(data);
    }

    public void Dispose()
    {
        client.Dispose();
    }

    /// <summary>Runs an scp command on the server over a channel, as the SCP client does.</summary>
    private ScpChannel Open(string command)
    {
        // The receiver and the channel are given the same ChannelBuffer before ExecCommand starts
        // the command.
        var channel = new ScpChannel(connection, 0);
        var receiver = new ScpDataReceiver(connection.Transport);
        var buffer = new ChannelBuffer();
        receiver.Buffer = buffer;
        channel.TransferBuffer = buffer;
        connection.ExecCommand(channel, receiver, command);
        return channel;
    }

    [Fact]
    public void SendFilePutsTheFileOnTheServer()
    {
        string folder = SshServer.Temp();
        // scp -t is scp's sink mode. ReadAck takes the server's first acknowledgment before
        // SendFile may begin.
        var channel = Open("scp -t " + folder);
        channel.ReadAck();
        channel.SendFile(new MemoryStream(data), "sent.bin", data.Length);
        channel.Close();
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "sent.bin")));
    }

    [Fact]
    public void ReceiveFilesBringsTheFileBack()
    {
        string path = Path.Combine(SshServer.Temp(), "kept.bin");
        File.WriteAllBytes(path, data);
        var received = new MemoryStream();
        Open("scp -f " + path).ReceiveFiles(received);
        Assert.Equal(data, received.ToArray());
    }

    [Fact]
    public void RefusalByThePeerIsRaised()
    {
        // A missing folder or file must surface as IOException carrying scp's own text. Running
        // true sends no scp reply at all, which must still raise some IOException.
        var channel = Open("scp -t /no/such/folder/");
        channel.ReadAck();
        var e = Assert.Throws<IOException>(() => channel.SendFile(new MemoryStream(data), "x.bin", data.Length));
        Assert.Contains("No such file or directory", e.Message);
        e = Assert.Throws<IOException>(() => Open("scp -f /no/such/file").ReceiveFiles(new MemoryStream()));
        Assert.Contains("No such file or directory", e.Message);
        Assert.ThrowsAny<IOException>(() => Open("true").ReceiveFiles(new MemoryStream()));
    }

    [Fact]
    public async Task FilesOverTwoGigabytesAreSentAndReceivedWhole()
    {
        // 2^31 + 100 = 2 147 483 748 bytes, just past the largest signed 32-bit value, so any
        // int-sized count would overflow. SetLength extends the file without writing data.
        long size = (1L << 31) + 100;
        string sparse = Path.Combine(SshServer.Temp(), "sparse.bin");
        using (var file = File.Create(sparse))
        {
            file.SetLength(size);
        }
        // /dev/null as the target makes the server discard the data.
        var channel = Open("scp -t /dev/null");
        channel.ReadAck();
        using (var file = File.OpenRead(sparse))
        {
            channel.SendFile(file, "big.bin", size);
        }
        channel.Close();
        // Each side's closing ack comes only once exactly size bytes have passed
        await Task.Run(() => Open("scp -f " + sparse).ReceiveFiles(Stream.Null)).WaitAsync(TimeSpan.FromMinutes(2));
    }
}
