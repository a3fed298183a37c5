using System.Text;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace DorreTix.Capture
{
    /// <summary>UI Automation based capture. Never touches the system clipboard.</summary>
    public sealed class UiAutomationCapture
    {
        /// <summary>
        /// Returns false if the focused element doesn't expose <see cref="TextPattern"/> or the pattern carries no
        /// selection. Multi-line selections come back via <see cref="TextPatternRange.GetText"/> with embedded
        /// newlines intact; we don't try to reconstruct paragraph boundaries.
        /// </summary>
        public bool TryGetSelection(out string text)
        {
            // The out value is set before anything can fail, so callers always get a non-null
            // string.
            text = string.Empty;
            try
            {
                AutomationElement? focused = AutomationElement.FocusedElement;
                if (focused is null)
                {
                    return false;
                }

                if (!focused.TryGetCurrentPattern(TextPattern.Pattern, out object? pattern))
                {
                    return false;
                }

                if (pattern is not TextPattern textPattern)
                {
                    return false;
                }

                // Several ranges come back for a disjoint selection; they are joined with no
                // separator.
                TextPatternRange[] ranges = textPattern.GetSelection();
                if (ranges is null || ranges.Length == 0)
                {
                    return false;
                }

                StringBuilder builder = new StringBuilder();
                foreach (TextPatternRange range in ranges)
                {
                    if (range is null)
                    {
                        continue;
                    }
                    // -1 asks for the whole range with no length limit.
                    string rangeText = range.GetText(-1);
                    if (!string.IsNullOrEmpty(rangeText))
                    {
                        builder.Append(rangeText);
                    }
                }

                string captured = builder.ToString();
                // A selection of only whitespace counts as none, so the caller falls back to the
                // clipboard copy.
                if (string.IsNullOrWhiteSpace(captured))
                {
                    return false;
                }

                text = captured;
                return true;
            }
            catch
            {
                text = string.Empty;
                return false;
            }
        }
    }
}
