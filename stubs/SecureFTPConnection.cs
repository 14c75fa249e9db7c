// Stand-in for the commercial transfer library's SFTP client (SecureFTPConnection and its small
// types). It hands the work on to SSH.NET's SftpClient; PuTTY key files are read by the project's
// own PuttyPrivateKeyParser and the key pair handed to SSH.NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Util;
using PuttyKeyFormats;
using Renci.SshNet;
using Renci.SshNet.Security;
using Renci.SshNet.Security.Cryptography;
using System.Security.Cryptography;

namespace EnterpriseDT.Net.Ssh
{
    public enum AuthenticationType
    {
        Password,
        PublicKey,
        PublicKeyAndPassword,
    }
}

namespace EnterpriseDT.Net.Ftp
{
    public enum FileTransferProtocol
    {
        SFTP,
    }

    public enum WriteMode
    {
        Overwrite,
        Resume,
    }

    public record FTPFile(string Name, long Size, DateTime LastModified);

    /// <summary>ByteCount: bytes sent or received since the last event; ResumeOffset: where in
    /// the file the transfer began.</summary>
    public record BytesTransferredEventArgs(long ByteCount, long ResumeOffset);

    public delegate void BytesTransferredHandler(object sender, BytesTransferredEventArgs e);

    public class SecureFTPConnection
    {
        private SftpClient client;
        private string serverDirectory;
        private volatile bool cancelled;

        public string ServerAddress { get; set; }
        public int ServerPort { get; set; } = 22;
        public FileTransferProtocol Protocol { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public AuthenticationType AuthenticationMethod { get; set; }
        public string ClientPrivateKeyFile { get; set; }
        public string ClientPrivateKeyPassphrase { get; set; }
        /// <summary>How often a failed download is tried again.</summary>
        public int RetryCount { get; set; }
        /// <summary>Seconds between download attempts.</summary>
        public int RetryDelay { get; set; }

        public event BytesTransferredHandler BytesTransferred;

        public bool IsConnected => client != null && client.IsConnected;

        /// <summary>
        /// The remote working folder. Set while connected, it changes folder; null keeps the
        /// folder the server starts in.
        /// </summary>
        public string ServerDirectory
        {
            get => serverDirectory;
            set
            {
                if (value != null && IsConnected)
                {
                    client.ChangeDirectory(value);
                }
                serverDirectory = value;
            }
        }

        public void Connect()
        {
            var methods = new List<Renci.SshNet.AuthenticationMethod>();
            if (AuthenticationMethod != AuthenticationType.Password)
            {
                methods.Add(new PrivateKeyAuthenticationMethod(UserName, LoadPrivateKey()));
            }
            if (AuthenticationMethod != AuthenticationType.PublicKey)
            {
                methods.Add(new PasswordAuthenticationMethod(UserName, Password ?? ""));
            }
            client?.Dispose();
            client = new SftpClient(new ConnectionInfo(ServerAddress, ServerPort, UserName, methods.ToArray()));
            cancelled = false;
            client.Connect();
        }

        private IPrivateKeySource LoadPrivateKey()
        {
            byte[] keyFile = File.ReadAllBytes(ClientPrivateKeyFile);
            if (!PuttyPrivateKeyParser.IsPuttyKey(keyFile))
            {
                return new PrivateKeyFile(new MemoryStream(keyFile), string.IsNullOrEmpty(ClientPrivateKeyPassphrase) ? null : ClientPrivateKeyPassphrase);
            }
            KeyPair pair = new PuttyPrivateKeyParser().GetKeyPair(keyFile, ClientPrivateKeyPassphrase);
            if (pair is RSAKeyPair rsa)
            {
                // RSAKeyPair keeps u = p^-1 mod q; SSH.NET wants q^-1 mod p, so p and q trade places.
                var key = new RsaKey(rsa.N.Value, rsa.E.Value, rsa.D.Value, rsa.Q.Value, rsa.P.Value, rsa.U.Value);
                return new KeySource(
                    new KeyHostAlgorithm("rsa-sha2-512", key, new RsaDigitalSignature(key, HashAlgorithmName.SHA512)),
                    new KeyHostAlgorithm("rsa-sha2-256", key, new RsaDigitalSignature(key, HashAlgorithmName.SHA256)));
            }
            if (pair is ECDSAKeyPair ec)
            {
                int length = (ec.Q.Length - 1) / 2;
                byte[] d = ec.D.ToByteArrayUnsigned();
                byte[] padded = new byte[Math.Max(length, d.Length)];
                Array.Copy(d, 0, padded, padded.Length - d.Length, d.Length);
                return new PrivateKeyFile(new EcdsaKey(ec.Algorithm.CurveName(), ec.Q, padded));
            }
            throw new SFTPException("SSH.NET cannot sign with a DSA key: " + ClientPrivateKeyFile);
        }

        /// <summary>Signs with the RSA SHA-2 algorithms, which OpenSSH 9 accepts.</summary>
        private class KeySource : IPrivateKeySource
        {
            public KeySource(params HostAlgorithm[] algorithms)
            {
                HostKeyAlgorithms = algorithms;
            }

            public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; }
        }

        public void Close()
        {
            client.Disconnect();
            client.Dispose();
            client = null;
        }

        public void CancelTransfer()
        {
            cancelled = true;
        }

        public bool Exists(string path) => client.Exists(Remote(path));

        public long GetSize(string path) => client.GetAttributes(Remote(path)).Size;

        /// <summary>CRC-32 of length bytes of the remote file from offset (-1: to its end).</summary>
        public uint GetRemoteCrc(string path, long offset, long length)
        {
            using (var remote = client.OpenRead(Remote(path)))
            {
                return new CRC32().CalculateCRC(remote, offset, length);
            }
        }

        public void DeleteFile(string path) => client.DeleteFile(Remote(path));

        public void RenameFile(string from, string to) => client.RenameFile(Remote(from), Remote(to));

        public void SetLastWriteTime(string path, DateTime time) => client.SetLastWriteTime(Remote(path), time);

        /// <summary>
        /// Writes the stream to path; Resume keeps the remote bytes and sends the rest of the
        /// stream from the remote size on.
        /// </summary>
        public void UploadStream(Stream stream, string path, WriteMode mode)
        {
            long offset = 0;
            if (mode == WriteMode.Resume)
            {
                offset = GetSize(path);
                stream.Seek(offset, SeekOrigin.Begin);
            }
            using (var remote = client.Open(Remote(path), mode == WriteMode.Resume ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                Copy(stream, remote, offset);
            }
        }

        public void DownloadFile(string localPath, string remoteName)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var local = File.Create(localPath))
                    using (var remote = client.OpenRead(Remote(remoteName)))
                    {
                        Copy(remote, local, 0);
                    }
                    return;
                }
                catch (Exception) when (attempt < RetryCount && !cancelled)
                {
                    Thread.Sleep(RetryDelay * 1000);
                }
            }
        }

        /// <summary>The regular files of the current remote folder.</summary>
        public FTPFile[] GetFileInfos()
        {
            return client.ListDirectory(serverDirectory ?? client.WorkingDirectory)
                .Where(f => f.IsRegularFile)
                .Select(f => new FTPFile(f.Name, f.Length, f.LastWriteTime))
                .ToArray();
        }

        /// <summary>A path relative to ServerDirectory made absolute.</summary>
        private string Remote(string path)
        {
            return path.StartsWith("/") ? path : PathUtil.Combine(serverDirectory ?? client.WorkingDirectory, path);
        }

        private void Copy(Stream from, Stream to, long resumeOffset)
        {
            var buffer = new byte[32768];
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (cancelled)
                {
                    throw new OperationCanceledException("Transfer cancelled");
                }
                to.Write(buffer, 0, read);
                BytesTransferred?.Invoke(this, new BytesTransferredEventArgs(read, resumeOffset));
            }
        }
    }
}
