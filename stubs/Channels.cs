// Stand-in for the commercial SSH layer's channel types. A channel's command (such as
// "scp -t FOLDER") runs on the server as an SSH.NET exec channel: Transmit writes to the
// command's input, and what it prints reaches the channel's listener.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace EnterpriseDT.Net.Ssh.Routrek.SSHC
{
    public enum ChannelType
    {
        SCP,
    }

    /// <summary>Receives what arrives on a channel.</summary>
    public interface IChannelListener
    {
        void OnData2(byte[] data, int offset, int length);

        void OnEof();

        void OnChannelClosed();

        void OnChannelError(Exception e, string msg);
    }

    public class SshTransport
    {
        private readonly SshClient client;

        public SshTransport(SshClient client)
        {
            this.client = client;
        }

        public bool IsClosed()
        {
            return !client.IsConnected;
        }
    }

    /// <summary>An SSH connection on which channels run their commands.</summary>
    public class SshConnection
    {
        private readonly SshClient client;

        public SshConnection(SshClient client)
        {
            this.client = client;
            Transport = new SshTransport(client);
        }

        public SshTransport Transport { get; }

        /// <summary>
        /// Runs command on the server for the channel. Its output goes to listener.OnData2; its
        /// end calls OnEof, then OnChannelClosed.
        /// </summary>
        public void ExecCommand(SshChannelBase channel, IChannelListener listener, string command)
        {
            SshCommand sshCommand = client.CreateCommand(command);
            Task execution = sshCommand.ExecuteAsync();
            channel.Input = sshCommand.CreateInputStream();
            Task.Run(async () =>
            {
                try
                {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = sshCommand.OutputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        listener.OnData2(buffer, 0, read);
                    }
                    listener.OnEof();
                    await execution;
                }
                catch (Exception e)
                {
                    listener.OnChannelError(e, e.Message);
                }
                finally
                {
                    listener.OnChannelClosed();
                    sshCommand.Dispose();
                }
            });
        }
    }

    public abstract class SshChannelBase
    {
        private readonly SshConnection connection;
        private bool closed;

        protected SshChannelBase(SshConnection connection, ChannelType type, int id)
        {
            this.connection = connection;
            ChannelId = id;
        }

        public int ChannelId { get; }

        public bool IsClosed => closed || connection.Transport.IsClosed();

        /// <summary>The input of the command that the channel runs.</summary>
        internal Stream Input { get; set; }

        internal abstract void Close();

        /// <summary>Ends the command's input, which ends the channel.</summary>
        protected void SendClose()
        {
            closed = true;
            Input?.Dispose();
        }

        protected void Transmit(byte[] data)
        {
            Transmit(data, 0, data.Length);
        }

        protected void Transmit(byte[] data, int offset, int length)
        {
            Input.Write(data, offset, length);
            Input.Flush();
        }
    }

    /// <summary>
    /// Bytes that arrived on a channel, waiting to be read. Reads block until data arrives, and
    /// give -1 once the buffer is closed and drained; a stored Exception is raised to the reader.
    /// </summary>
    public class ChannelBuffer
    {
        private readonly MemoryStream pending = new MemoryStream();
        private int readPosition;
        private bool closed;

        public Exception Exception { get; set; }

        public void Write(byte[] data, int offset, int length)
        {
            lock (pending)
            {
                pending.Write(data, offset, length);
                Monitor.PulseAll(pending);
            }
        }

        public int Read(byte[] data, int offset, int length)
        {
            lock (pending)
            {
                while (readPosition == pending.Length && !closed && Exception == null)
                {
                    Monitor.Wait(pending, 100);
                }
                if (Exception != null)
                {
                    throw new IOException(Exception.Message, Exception);
                }
                if (readPosition == pending.Length)
                {
                    return -1;
                }
                int count = (int)Math.Min(length, pending.Length - readPosition);
                Array.Copy(pending.GetBuffer(), readPosition, data, offset, count);
                readPosition += count;
                if (readPosition == pending.Length)
                {
                    pending.SetLength(0);
                    readPosition = 0;
                }
                return count;
            }
        }

        public int ReadByte()
        {
            byte[] one = new byte[1];
            return Read(one, 0, 1) == -1 ? -1 : one[0];
        }

        public void Close()
        {
            lock (pending)
            {
                closed = true;
                Monitor.PulseAll(pending);
            }
        }
    }
}
