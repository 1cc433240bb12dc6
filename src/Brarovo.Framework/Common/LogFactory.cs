namespace Brarovo.Framework.Common
{
    using System;

    using log4net;

    /// <summary>
    /// Hands out the log4net loggers of the classes.
    /// </summary>
    public sealed class LogFactory
    {
        public static LogFactory Instance { get; } = new LogFactory();

        private LogFactory()
        {
        }

        public ILog GetLogger(Type type)
        {
            return LogManager.GetLogger(type);
        }
    }
}
