namespace DorreTix.Models;

/// <summary>
/// A voice offered by a speech provider. <c>Id</c> is the provider's own voice key (e.g. SAPI <c>VoiceInfo.Id</c>).
/// </summary>
/// <param name="Id">Provider voice key.</param>
/// <param name="DisplayName">User-facing display name.</param>
/// <param name="Culture">BCP-47 culture tag, e.g. en-US.</param>
/// <param name="Gender">Male / Female / Neutral / Other.</param>
/// <param name="Age">Child / Teen / Adult / Senior / Unknown.</param>
/// <param name="Engine">Provider family this descriptor belongs to.</param>
public sealed record VoiceDescriptor(string Id, string DisplayName, string Culture, string Gender, string Age, string Engine = "SAPI5")
{
    /// <summary>Label used in the Settings dropdown and the Voice Library list.</summary>
    public string Label => string.IsNullOrWhiteSpace(Culture) ? DisplayName : $"{DisplayName}  ·  {Culture}";
}
