using System.Collections.ObjectModel;
using System.Linq;
using DorreTix.Services;
using DorreTix.Speech;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreTix.ViewModels;

/// <summary>
/// Lists free voices you can install from the voice catalog, including the Kokoro neural pack,
/// with the ones already installed first.
/// </summary>
public class VoiceLibraryViewModel : ObservableObject
{
    public string Intro => "Browse free voices.  ▶ Sample plays a preview of any voice you already have installed.  "
                          + "Get downloads/enables a voice (some open the download page or Windows voice settings).  "
                          + "For the best natural sound, install the Kokoro neural pack below, then restart DorreTix.";

    public ObservableCollection<VoiceLibraryItemViewModel> Items { get; } = new ObservableCollection<VoiceLibraryItemViewModel>();

    public VoiceLibraryViewModel(IVoiceCatalogService catalog, ISpeechController controller, IVoiceAcquisitionService acquire)
    {
        // Queried once, so each item's installed state reflects the voices present when this view
        // model is built.
        var installed = controller.GetVoices();
        // Order: installed (= Source set) first, then by naturalness.
        foreach (var (e, src) in catalog.GetEntries()
                                        .Select(e => (Entry: e, Source: FindInstalled(e, installed)))
                                        .OrderByDescending(x => x.Source != null)
                                        .ThenByDescending(x => x.Entry.Naturalness)
                                        .ToList())
        {
            Items.Add(new VoiceLibraryItemViewModel(e, controller, acquire, src));
        }
    }

    private static string? FindInstalled(Models.VoiceCatalogEntry entry, System.Collections.Generic.IReadOnlyList<Models.VoiceDescriptor> installed)
    {
        // Kokoro is a special local pack (no MatchVoiceNames entry): treat it as installed only when its model is on disk.
        if (entry.Id == "kokoro-82m-onnx")
        {
            // Kokoro's source is its voice 0 id, so Sample on that row plays voice 0.
            return KokoroModel.IsInstalled() ? KokoroModel.VoiceId(0) : null;
        }
        // Without match names, the display name is the only match key.
        var names = entry.MatchVoiceNames.Count > 0 ? entry.MatchVoiceNames : new System.Collections.Generic.List<string> { entry.DisplayName };
        foreach (var v in installed)
        {
            foreach (var n in names)
            {
                // Blank names are skipped because every string contains an empty string, so one
                // blank entry would match every installed voice.
                if (string.IsNullOrWhiteSpace(n))
                {
                    continue;
                }
                // The first substring hit wins, in installed-list order, and either the display
                // name or the id may match.
                if (v.DisplayName.Contains(n, System.StringComparison.OrdinalIgnoreCase) || v.Id.Contains(n, System.StringComparison.OrdinalIgnoreCase))
                {
                    return v.Id;
                }
            }
        }
        return null;
    }
}
