// Stand-in for the commercial SSH layer's data reader and writer, hex and Base64 codecs and
// block cipher factory. The work is done by .NET (Convert, System.Security.Cryptography.Aes).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.PKI;

namespace EnterpriseDT.Net.Ssh.Routrek.SSHCV2
{
    /// <summary>Reads SSH wire data: 4-byte big-endian lengths before strings and mpints.</summary>
    public class SSH2DataReader
    {
        private readonly byte[] data;
        private int offset;

        public SSH2DataReader(byte[] data)
        {
            this.data = data;
        }

        public byte[] ReadString()
        {
            if (offset + 4 > data.Length)
            {
                throw new SFTPException("Unexpected end of key data");
            }
            int length = data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
            if (length < 0 || offset + 4 + length > data.Length)
            {
                throw new SFTPException("Unexpected end of key data");
            }
            byte[] result = new byte[length];
            Array.Copy(data, offset + 4, result, 0, length);
            offset += 4 + length;
            return result;
        }

        public BigInteger ReadMPInt()
        {
            return new BigInteger(ReadString());
        }
    }

    /// <summary>Writes SSH wire data.</summary>
    public class SshDataWriter
    {
        private readonly MemoryStream stream = new MemoryStream();

        public void WriteString(string s)
        {
            WriteAsString(Encoding.ASCII.GetBytes(s ?? ""));
        }

        /// <summary>Writes the bytes with their 4-byte big-endian length first.</summary>
        public void WriteAsString(byte[] data)
        {
            stream.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
            stream.Write(data, 0, data.Length);
        }

        public byte[] ToByteArray()
        {
            return stream.ToArray();
        }
    }
}

namespace EnterpriseDT.Util
{
    public static class HexEncoder
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToHexString(data).ToLowerInvariant();
        }
    }

    public static class Base64Codec
    {
        public static byte[] Decode(byte[] base64)
        {
            return Convert.FromBase64String(Encoding.ASCII.GetString(base64));
        }
    }
}

namespace EnterpriseDT.Net.Ssh.Routrek.SSHC
{
    public enum CipherAlgorithm
    {
        AES256CBC,
    }

    public static class CipherFactory
    {
        public static CipherAlgorithm AlgorithmFromName(string name)
        {
            if (name == "aes256-cbc")
            {
                return CipherAlgorithm.AES256CBC;
            }
            throw new SFTPException("Unknown cipher: " + name);
        }

        /// <summary>AES in CBC mode without padding; the first 16 bytes of iv are used.</summary>
        public static BlockCipher CreateCipher(CipherAlgorithm algorithm, byte[] key, byte[] iv)
        {
            byte[] blockIV = new byte[16];
            Array.Copy(iv, blockIV, 16);
            return new BlockCipher(key, blockIV);
        }
    }

    public class BlockCipher
    {
        private readonly Aes aes = Aes.Create();
        private readonly byte[] iv;

        public BlockCipher(byte[] key, byte[] iv)
        {
            aes.Key = key;
            this.iv = iv;
        }

        public void Decrypt(byte[] data, int offset, int length, byte[] result, int resultOffset)
        {
            aes.DecryptCbc(new ReadOnlySpan<byte>(data, offset, length), iv, new Span<byte>(result, resultOffset, length), PaddingMode.None);
        }
    }
}
