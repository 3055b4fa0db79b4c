/*
 * Wraps the Win32 hotkey API around a hidden native window created in the constructor, because
 * RegisterHotKey binds the key combination to that window's handle. WndProc turns matching hotkey
 * messages into the Triggered event. One instance holds at most one combination: Register first
 * drops the old one. Current is set only after a successful registration.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NetworkSpeedMonitor.Services;

/// <summary>Registers a process-wide hotkey via Win32 and fires Triggered when pressed.</summary>
public sealed class GlobalHotkey : NativeWindow, IDisposable
{
    private const int WmHotkey = 0x0312;
    private const int HotkeyId = 20051; // arbitrary id
    private bool _registered;
    public event Action? Triggered;
    public string? Current { get; private set; }

    public GlobalHotkey() { CreateHandle(new CreateParams()); }

    public bool Register(string combo)
    {
        // Runs first so a failed parse or registration leaves nothing registered and Current null.
        Unregister();
        if (!HotkeyParser.TryParse(combo, out var mods, out var vk)) return false;
        if (Handle == IntPtr.Zero) return false;
        // On failure, such as a combination already taken, it returns false and stays
        // unregistered.
        if (!RegisterHotKey(Handle, HotkeyId, mods | HotkeyParser.ModNoRepeat, vk)) return false; // conflict
        _registered = true;
        Current = HotkeyParser.Normalize(combo);
        return true;
    }

    public void Unregister()
    {
        if (_registered && Handle != IntPtr.Zero) UnregisterHotKey(Handle, HotkeyId);
        _registered = false; Current = null;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey && (int)m.WParam == HotkeyId)
        {
            // Handler exceptions are swallowed so they never escape the window procedure.
            try { Triggered?.Invoke(); } catch { }
            return;
        }
        base.WndProc(ref m);
    }

    public void Dispose() { Unregister(); if (Handle != IntPtr.Zero) DestroyHandle(); }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
