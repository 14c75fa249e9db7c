namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// Severity of a log message, lowest first. A message is written when its level is at
    /// least Logger.CurrentLevel.
    /// </summary>
    public enum Level
    {
        ALL,
        DEBUG,
        INFO,
        WARN,
        ERROR,
    }

    /// <summary>
    /// The LogLevel setting; its members stand in the same order as Level's.
    /// </summary>
    public enum LogLevel
    {
        All,
        Debug,
        Information,
        Warning,
        Error,
    }
}
