// Stand-in for the maker's Varonis.Logging: an ILogger that hands on to NLog's logger of the same name.
using System;

namespace Varonis.Logging
{
    public interface ILogger
    {
        void WriteInformation(string message);
        void WriteError(string message);
        void WriteError(Exception exception);
        void WriteError(string message, Exception exception);
    }
}

namespace Varonis.Logging.NLog
{
    public class LogManager
    {
        public ILogger GetLogger(string name)
        {
            return new NLogLogger(global::NLog.LogManager.GetLogger(name));
        }

        private class NLogLogger : ILogger
        {
            private readonly global::NLog.Logger _logger;

            public NLogLogger(global::NLog.Logger logger)
            {
                _logger = logger;
            }

            public void WriteInformation(string message) => _logger.Info(message);
            public void WriteError(string message) => _logger.Error(message);
            public void WriteError(Exception exception) => _logger.Error(exception);
            public void WriteError(string message, Exception exception) => _logger.Error(exception, message);
        }
    }
}
