using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorreTix.Services
{
    /// <summary>Windows-side glue for catalog "Get" targets (settings, URL, download).</summary>
    public interface IVoiceAcquisitionService
    {
        /// <summary>
        /// Returns false when the target couldn't be opened.
        /// </summary>
        bool OpenExternally(string target);
        /// <summary>
        /// Shows the given path in File Explorer.
        /// </summary>
        void RevealInExplorer(string path);

        /// <summary>Streams <paramref name="url"/> to a new file in <paramref name="destinationDir"/>; returns the local path.</summary>
        Task<string> DownloadAsync(string url, string destinationDir, IProgress<double>? progress, CancellationToken ct);

        /// <summary>
        /// Downloads and installs the Kokoro voice model.
        /// </summary>
        Task<bool> InstallKokoroAsync(IProgress<(double Progress, string? Message)>? progress, CancellationToken ct);
    }
}
