/*
 * Contract for global hotkeys keyed by integer id; HotkeyPressed reports the pressed id.
 */
using System;
using DorreTix.Models;

namespace DorreTix.Services
{
    public interface IGlobalHotkeyService : IDisposable
    {
        HotkeyRegistrationResult Register(int id, HotkeySpec spec);
        void Unregister(int id);
        void UnregisterAll();
        event EventHandler<int> HotkeyPressed;
    }
}
