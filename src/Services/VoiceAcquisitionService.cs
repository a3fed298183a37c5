using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using DorreTix.Models;
using DorreTix.Speech;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Tar;

namespace DorreTix.Services;

/// <summary>Performs voice-acquisition actions: open URLs, reveal paths, download files, install Kokoro from its release archive.</summary>
public sealed class VoiceAcquisitionService : IVoiceAcquisitionService
{
    /// <summary>
    /// One client is shared by every download so connections are reused; the ten-minute timeout
    /// bounds a whole request, including reading the body, so a very slow large download fails with
    /// an exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly ILogger _logger;

    public VoiceAcquisitionService(ILogger logger)
    {
        _logger = logger;
    }

    public bool OpenExternally(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        try
        {
            // UseShellExecute hands the target to the shell, so a URL opens in the default browser
            // and a file opens in its associated app.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            _logger.Info($"VoiceLibrary: opened external target '{target}'.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn($"VoiceLibrary: failed to open '{target}': {ex.Message}");
            return false;
        }
    }

    public void RevealInExplorer(string path)
    {
        try
        {
            // A file opens Explorer with that item selected, a directory opens the folder itself,
            // and a path that doesn't exist does nothing.
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            else if (Directory.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { _logger.Warn($"VoiceLibrary: failed to reveal '{path}': {ex.Message}"); }
    }

    public async Task<string?> DownloadAsync(string url, string destinationDir, IProgress<double>? progress, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(destinationDir);
            // The file name comes from the URL's last path segment, so two URLs that end in the
            // same name overwrite each other in the destination folder.
            var fileName = SafeFileNameFromUrl(url);
            var destPath = Path.Combine(destinationDir, fileName);

            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // instead of being buffered in memory first.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;

            using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var dest = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            var buffer = new byte[81920];
            long readTotal = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await dest.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                readTotal += read;
                // Progress is reported only when the server sent a positive Content-Length;
                // otherwise the caller sees nothing until the final 1.
                if (total is > 0) progress?.Report(Math.Clamp((double)readTotal / total.Value, 0, 1));
            }
            progress?.Report(1);

            _logger.Info($"VoiceLibrary: downloaded '{url}' -> '{destPath}' ({readTotal} bytes).");
            return destPath;
        }
        catch (OperationCanceledException)
        {
            _logger.Info($"VoiceLibrary: download cancelled for '{url}'.");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error($"VoiceLibrary: download failed for '{url}'.", ex);
            return null;
        }
    }

    public async Task<bool> InstallKokoroAsync(IProgress<(double Progress, string? Message)>? progress, CancellationToken ct)
    {
        try
        {
            // Returns at once if the model files are already present, so no download happens.
            if (KokoroModel.IsInstalled())
            {
                progress?.Report((1, "Already installed"));
                return true;
            }

            var tmp = Path.Combine(AppInfo.DownloadsDirectory, "kokoro-en-v0_19.tar.bz2");
            progress?.Report((0, "Downloading neural voices…"));
            using (var response = await Http.GetAsync(KokoroModel.BundleUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // With no Content-Length the total falls back to a fixed byte count, so progress
                // is still shown but may not line up with the real size.
                var total = response.Content.Headers.ContentLength ?? KokoroModel.ApproxDownloadBytes;
                using var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
                var buf = new byte[1 << 20];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    read += n;
                    // Downloading fills 0 to 0.85 of the bar, and extraction starts at 0.9. For
                    // example, 160 MB read out of 320 MB reports 0.425.
                    progress?.Report((0.85 * read / total, $"Downloading neural voices… {read / (1024 * 1024)} / {total / (1024 * 1024)} MB"));
                }
            }

            progress?.Report((0.9, "Extracting…"));
            ExtractTarBz2(tmp, AppInfo.VoicesDirectory, ct);
            // Deleting the archive is best effort; a failure here doesn't fail the install.
            try { File.Delete(tmp); } catch { /* not important */ }

            // Success is judged by KokoroModel.IsInstalled after extraction, not by extraction
            // finishing, so an archive with an unexpected layout returns false.
            var ok = KokoroModel.IsInstalled();
            progress?.Report((1, ok ? "Installed" : "Extracted, but model files not found"));
            if (!ok) _logger.Warn("Kokoro extracted but the expected model files were not found.");
            return ok;
        }
        catch (OperationCanceledException)
        {
            _logger.Info("Kokoro install cancelled.");
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error("Kokoro install failed.", ex);
            progress?.Report((0, "Install failed — see logs"));
            return false;
        }
    }

    private static void ExtractTarBz2(string archivePath, string destDir, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        // The separator is part of the prefix, so a sibling folder whose name starts with the same
        // text ("voices-x") does not count as inside.
        var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destDir)) + Path.DirectorySeparatorChar;
        using var file = File.OpenRead(archivePath);
        using var bz = new BZip2InputStream(file);
        using var tar = new TarInputStream(bz, Encoding.UTF8);
        TarEntry? entry;
        while ((entry = tar.GetNextEntry()) != null)
        {
            // Cancellation is checked between entries only; a large entry that is being copied
            // runs to the end first.
            ct.ThrowIfCancellationRequested();
            var relative = entry.Name.Replace('/', Path.DirectorySeparatorChar);
            var dest = Path.GetFullPath(Path.Combine(destDir, relative));
            // Entries that resolve outside the destination folder are skipped.
            if (!dest.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) continue; // path traversal guard

            if (entry.IsDirectory)
                Directory.CreateDirectory(dest);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // File.Create overwrites any file already there, so running it again replaces
                // files from an earlier extraction.
                using var output = File.Create(dest);
                tar.CopyEntryContents(output);
            }
        }
    }

    private static string SafeFileNameFromUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            var name = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrWhiteSpace(name)) name = "download.bin";
            // Every character not allowed in a file name becomes '_'. For example, "a:b.zip" gives
            // "a_b.zip".
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
        catch
        {
            // A URL that can't be parsed, or that has no file segment, falls back to
            // "download.bin".
            return "download.bin";
        }
    }
}
