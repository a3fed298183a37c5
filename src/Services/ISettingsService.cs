/*
 * Holds app settings, applies changes through Update, saves them, and raises Changed.
 */
using System;
using DorreTix.Models;

namespace DorreTix.Services
{
    public interface ISettingsService
    {
        AppSettings Settings { get; }
        void Save();
        void Update(Action<AppSettings> mutate);
        event EventHandler Changed;
    }
}
