using System;

namespace DorreTix.Services
{
    /// <summary>
    /// Writes diagnostic lines; implementations must never throw.
    /// </summary>
    public interface ILogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception? ex = null);
    }
}
