using System;

namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// Writes log lines to standard output.
    /// </summary>
    public class ConsoleAppender : IAppender
    {
        public void Log(string line)
        {
            Console.Out.WriteLine(line);
        }

        public void Close()
        {
            Console.Out.Flush();
        }
    }
}
