using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Windows;

namespace DorreTix.Capture
{
    /// <summary>
    /// Snapshot of the clipboard used by the copy capture path. Captures every format the source application placed
    /// on the clipboard (text, rich text, HTML, files) by enumerating <see cref="IDataObject.GetFormats"/> rather than
    /// limiting to plain text, so capturing a selection doesn't overwrite the user's clipboard with only Unicode text.
    /// The snapshot is restored after the copy has been read.
    /// </summary>
    public sealed class ClipboardBackup
    {
        /// <summary>
        /// Up to 10 attempts 20 ms apart, so about 200 ms of sleeping at most before giving up on a
        /// clipboard held open by another process.
        /// </summary>
        private const int MaxAttempts = 10;
        private const int RetryDelayMs = 20;

        private readonly DataObject? _data;
        private readonly string? _unicodeText; // fallback when restoring the full snapshot fails
        private readonly bool _hadContent;

        private ClipboardBackup(DataObject? data, string? unicodeText, bool hadContent)
        {
            _data = data;
            _unicodeText = unicodeText;
            _hadContent = hadContent;
        }

        /// <summary>
        /// Snapshot the current clipboard. Enumerates every format present so we can restore them all, including
        /// images, file-drop lists, and HTML; enumeration is much safer than a fixed allow-list.
        /// </summary>
        public static ClipboardBackup Snapshot()
        {
            DataObject? clone = null;
            string? unicodeFallback = null;
            bool anyContent = false;

            // Clipboard calls throw while another process holds the clipboard open; a failed
            // attempt sleeps and rereads the whole snapshot from scratch.
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                try
                {
                    IDataObject? original = Clipboard.GetDataObject();
                    if (original is null)
                    {
                        // An empty clipboard yields a backup whose Restore does nothing, so the
                        // copy's result stays on the clipboard afterwards.
                        return new ClipboardBackup(null, null, false);
                    }

                    clone = new DataObject();
                    // autoConvert false lists only the formats the source really placed, so the
                    // clone doesn't also carry converted duplicates.
                    foreach (string format in original.GetFormats(autoConvert: false))
                    {
                        try
                        {
                            object? raw = original.GetData(format, autoConvert: false);
                            object? stable = MaterializeForBackup(raw);
                            if (stable is not null)
                            {
                                clone.SetData(format, stable);
                                anyContent = true;
                            }
                        }
                        catch
                        {
                            // A single odd format failed to read (nested DataObject, locked stream); carry on with
                            // the rest.
                        }
                    }

                    // Always also keep a Unicode-text fallback in case restoring the full snapshot fails.
                    try
                    {
                        if (original.GetDataPresent(DataFormats.UnicodeText, autoConvert: true))
                        {
                            string? captured = original.GetData(DataFormats.UnicodeText, autoConvert: true) as string;
                            if (!string.IsNullOrEmpty(captured))
                            {
                                unicodeFallback = captured;
                                anyContent = true;
                            }
                        }
                    }
                    catch
                    {
                        // Ignore; the per-format clone is the primary path.
                    }

                    // The clone is kept only when some format or the text fallback was captured;
                    // otherwise Restore returns at once.
                    return new ClipboardBackup(anyContent ? clone : null, unicodeFallback, anyContent);
                }
                catch
                {
                    Thread.Sleep(RetryDelayMs);
                }
            }

            // Reached only when all attempts threw; the user's clipboard is then not restored.
            return new ClipboardBackup(null, null, false);
        }

        /// <summary>
        /// Convert a clipboard payload into a snapshot that won't get clobbered when we later overwrite the clipboard.
        /// Streams returned by <c>GetData</c> may be shared with the clipboard, so copy their contents into a private
        /// <see cref="MemoryStream"/> instead. Byte arrays are cloned; strings are immutable already.
        /// </summary>
        private static object? MaterializeForBackup(object? value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string:
                    return value;
                case byte[] bytes:
                    return bytes.Clone();
                // MemoryStream.ToArray copies the whole buffer whatever the current position, so
                // no seek is needed here.
                case MemoryStream ms:
                    return new MemoryStream(ms.ToArray());
                // Non-seekable streams fall to the default case and are kept by reference, since
                // they can't be rewound to copy.
                case Stream stream when stream.CanRead && stream.CanSeek:
                {
                    long originalPosition = stream.Position;
                    try
                    {
                        stream.Position = 0;
                        MemoryStream copy = new MemoryStream();
                        stream.CopyTo(copy);
                        copy.Position = 0;
                        return copy;
                    }
                    catch
                    {
                        return value; // fall back to the original reference
                    }
                    finally
                    {
                        // The source stream's position is put back even after a failed copy, so
                        // the clipboard's own data stays readable.
                        try { stream.Position = originalPosition; } catch { }
                    }
                }
                default:
                    return value;
            }
        }

        public void Restore()
        {
            if (!_hadContent)
            {
                return;
            }

            // The same retry budget as Snapshot; a full restore that keeps failing switches to
            // text only in the last two attempts.
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                try
                {
                    if (_data is not null)
                    {
                        // copy true keeps the data on the clipboard after this process exits.
                        Clipboard.SetDataObject(_data, copy: true);
                        return;
                    }
                    if (!string.IsNullOrEmpty(_unicodeText))
                    {
                        DataObject fallback = new DataObject();
                        fallback.SetData(DataFormats.UnicodeText, _unicodeText);
                        Clipboard.SetDataObject(fallback, copy: true);
                    }
                    return;
                }
                catch
                {
                    Thread.Sleep(RetryDelayMs);

                    // Last couple of attempts: drop into Unicode-text-only restore — better to lose some formatting
                    // than to leave the user with a half-restored clipboard.
                    if (attempt >= MaxAttempts - 2 && !string.IsNullOrEmpty(_unicodeText))
                    {
                        try
                        {
                            DataObject fallback = new DataObject();
                            fallback.SetData(DataFormats.UnicodeText, _unicodeText);
                            Clipboard.SetDataObject(fallback, copy: true);
                            return;
                        }
                        catch
                        {
                            // Drop on the floor; no further fallback.
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prefers Unicode text, then any text format; returns an empty string when there is no
        /// text or every attempt throws.
        /// </summary>
        public static string ReadUnicodeText()
        {
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                try
                {
                    if (Clipboard.ContainsText(TextDataFormat.UnicodeText))
                    {
                        return Clipboard.GetText(TextDataFormat.UnicodeText) ?? string.Empty;
                    }
                    if (Clipboard.ContainsText())
                    {
                        return Clipboard.GetText() ?? string.Empty;
                    }
                    return string.Empty;
                }
                catch
                {
                    Thread.Sleep(RetryDelayMs);
                }
            }
            return string.Empty;
        }
    }
}
