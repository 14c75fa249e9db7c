using System.IO;

namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// Appends log lines to a file. When MaxSize is set, a file that reaches it is renamed to
    /// path.1 (older ones move up by one) and a new file begins; at most MaxFiles files are kept.
    /// </summary>
    public class FileAppender : IAppender
    {
        private readonly string path;
        private StreamWriter writer;

        public long MaxSize { get; set; }
        public int MaxFiles { get; set; } = 1;

        public FileAppender(string path)
        {
            this.path = path;
            writer = new StreamWriter(path, true) { AutoFlush = true };
        }

        public void Log(string line)
        {
            if (writer == null)
            {
                return;
            }
            if (MaxSize > 0 && writer.BaseStream.Length > 0 && writer.BaseStream.Length + line.Length > MaxSize)
            {
                Roll();
            }
            writer.WriteLine(line);
        }

        private void Roll()
        {
            writer.Dispose();
            for (int i = MaxFiles - 1; i >= 1; i--)
            {
                string older = i == 1 ? path : path + "." + (i - 1);
                if (File.Exists(older))
                {
                    File.Move(older, path + "." + i, true);
                }
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            writer = new StreamWriter(path, true) { AutoFlush = true };
        }

        public void Close()
        {
            writer?.Dispose();
            writer = null;
        }
    }
}
