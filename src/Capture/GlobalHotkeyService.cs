/*
 * Registers system-wide hotkeys on a hidden message-only window and raises HotkeyPressed with the
 * hotkey's id when WM_HOTKEY arrives. The constructor creates that window and hooks WndProc.
 * Register and Unregister keep _registeredIds matched to what the OS holds, so Win32 is only asked
 * to unregister ids this instance registered. Dispose marks the service disposed, unregisters
 * every tracked id, then unhooks and destroys the window, and any Register call after that fails.
 */
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using DorreTix.Models;
using DorreTix.Services;

namespace DorreTix.Capture
{
    /// <summary>
    /// Registers Windows global hotkeys against a hidden message-only window. RegisterHotKey delivers WM_HOTKEY
    /// to the owning thread; HwndSource lets us hook that message without creating a visible window per id.
    /// </summary>
    public sealed class GlobalHotkeyService : IGlobalHotkeyService
    {
        /// <summary>
        /// Win32 error code that Register turns into a message saying another application already
        /// owns the key combination.
        /// </summary>
        private const int ERROR_HOTKEY_ALREADY_REGISTERED = 1409;

        private readonly ILogger _logger;
        private readonly HwndSource _source;
        private bool _disposed;
        /// <summary>
        /// Holds only ids that RegisterHotKey accepted, so unregistering an id that was never
        /// registered does nothing.
        /// </summary>
        private readonly HashSet<int> _registeredIds = new HashSet<int>();

        public event EventHandler<int>? HotkeyPressed;

        public GlobalHotkeyService(ILogger logger)
        {
            _logger = logger;
            // HwndMessage is a static readonly field, so it is already set when this runs even
            // though it is declared at the bottom of the class.
            HwndSourceParameters parameters = new HwndSourceParameters("DorreTix.HotkeyWindow")
            {
                ParentWindow = HwndMessage,
                Width = 0,
                Height = 0,
                WindowStyle = 0
            };
            _source = new HwndSource(parameters);
            _source.AddHook(WndProc);
        }

        /// <summary>Handle of the message-only window that owns the hotkeys.</summary>
        private IntPtr Handle => _source.Handle;

        public HotkeyRegistrationResult Register(int id, HotkeySpec spec)
        {
            if (_disposed)
            {
                return HotkeyRegistrationResult.Fail("Hotkey service has been disposed.");
            }

            // A null or empty spec clears any binding for the id and still reports success, so
            // clearing a hotkey uses the same call as setting one.
            if (spec is null || spec.IsEmpty)
            {
                Unregister(id);
                return HotkeyRegistrationResult.Ok;
            }

            // Re-register: drop any prior mapping for this id so a flipped combo replaces cleanly.
            Unregister(id);

            // MOD_NOREPEAT stops keyboard auto-repeat from raising repeated WM_HOTKEY messages
            // while the combination is held.
            uint mods = spec.Modifiers | Win32.MOD_NOREPEAT;
            bool ok = Win32.RegisterHotKey(Handle, id, mods, spec.Key);
            if (!ok)
            {
                // The error code is read straight after the failed RegisterHotKey call, before
                // logging can run. The earlier Unregister has already dropped any old binding, so
                // a failed call leaves the id unbound.
                int last = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                string reason = last == ERROR_HOTKEY_ALREADY_REGISTERED
                    ? "That hotkey is already in use by another application."
                    : $"Could not register hotkey \"{spec.Describe()}\" (Win32 error {last}).";
                _logger.Warn($"RegisterHotKey failed for id {id} ({spec.Describe()}): {reason} [code {last}]");
                return HotkeyRegistrationResult.Fail(reason);
            }

            // The id is recorded only after a successful registration.
            _registeredIds.Add(id);
            return HotkeyRegistrationResult.Ok;
        }

        public void Unregister(int id)
        {
            // Remove returns false for an unknown or already removed id, and the method then
            // returns without calling Win32.
            if (!_registeredIds.Remove(id))
            {
                return;
            }
            try
            {
                // Failures are logged rather than thrown, and the id has already left the set, so
                // it is treated as released either way.
                Win32.UnregisterHotKey(Handle, id);
            }
            catch (Exception ex)
            {
                _logger.Warn($"UnregisterHotKey threw for id {id}: {ex.Message}");
            }
        }

        public void UnregisterAll()
        {
            // The loop works over a copy because Unregister removes ids from the set, and changing
            // a HashSet while enumerating it throws.
            foreach (int id in new List<int>(_registeredIds))
            {
                Unregister(id);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Win32.WM_HOTKEY)
            {
                // wParam carries the id that was passed to RegisterHotKey. Setting handled stops
                // other hooks from processing the message.
                int id = wParam.ToInt32();
                HotkeyPressed?.Invoke(this, id);
                handled = true;
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set before cleanup, so a second Dispose returns early and Register
            // reports failure from here on.
            _disposed = true;
            UnregisterAll();
            try
            {
                _source.RemoveHook(WndProc);
                _source.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Warn("Disposing hotkey window failed: " + ex.Message);
            }
        }

        // HWND_MESSAGE is (HWND)-3; parenting to it gives us a hidden window that only receives window messages.
        private static readonly IntPtr HwndMessage = new IntPtr(-3);
    }
}
