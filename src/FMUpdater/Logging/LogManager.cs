using System;
using System.IO;
using System.Reflection;
using NLog.Config;

namespace Jalterex.Logging
{
    /// <summary>
    /// The older version's logging, handed on to NLog as the main program logs.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Loads NLog.config from the program's folder when there is one.
        /// </summary>
        public static void Configure(Assembly assembly)
        {
            var path = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? ".", "NLog.config");
            if (File.Exists(path))
                NLog.LogManager.Configuration = new XmlLoggingConfiguration(path);
        }

        public static ILog GetLogger(Type type)
        {
            return new Log(NLog.LogManager.GetLogger(type.FullName));
        }

        private sealed class Log : ILog
        {
            private readonly NLog.Logger _logger;

            public Log(NLog.Logger logger)
            {
                _logger = logger;
            }

            public bool IsDebugEnabled => _logger.IsDebugEnabled;

            public void Debug(string message) => _logger.Debug(message);

            public void Warn(string message) => _logger.Warn(message);
        }
    }

    public interface ILog
    {
        bool IsDebugEnabled { get; }

        void Debug(string message);

        void Warn(string message);
    }
}
