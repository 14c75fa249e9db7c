using System;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// A setting is missing or wrong.
    /// </summary>
    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A transfer failed and is to be tried again later.
    /// </summary>
    public class RetryException : Exception
    {
        public RetryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Another agent already holds the lock on the upload folder.
    /// </summary>
    public class ConcurrentAccessException : Exception
    {
        public ConcurrentAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
