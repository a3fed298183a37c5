/*
 * Formats each message as a local timestamp, a bracketed level and the text, optionally followed
 * by the exception's full string form, and appends it to a log file named by the current local
 * date. The three public methods only choose the level, and Write does all formatting and file
 * access.
 */
using System.Text;
using DorreTix.Models;

namespace DorreTix.Services;

/// <summary>Small logger that writes daily files to the app's log directory. Never crashes the app.</summary>
public sealed class FileLogger : ILogger
{
    /// <summary>
    /// Serialises appends from different threads on this instance so that their lines do not
    /// interleave in the file.
    /// </summary>
    private readonly object _gate = new();

    public FileLogger()
    {
    }

    public void Info(string message) => Write("INFO", message, null);

    public void Warn(string message) => Write("WARN", message, null);

    public void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private void Write(string level, string message, Exception? ex)
    {
        try
        {
            // One clock reading drives both the timestamp and the file name, so an entry written
            // at midnight goes into the file whose date matches its stamp.
            var now = DateTime.Now;
            var sb = new StringBuilder(256);
            sb.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
              .Append(" [").Append(level).Append("] ")
              .Append(message);
            if (ex is not null)
            {
                sb.Append(Environment.NewLine).Append(ex);
            }
            sb.Append(Environment.NewLine);

            var file = Path.Combine(AppInfo.LogDirectory, $"dorretix-{now:yyyyMMdd}.log");
            lock (_gate)
            {
                File.AppendAllText(file, sb.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }
}
