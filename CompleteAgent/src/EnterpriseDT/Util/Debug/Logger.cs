/*
 * Hands each message whose level passes the shared CurrentLevel to every registered appender as
 * one formatted line. Loggers differ only in the name they print; the level and the appender list
 * are static, so setting either affects every logger.
 */
using System;
using System.Collections.Generic;

namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// Receives each formatted log line.
    /// </summary>
    public interface IAppender
    {
        void Log(string line);

        void Close();
    }

    /// <summary>
    /// Named logger. All loggers share one level and one list of appenders.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Guarded by locking the list itself in add, remove and log.
        /// </summary>
        private static readonly List<IAppender> appenders = new List<IAppender>();
        private readonly string name;

        public static Level CurrentLevel { get; set; } = Level.INFO;

        private Logger(string name)
        {
            this.name = name;
        }

        public static Logger GetLogger(string name)
        {
            return new Logger(name);
        }

        public static void AddAppender(IAppender appender)
        {
            lock (appenders)
            {
                appenders.Add(appender);
            }
        }

        public static void RemoveAppender(IAppender appender)
        {
            lock (appenders)
            {
                appenders.Remove(appender);
            }
        }

        public bool IsEnabledFor(Level level)
        {
            // Compares enum positions: with CurrentLevel WARN, WARN and ERROR pass and INFO and
            // DEBUG are dropped; ALL as the current level lets everything through.
            return level >= CurrentLevel;
        }

        public bool InfoEnabled => IsEnabledFor(Level.INFO);

        public bool ErrorEnabled => IsEnabledFor(Level.ERROR);

        public void Log(Level level, string message, Exception exception = null)
        {
            if (!IsEnabledFor(level))
            {
                return;
            }
            // The level is padded to five characters, so "INFO" becomes "INFO " and the name
            // column lines up.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} [{name}] {message}";
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }
            lock (appenders)
            {
                // The lock is held while appenders write, so lines from different threads don't
                // interleave, and an appender that throws keeps the rest from receiving the line.
                foreach (var appender in appenders)
                {
                    appender.Log(line);
                }
            }
        }

        public void Debug(string message, Exception exception = null) => Log(Level.DEBUG, message, exception);

        /// <summary>
        /// string.Format runs before Log checks the level.
        /// </summary>
        public void Debug(string format, params object[] args) => Log(Level.DEBUG, string.Format(format, args));

        public void Info(string message, Exception exception = null) => Log(Level.INFO, message, exception);

        public void Warn(string message, Exception exception = null) => Log(Level.WARN, message, exception);

        public void Error(string message, Exception exception = null) => Log(Level.ERROR, message, exception);
    }
}
