using System;

namespace Peldera.Logging.Abstractions.Interfaces
{
    /// <summary>
    /// A logger whose entries carry an optional exception and an extra data object, written as JSON
    /// beside the message.
    /// </summary>
    public interface IExtendedLogger
    {
        void Debug(string message, object data = null);

        void Info(string message, object data = null);

        void Warning(string message, Exception exception = null, object data = null);

        void Error(string message, Exception exception = null, object errorOutput = null);
    }
}
