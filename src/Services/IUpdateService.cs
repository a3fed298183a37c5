/*
 * Update contract: CheckAsync looks for an update and by default downloads it. StagedUpdate holds
 * the downloaded update, and ApplyStagedUpdate applies it, optionally relaunching. StatusChanged
 * and UpdateReady report progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorreTix.Services
{
    public interface IUpdateService
    {
        event EventHandler<UpdateInfo>?           UpdateReady;
        event EventHandler<UpdateProgress>?       StatusChanged;

        bool       IsUpdateStaged { get; }
        UpdateInfo? StagedUpdate   { get; }

        void Start();
        Task<UpdateInfo?> CheckAsync(bool autoDownload = true, CancellationToken ct = default);
        void ApplyStagedUpdate(bool relaunch);
    }
}
