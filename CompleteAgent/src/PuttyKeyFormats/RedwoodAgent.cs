/*
 * Turns key files into key pairs and moves file bytes over an SCP channel. PuttyPrivateKeyParser
 * reads a text key file through UnpackKey, which stores its headers and two Base64 sections in
 * instance fields. GetKeyPair then decrypts the private section when needed, checks its HMAC-SHA1
 * tag and builds an RSA, DSA or ECDSA key pair. SecshPublicKeyFormat pulls the Base64 body out of
 * an SSH2 public key block. ScpChannel runs the SCP byte protocol of control lines and single-byte
 * replies, reading from a ChannelBuffer set through TransferBuffer, while ScpDataReceiver handles
 * channel events and writes incoming data into its own ChannelBuffer.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using EnterpriseDT.Net.Ftp.Ssh;

using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
using EnterpriseDT.Util;
using PuttyKeyFormats;
using ScpChannels;
using ScpReceivers;
using SecshPublicKeys;

namespace PuttyKeyFormats
{
    /// <summary>
    /// Reads PuTTY private key files into key pairs.
    /// </summary>
    class PuttyPrivateKeyParser : KeyFormatBase
    {
        static EnterpriseDT.Util.Debug.Logger logger = EnterpriseDT.Util.Debug.Logger.GetLogger("PuTTYPrivateKeyFormat");
        /// <summary>
        /// Used both to find the start of the file and as the header name whose value is the key
        /// algorithm name, such as ssh-rsa.
        /// </summary>
        private static string publicKeyHeader = "PuTTY-User-Key-File-2";
        private static string encAlgorithmHeader = "Encryption";
        private static string macHeader = "Private-MAC";
        private static string commentHeader = "Comment";

        /// <summary>
        /// Same text as macHeader; IsPuttyKey looks for it and GetKeyPair reads the stored tag
        /// under this name.
        /// </summary>
        private static string macVerifyString = "Private-MAC";

        /// <summary>
        /// Maps each header name to its value text, filled by UnpackKey and read by GetKeyPair; a
        /// repeated name keeps the last value.
        /// </summary>
        private Hashtable headerValues;

        /// <summary>
        /// Decoded public section, used both as MAC input and as the source of the public key
        /// fields.
        /// </summary>
        private byte[] originalPublicBlob;

        /// <summary>
        /// Decoded private section as stored in the file; it holds ciphertext only when encrypted
        /// is true.
        /// </summary>
        private byte[] encryptedBlob;
        private bool encrypted;

        /// <summary>
        /// Treats the bytes as ASCII and accepts them when both the version header and the MAC
        /// header name appear anywhere in the text; no structure is checked, so UnpackKey can still
        /// reject the file.
        /// </summary>
        public static bool IsPuttyKey(byte[] serializedKey)
        {
            string text = System.Text.Encoding.ASCII.GetString(serializedKey);
            if (text.IndexOf(publicKeyHeader) >= 0 && text.IndexOf(macVerifyString) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// UnpackKey must run first because every later step reads the fields it fills. A
        /// passphrase is required only when the Encryption header is aes256-cbc; otherwise it is
        /// ignored and the private section is used as stored.
        /// </summary>
        public KeyPair GetKeyPair(byte[] serializedKey, string passPhrase)
        {
            logger.Info("Unpacking puTTY formatted private key");
            UnpackKey(serializedKey);

            if (encrypted)
            {
                if (passPhrase == null || passPhrase.Length == 0)
                {
                    string msg = "A passphrase must be supplied";
                    logger.Error(msg);
                    throw new SFTPException(msg);
                }
            }

            byte[] unencPrivateBlob;
            if (encrypted)
            {
                // The AES-256 key comes from two SHA-1 digests: SHA-1 of four zero bytes followed
                // by the ASCII passphrase, then SHA-1 of 00 00 00 01 followed by the passphrase.
                SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
                CryptoStream shaStream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write);

                // create the aes key for this passphrase
                byte[] hashInput = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    hashInput[i] = 0x00;
                }

                // counter keeps its own copy of the four zero bytes because hashInput is
                // reassigned to the passphrase bytes before the second digest.
                byte[] counter = new byte[4];
                Array.Copy(hashInput, counter, hashInput.Length);

                shaStream.Write(hashInput, 0, hashInput.Length);
                hashInput = Encoding.ASCII.GetBytes(passPhrase);
                shaStream.Write(hashInput, 0, hashInput.Length);
                shaStream.FlushFinalBlock();
                shaStream.Close();

                byte[] hPart1 = sha.Hash;

                // Initialize resets the hash state so the second digest does not continue from the
                // first, and a fresh CryptoStream feeds it.
                sha.Initialize();
                shaStream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write);

                // counter still holds the four zero bytes of counter 0, so setting its last
                // byte turns it into counter 1 for the second digest.
                hashInput = counter;
                hashInput[hashInput.Length - 1] = 0x01;

                shaStream.Write(hashInput, 0, hashInput.Length);
                hashInput = Encoding.ASCII.GetBytes(passPhrase);
                shaStream.Write(hashInput, 0, hashInput.Length);
                shaStream.FlushFinalBlock();
                shaStream.Close();

                byte[] hPart2 = sha.Hash;
                // Each SHA-1 digest is 20 bytes, so the two give 40 bytes and only the first 32
                // are kept: all of hPart1 and the first 12 bytes of hPart2.
                byte[] aesKey = new byte[32];
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(hPart1, 0, hPart1.Length);
                    ms.Write(hPart2, 0, hPart2.Length);
                    Array.Copy(ms.ToArray(), 0, aesKey, 0, 32);
                }

                // Decryption starts from an all-zero IV; the file stores no IV, so none is read.
                byte[] iv = new byte[32];
                for (int i = 0; i < iv.Length; i++)
                {
                    iv[i] = 0x00;
                }

                // decrypt the blob
                BlockCipher cipher = CipherFactory.CreateCipher(CipherFactory.AlgorithmFromName((string)headerValues[encAlgorithmHeader]), aesKey, iv);
                // The whole private section is decrypted in one call into a buffer of the same
                // length; nothing is trimmed afterwards, so every decrypted byte is covered by the
                // MAC.
                unencPrivateBlob = new byte[encryptedBlob.Length];
                cipher.Decrypt(encryptedBlob, 0, encryptedBlob.Length, unencPrivateBlob, 0);
            }
            else
            {
                // An unencrypted private section is already plain, so the decoded array is used
                // directly rather than copied.
                unencPrivateBlob = encryptedBlob;
            }

            // The MAC input is five fields written as strings in this order: algorithm name,
            // Encryption value, comment, public blob and decrypted private blob, so a change to
            // any of these header values makes the check fail.
            string algorithm = (string)headerValues[publicKeyHeader];
            string encryptionName = (string)headerValues[encAlgorithmHeader];
            string comment = (string)headerValues[commentHeader];
            SshDataWriter macData = new SshDataWriter();
            macData.WriteString(algorithm);
            macData.WriteString(encryptionName);
            macData.WriteString(comment);
            macData.WriteAsString(originalPublicBlob);
            macData.WriteAsString(unencPrivateBlob);
            byte[] macInput = macData.ToByteArray();
            var macKeySha = new SHA1CryptoServiceProvider();
            var macKeyStream = new CryptoStream(Stream.Null, macKeySha, CryptoStreamMode.Write);
            // The MAC key is SHA-1 of the fixed ASCII label, followed by the passphrase only for
            // encrypted files, so an unencrypted file's tag depends on its content alone.
            byte[] macKeyInput = Encoding.ASCII.GetBytes("putty-private-key-file-mac-key");
            macKeyStream.Write(macKeyInput, 0, macKeyInput.Length);
            if (encrypted)
            {
                macKeyInput = Encoding.ASCII.GetBytes(passPhrase);
                macKeyStream.Write(macKeyInput, 0, macKeyInput.Length);
            }
            macKeyStream.FlushFinalBlock();
            macKeyStream.Close();

            byte[] macKey = macKeySha.Hash;

            // HMAC-SHA1 is built by hand from two running hashes: DoHMAC writes the padded key
            // into each, the message goes into the inner one, and the inner digest then goes into
            // the outer one.
            var innerSha = new SHA1CryptoServiceProvider();
            var innerStream = new CryptoStream(Stream.Null, innerSha, CryptoStreamMode.Write);
            var outerSha = new SHA1CryptoServiceProvider();
            var outerStream = new CryptoStream(Stream.Null, outerSha, CryptoStreamMode.Write);

            DoHMAC(innerStream, outerStream, macKey);

            innerStream.Write(macInput, 0, macInput.Length);
            innerStream.FlushFinalBlock();
            innerStream.Close();

            byte[] innerDigest = innerSha.Hash;
            outerStream.Write(innerDigest, 0, innerDigest.Length);
            outerStream.FlushFinalBlock();
            outerStream.Close();
            // The stored tag is hex text and is compared ignoring case. For an encrypted file a
            // wrong passphrase changes both the AES key and the MAC key, so a mismatch is reported
            // as a wrong passphrase.
            string hashString = HexEncoder.Encode(outerSha.Hash);
            if (((string)headerValues[macVerifyString]).ToUpper() != hashString.ToUpper())
            {
                string msg = (encrypted) ? "Wrong passphrase" : "MAC failed";
                logger.Error("MAC mismatch: " + msg);
                throw new SFTPException(msg);
            }

            // Both blobs are read as SSH wire data; the public blob starts with the algorithm name
            // string, which the DSA and RSA branches skip with ReadString.
            SSH2DataReader dr = new SSH2DataReader(originalPublicBlob);
            SSH2DataReader drPrivate = new SSH2DataReader(unencPrivateBlob);

            if ("ecdsa-sha2-nistp256" == algorithm || "ecdsa-sha2-nistp384" == algorithm ||
                 "ecdsa-sha2-nistp521" == algorithm)
            {
                // The public point comes from decoding the whole public blob with
                // PublicKeyFactory, and the private value is the first string field of the private
                // blob, turned into a BigInteger.
                PublicKeyAlgorithm pka = AlgorithmLookup.FromName(algorithm);
                var epk = (EcPublicKey)new EnterpriseDT.Net.Ftp.Ssh.PublicKeyFactory().DecodePublicKey(originalPublicBlob, null);
                var privateKey = new EnterpriseDT.BouncyCastle.Math.BigInteger(drPrivate.ReadString());
                return new ECDSAKeyPair(epk.Q, pka, privateKey);
            }
            else if ("ssh-dss" == algorithm)
            {
                // The public blob holds name, p, q, g and y in that order and the private blob
                // holds only x; the constructor receives them as p, g, q, y, x.
                dr.ReadString();
                var p = dr.ReadMPInt();
                var q = dr.ReadMPInt();
                var g = dr.ReadMPInt();
                var publicKey = dr.ReadMPInt();
                var privateKey = drPrivate.ReadMPInt();
                return new DSAKeyPair(p, g, q, publicKey, privateKey);
            }
            else if ("ssh-rsa" == algorithm)
            {
                // The public blob holds name, e and n, and the private blob holds d, p, q and
                // iqmp, read in exactly that order; the constructor receives q before p.
                dr.ReadString();
                BigInteger publicExponent = dr.ReadMPInt();
                BigInteger modulus = dr.ReadMPInt();
                BigInteger privateExponent = drPrivate.ReadMPInt();
                BigInteger p = drPrivate.ReadMPInt();
                BigInteger q = drPrivate.ReadMPInt();
                BigInteger iqmp = drPrivate.ReadMPInt();
                return new RSAKeyPair(publicExponent, privateExponent, modulus, iqmp, q, p);
            }
            else
            {
                // Any other algorithm name is rejected only here, after the MAC check has passed.
                throw new SFTPException("Unknown algorithm: " + algorithm);
            }
        }

        /// <summary>
        /// Starts an HMAC over a 64-byte block: each pad is filled with 0x36 or 0x5C, XORed with
        /// the key byte by byte and written into its stream. The key must be no longer than 64
        /// bytes; here it is a 20-byte SHA-1 digest, so bytes 20 to 63 keep their fill value, as
        /// with a zero-padded key.
        /// </summary>
        private void DoHMAC(CryptoStream innerStream, CryptoStream outerStream, byte[] key)
        {
            byte[] ipad = new byte[64];
            byte[] opad = new byte[64];
            for (int i = 0; i < ipad.Length; i++) { ipad[i] = 0x36; }
            for (int i = 0; i < key.Length; i++) { ipad[i] ^= key[i]; }
            innerStream.Write(ipad, 0, ipad.Length);

            for (int i = 0; i < ipad.Length; i++) { opad[i] = 0x5C; }
            for (int i = 0; i < key.Length; i++) { opad[i] ^= key[i]; }
            outerStream.Write(opad, 0, opad.Length);
        }

        /// <summary>
        /// Reads the text in three stages over one reader: Name: value headers, the Base64 public
        /// lines up to Private-Lines, and the Base64 private lines up to Private-MAC. Each value is
        /// stored in headerValues under its name, and running out of lines at any stage throws
        /// SFTPException.
        /// </summary>
        private void UnpackKey(byte[] serializedKey)
        {
            StreamReader pubSr = new StreamReader(new MemoryStream(serializedKey), Encoding.ASCII);


            string pubLine;
            string pubName;
            string pubValue;

            StringBuilder sb = new StringBuilder();
            try
            {
                // Skips leading lines until the version header; that line is then stored as the
                // first header by the loop below.
                do
                {
                    if ((pubLine = pubSr.ReadLine()) == null)
                    {
                        throw new SFTPException("Incorrect file format!");
                    }
                }
                while (!pubLine.StartsWith(publicKeyHeader));


                while (true)
                {
                    // A header needs ': ' after at least one character. The first line without
                    // one, the first Base64 line after Public-Lines, ends the headers and stays in
                    // pubLine for the next loop.
                    int i = pubLine.IndexOf(": ");
                    if (i <= 0)
                    {
                        break;
                    }

                    // A trailing backslash continues the value on the next line: the backslash is
                    // dropped and the next line appended, so 'Comment: a\' followed by 'b' gives
                    // 'ab'. The index i stays valid because text is only appended after it.
                    while (pubLine.EndsWith("\\"))
                    {
                        pubLine = pubLine.Substring(0, pubLine.Length - 1);
                        string tmpLine = pubSr.ReadLine();
                        if (tmpLine == null)
                        {
                            throw new SFTPException("Incorrect file format!");
                        }

                        pubLine += tmpLine;
                    }

                    pubName = pubLine.Substring(0, i);
                    pubValue = pubLine.Substring(i + 2);

                    headerValues[pubName] = pubValue;
                    pubLine = pubSr.ReadLine();
                    if (pubLine == null)
                    {
                        throw new SFTPException("Incorrect file format!");
                    }
                }

                do
                {
                    // Base64 lines are joined without separators; the section ends at the line
                    // starting with Private-Lines.
                    sb.Append(pubLine);
                    pubLine = pubSr.ReadLine();
                    if (pubLine == null)
                    {
                        throw new SFTPException("Invalid file format!");
                    }
                } while (!pubLine.StartsWith("Private-Lines"));
                // Private-Lines is stored the same way as the headers above.
                int j = pubLine.IndexOf(": ");
                pubName = pubLine.Substring(0, j);
                pubValue = pubLine.Substring(j + 2);
                headerValues[pubName] = pubValue;

                originalPublicBlob = Base64Codec.Decode(System.Text.Encoding.ASCII.GetBytes(sb.ToString()));
                // Clearing the builder lets it collect the private lines next.
                sb.Length = 0;

                while (true)
                {
                    pubLine = pubSr.ReadLine();
                    if (pubLine == null)
                    {
                        throw new SFTPException("Invalid file format!");
                    }

                    // The private section ends at the Private-MAC line, whose tag is stored for
                    // the check in GetKeyPair.
                    if (pubLine.StartsWith(macHeader))
                    {
                        j = pubLine.IndexOf(": ");
                        pubName = pubLine.Substring(0, j);
                        pubValue = pubLine.Substring(j + 2);
                        headerValues[pubName] = pubValue;
                        break;
                    }
                    sb.Append(pubLine);
                }

                encryptedBlob = Base64Codec.Decode(System.Text.Encoding.ASCII.GetBytes(sb.ToString()));

                // Only the exact value aes256-cbc marks the file as encrypted; any other value,
                // such as none, leaves encrypted false.
                string encAlgorithm = (string)headerValues[encAlgorithmHeader];
                if ("aes256-cbc" == encAlgorithm)
                {
                    encrypted = true;
                }
            }
            catch (IOException ex)
            {
                // Read errors are rethrown as SFTPException with the same message.
                throw new SFTPException(ex.Message);
            }
        }

        public PuttyPrivateKeyParser()
        {
            // Each parser has its own header table, which UnpackKey fills and GetKeyPair reads.
            headerValues = new Hashtable();
        }
    }
}

namespace ScpChannels
{
    /// <summary>
    /// Drives one SCP transfer on an SSH channel. Outgoing bytes go out through Transmit; incoming
    /// bytes are read from transferBuffer, which must be set through TransferBuffer before any read
    /// or acknowledgement. One 16384-byte array serves as scratch space for control lines and file
    /// data in both directions.
    /// </summary>
    class ScpChannel : SshChannelBase
    {
        static EnterpriseDT.Util.Debug.Logger logger = EnterpriseDT.Util.Debug.Logger.GetLogger("SCPChannel");
        private byte[] buffer;
        private ChannelBuffer transferBuffer = null;
        public ScpChannel(SshConnection c, int id)
            : base(c, ChannelType.SCP, id)
        {
            buffer = new byte[16384];
        }

        // ---------- protected implementation
        internal override void Close()
        {
            // A second call only logs, so Close can be called more than once.
            if (IsClosed)
            {
                logger.Debug("Channel " + ChannelId.ToString() + " already closed");
                return;
            }

            SendClose();
            logger.Debug("SCP Channel " + ChannelId.ToString() + "  closed");
        }


        internal ChannelBuffer TransferBuffer
        {
            set { transferBuffer = value; }
        }


        // scp operations
        internal void SendFileHeader(string filename, long size)
        {
            // Sends the copy line 'C0644 size name' ending in a newline, so every file is sent
            // with mode 0644, then waits for the peer's reply byte. With WriteData and
            // SendEndOfFile this sends a file in pieces, in the same order SendFile uses.
            string cmd = "C0644 " + size.ToString() + " " + filename + "\n";
            SendString(cmd);
            ReadAck();
        }

        internal void SendEndOfFile()
        {
            // After the announced number of data bytes, a zero byte marks the file complete and
            // the peer replies.
            SendOkAck();
            ReadAck();
        }

        internal void WriteData(byte[] data, int offset, int length)
        {
            // Bytes are sent as given; the caller must send exactly the size announced in
            // SendFileHeader before SendEndOfFile.
            Transmit(data, offset, length);
        }


        internal void SendFile(Stream fs, string filename, long size)
        {
            // Header, reply, exactly size bytes from fs, a zero byte, then the final reply; an
            // error reply at either point throws IOException from ReadAck.
            string cmd = "C0644 " + size.ToString() + " " + filename + "\n";
            SendString(cmd);
            ReadAck();
            SendStream(fs, size);
            SendOkAck();  // send '\0'
            ReadAck();
        }
        /// <summary>
        /// Receives one or more files and writes all their bytes into fs in arrival order. The
        /// opening zero byte tells the sender to start; each C line gets a zero byte, then the
        /// announced bytes are read, then the sender's zero byte, then one more zero byte is sent.
        /// An E line ends the loop, and so does end of input after at least one file.
        /// </summary>
        internal void ReceiveFiles(Stream fs)
        {
            SendOkAck();
            bool received = false;
            while (true)
            {
                string cmd;
                try
                {
                    cmd = ReadControlLine();
                }
                catch (EndOfStreamException) when (received)
                {
                    // The sender ends after its last file without an "E" line
                    return;
                }
                // The first character selects the message: T and D are refused, and anything
                // unknown gets an error reply sent before the IOException.
                switch (cmd[0])
                {
                    case 'E':
                        SendOkAck();
                        return;
                    case 'T':
                        throw new IOException("SCP time not supported: " + cmd);
                    case 'D':
                        throw new IOException("Directory copy not supported");
                    case 'C':
                        string[] args = new string[3];
                        ParseCommand(cmd, args);
                        SendOkAck();  // send '\0'
                        // args[1] is the size text; long.Parse throws FormatException if it is not
                        // a number.
                        long rest = long.Parse(args[1]);
                        ReceiveStream(fs, rest);
                        ReadAck();
                        SendOkAck();  // sending confirmation as an ACK
                        received = true;
                        continue;
                    default:
                        SendErrorMessage("Unexpected cmd: " + cmd);
                        throw new IOException("SCP unexpected cmd: " + cmd);
                }
            }
        }

        /// <summary>
        /// Reads one file header for a caller that then reads the data through ReadData and
        /// finishes with ConfirmReceipt. Returns the announced size, or 0 when the sender sends E.
        /// </summary>
        internal long ReceiveFileHeader()
        {
            string cmd;
            string[] args = new string[3];
            SendOkAck();
            cmd = ReadControlLine();
            switch (cmd[0])
            {
                case 'E':
                    SendOkAck();
                    return 0;
                case 'T':
                    throw new IOException("SCP time not supported: " + cmd);
                case 'D':
                    throw new IOException("Directory copy not supported");
                case 'C':
                    ParseCommand(cmd, args);
                    SendOkAck();  // send '\0'
                    return long.Parse(args[1]);
                default:
                    SendErrorMessage("Unexpected cmd: " + cmd);
                    throw new IOException("SCP unexpected cmd: " + cmd);
            }
        }

        internal int ReadData(byte[] data, int offset, int length)
        {
            // Reads straight from the transfer buffer; the caller tracks how many bytes of the
            // file remain.
            return transferBuffer.Read(data, offset, length);
        }

        internal void ConfirmReceipt()
        {
            // Same ending as each file in ReceiveFiles: read the sender's closing zero byte, then
            // reply with one.
            ReadAck();
            SendOkAck();
        }


        // scp message
        internal void SendOkAck()
        {
            // A single zero byte is the SCP success reply.
            byte[] ack = new byte[1];
            ack[0] = 0; // nul char
            Transmit(ack);
        }

        internal void SendString(string command)
        {
            Transmit(System.Text.Encoding.ASCII.GetBytes(command));
        }

        internal void SendErrorMessage(string error)
        {
            // An SCP error reply is byte 1 followed by the message text, sent in two Transmit
            // calls.
            byte[] nak = new byte[1];
            nak[0] = 0x1;
            Transmit(nak);
            Transmit(System.Text.Encoding.ASCII.GetBytes(error));
        }

        /// <summary>
        /// Splits at the first two spaces. For 'C0644 1234 my file', i is 5 and j is 10, giving
        /// '0644', '1234' and 'my file'; spaces after the second one stay in the name.
        /// </summary>
        private void ParseCommand(string cmd, string[] args)
        {
            // C0644 filesize filename
            int i = cmd.IndexOf(' ');
            int j = cmd.IndexOf(' ', i + 1);
            if (i == -1 || j == -1)
            {
                string msg = "Syntax error in scp command";
                logger.Error(msg + ": '" + cmd + "'");
                SendErrorMessage(msg);
                throw new IOException(msg);
            }
            args[0] = cmd.Substring(1, i - 1);
            args[1] = cmd.Substring(i + 1, j - (i + 1));
            args[2] = cmd.Substring(j + 1);
        }

        /// <summary>
        /// Reads bytes up to, not including, the next newline, so a line holds at most 16384 bytes.
        /// A line starting with byte 1 or 2 is an error reply from the peer: 2 gives an IOException
        /// with the bare text, 1 a prefixed message.
        /// </summary>
        internal string ReadControlLine()
        {
            int c = 0;
            int pos = 0;
            while ((c = transferBuffer.ReadByte()) != '\n' && c >= 0)
            {
                if (pos >= buffer.Length)
                {
                    throw new IOException("SCP control line too long");
                }
                buffer[pos++] = (byte)c;
            }
            if (c == -1)
            {
                // An end between two lines is an EndOfStreamException, which is an IOException
                throw pos == 0 ? new EndOfStreamException("SCP returned unexpected EOF") : new IOException("SCP returned unexpected EOF");
            }
            if (buffer[0] == '\n')
            {
                throw new IOException("Unexpected <NL>");
            }

            if (buffer[0] == 1 || buffer[0] == 2) // NACK,ERR
            {
                // pos - 1 skips the status byte, so byte 2 followed by 'no such file' gives the
                // message 'no such file'.
                string msg = System.Text.Encoding.ASCII.GetString(buffer, 1, pos - 1);
                if (buffer[0] == 2)
                {
                    throw new IOException(msg);
                }
                else
                {
                    throw new IOException("SCP returned an unexpected error: " + msg);
                }
            }
            return System.Text.Encoding.ASCII.GetString(buffer, 0, pos);
        }

        private void ReceiveStream(Stream fs, long rest)
        {
            // Reads in chunks of at most 16384 bytes and never past rest, so the control bytes
            // that follow stay in the buffer. For rest 40000 the requests are 16384, 16384 and
            // 7232 bytes when each read is filled.
            long pos = 0;
            while (pos < rest)
            {
                int length = transferBuffer.Read(buffer, 0, (int)((rest - pos) < buffer.Length ? (rest - pos) : buffer.Length));
                if (length == -1)
                {
                    throw new IOException("SCP received an unexpected EOF");
                }
                pos += length;
                fs.Write(buffer, 0, length);
            }
        }

        private void SendStream(Stream fs, long rest)
        {
            long pos = 0;
            while (pos < rest)
            {
                // A read of zero or fewer bytes means fs ended before size bytes were sent, so the
                // transfer stops with an IOException.
                int length = fs.Read(buffer, 0, (int)((rest - pos) < buffer.Length ? (rest - pos) : buffer.Length));
                if (length <= 0)
                {
                    throw new IOException("SCP received an unexpected EOF");
                }
                pos += length;
                Transmit(buffer, 0, length);
            }
        }

        internal void ReadAck()
        {
            int result;
            // Reads the peer's reply byte: 0 is success and end of input throws. Any other value
            // means an error text line follows, read with ReadControlLine; 2 is fatal and gives
            // the bare message, any other value a prefixed one.
            result = transferBuffer.ReadByte();
            if (result == 0)
            {
                return;
            }

            if (result == -1)
            {
                throw new IOException("SCP returned unexpected EOF");
            }

            string msg = ReadControlLine();
            if (result == 2) // fatal error
            {
                throw new IOException(msg);
            }

            throw new IOException("SCP returned an unexpected error: " + msg);
        }

    }
}

namespace ScpReceivers
{
    /// <summary>
    /// Handles responses from/results of our scp requests
    /// </summary>
    class ScpDataReceiver : IChannelListener
    {
        private static EnterpriseDT.Util.Debug.Logger logger = EnterpriseDT.Util.Debug.Logger.GetLogger("SCPChannelReceiver");
        /// <summary>
        /// Incoming bytes are written here; it is null until Buffer is set and again after the
        /// channel closes.
        /// </summary>
        private ChannelBuffer buffer;
        private bool isOpen;
        /// <summary>
        /// Checked by IsOpen so that a closed connection is reported as an error rather than as a
        /// channel not yet open.
        /// </summary>
        private readonly SshTransport transport;

        public ScpDataReceiver(SshTransport sshTerm)
        {
            transport = sshTerm;
        }

        internal ChannelBuffer Buffer
        {
            get { return this.buffer; }
            set { this.buffer = value; }
        }

        public string Name
        {
            get { return "SCP"; }
        }

        /// <summary>
        /// handle incoming data
        /// </summary>
        public void OnData2(byte[] data, int offset, int length)
        {
            logger.Debug("OnData(len=" + length.ToString() + ")");
            // Data arriving with no buffer, before Buffer is set or after OnChannelClosed, is
            // dropped with a warning.
            if (buffer != null)
            {
                this.buffer.Write(data, offset, length);
            }
            else
            {
                logger.Warn("Null buffer!");
            }
        }

        internal bool IsOpen
        {
            get
            {
                // Uses the same lock as OnOpenConfirmed, which sets isOpen; a closed transport
                // throws instead of returning the flag.
                lock (this)
                {
                    if (this.transport.IsClosed())
                    {
                        throw new SFTPException("Connection closed unexpectedly");
                    }
                    return isOpen;
                }
            }
        }

        public void OnChannelClosed()
        {
            logger.Debug("Channel closed");
            // Closing and dropping the buffer means any later data is discarded in OnData2.
            if (buffer != null)
            {
                buffer.Close();
                buffer = null;
            }
        }

        public void OnEof()
        {
            logger.Debug("Channel EOF");
        }

        public void OnExtendedData(int extType, byte[] data)
        {
            logger.Debug("Extended data received");
        }

        public void OnOpenConfirmed()
        {
            lock (this)
            {
                isOpen = true;
            }
        }

        public void OnChannelError(Exception e, string msg)
        {
            logger.Error("Received channel error: " + msg);
            // The exception is stored on the buffer rather than thrown here, and only when a
            // buffer exists.
            if (buffer != null)
            {
                buffer.Exception = e;
            }
        }

        public void OnUnhandledMessage(byte reason, byte[] msg, int offset, int length)
        {
        }
    }
}

namespace SecshPublicKeys
{
    /// <summary>
    /// Handles the SECSH Public Key Format
    /// </summary>
    class SecshPublicKeyFormat : IPublicKeyFormat
    {
        static EnterpriseDT.Util.Debug.Logger logger = EnterpriseDT.Util.Debug.Logger.GetLogger("SECSHPublicKeyFormat");

        /// <summary>
        /// Needs both the BEGIN and END marker lines anywhere in the ASCII text.
        /// </summary>
        public bool CanHandle(byte[] serializedKey)
        {
            string text = System.Text.Encoding.ASCII.GetString(serializedKey);
            if (text.IndexOf("---- BEGIN SSH2 PUBLIC KEY ----") >= 0 &&
                 text.IndexOf("---- END SSH2 PUBLIC KEY ----") >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the raw public key blob: the Base64 body between the markers, with header lines
        /// skipped and the body lines joined before decoding.
        /// </summary>
        public byte[] ParseKey(byte[] serializedKey)
        {
            // This reader uses StreamReader's default UTF-8 decoding rather than the ASCII reader
            // of the private key parser.
            StreamReader pubSr = new StreamReader(new MemoryStream(serializedKey));
            try
            {
                string pubLine;
                do
                {
                    // EndsWith lets other text come before the BEGIN marker on its line.
                    if ((pubLine = pubSr.ReadLine()) == null)
                    {
                        string msg = "Incorrect file format - should start with '---- BEGIN SSH2 PUBLIC KEY ----'";
                        logger.Error(msg);
                        throw new SFTPException(msg);
                    }
                }
                while (!pubLine.EndsWith("---- BEGIN SSH2 PUBLIC KEY ----"));


                while (true)
                {
                    if ((pubLine = pubSr.ReadLine()) == null)
                    {
                        string msg = "Incorrect file format - data missing";
                        logger.Error(msg);
                        throw new SFTPException(msg);
                    }

                    // Lines with ': ' after the first character are headers and are skipped; the
                    // first line without one is the first Base64 line.
                    if (pubLine.IndexOf(": ") <= 0)
                    {
                        break;
                    }

                    // A header ending in a backslash continues on the next line, so lines are read
                    // until one no longer ends in a backslash; that last line is dropped when the
                    // outer loop reads on.
                    while (pubLine.EndsWith("\\"))
                    {
                        pubLine = pubSr.ReadLine();
                    }
                }

                string publicKey = "";
                do
                {
                    // Base64 lines are joined without separators until the END marker line, which
                    // is not included.
                    publicKey += pubLine;
                    if ((pubLine = pubSr.ReadLine()) == null)
                    {
                        string msg = "Incorrect file format - data missing";
                        logger.Error(msg);
                        throw new SFTPException(msg);
                    }
                } while (!pubLine.EndsWith("---- END SSH2 PUBLIC KEY ----"));

                return Base64Codec.Decode(System.Text.Encoding.ASCII.GetBytes(publicKey));
            }
            finally
            {
                // The reader is closed whether parsing succeeds or throws.
                pubSr.Close();
            }

        }
    }
}
