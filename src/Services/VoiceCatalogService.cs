using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorreTix.Models;

namespace DorreTix.Services;

/// <summary>Loads the embedded <c>Resources/voices.json</c> voice catalog.</summary>
public sealed class VoiceCatalogService : IVoiceCatalogService
{
    private const string ResourceName = "DorreTix.Resources.voices.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly ILogger _logger;
    private readonly Lazy<IReadOnlyList<VoiceCatalogEntry>> _entries;

    public VoiceCatalogService(ILogger logger)
    {
        _logger = logger;
        // The catalog is parsed once, on the first GetEntries call, and the result is cached for
        // the life of this instance, including an empty result after a failure.
        _entries = new Lazy<IReadOnlyList<VoiceCatalogEntry>>(Load);
    }

    public IReadOnlyList<VoiceCatalogEntry> GetEntries() => _entries.Value;

    private IReadOnlyList<VoiceCatalogEntry> Load()
    {
        try
        {
            // The name must match the assembly's default namespace plus the resource path; if it
            // doesn't, the stream is null and the library shows no entries.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (stream == null)
            {
                _logger.Warn($"Voice catalog resource '{ResourceName}' not found; Voice Library will be empty.");
                return Array.Empty<VoiceCatalogEntry>();
            }
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            // Enum values are matched by name, property names ignore case, and comments and
            // trailing commas are allowed in the embedded JSON.
            var entries = JsonSerializer.Deserialize<List<VoiceCatalogEntry>>(json, JsonOptions);
            if (entries == null)
            {
                _logger.Warn("Voice catalog deserialised to null; Voice Library will be empty.");
                return Array.Empty<VoiceCatalogEntry>();
            }
            _logger.Info($"Voice catalog loaded: {entries.Count} entries.");
            return entries;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to load voice catalog ({ex.GetType().Name}: {ex.Message}); Voice Library will be empty.");
            return Array.Empty<VoiceCatalogEntry>();
        }
    }
}
