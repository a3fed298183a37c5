/*
 * Supplies the list of voice catalog entries.
 */
using System.Collections.Generic;
using DorreTix.Models;

namespace DorreTix.Services
{
    public interface IVoiceCatalogService
    {
        IReadOnlyList<VoiceCatalogEntry> GetEntries();
    }
}
