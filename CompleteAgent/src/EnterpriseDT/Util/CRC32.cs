using System.IO;

namespace EnterpriseDT.Util
{
    /// <summary>
    /// Standard CRC-32 (polynomial 0xEDB88320, reflected, initial and final value 0xFFFFFFFF).
    /// </summary>
    public class CRC32
    {
        private static readonly uint[] table = CreateTable();

        private static uint[] CreateTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                t[n] = c;
            }
            return t;
        }

        /// <summary>
        /// CRC of length bytes from offset; a length of -1 reads to the end of the stream.
        /// </summary>
        public uint CalculateCRC(Stream stream, long offset, long length)
        {
            if (offset != stream.Position)
            {
                stream.Seek(offset, SeekOrigin.Begin);
            }
            uint crc = 0xFFFFFFFF;
            var buffer = new byte[65536];
            long left = length < 0 ? long.MaxValue : length;
            int read;
            while (left > 0 && (read = stream.Read(buffer, 0, (int)System.Math.Min(buffer.Length, left))) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                }
                left -= read;
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
