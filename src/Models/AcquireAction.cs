namespace DorreTix.Models;

/// <summary>
/// What a voice's "Install / Open" button does. Fixed actions map to compiled code in the
/// Voice Library window; arbitrary command text is never fed into a process start.
/// </summary>
public sealed class AcquireAction
{
    /// <summary>
    /// A catalog entry that leaves out the action kind defaults to opening its target.
    /// </summary>
    public AcquireKind Kind { get; set; } = AcquireKind.OpenUrl;

    /// <summary>URL or path the action opens or downloads from.</summary>
    public string Target { get; set; } = string.Empty;

    /// <summary>Optional secondary download target.</summary>
    public string? SecondaryTarget { get; set; }
}
