/*
 * Turns shortcut text into system-wide hotkeys registered on a WPF window's handle, and turns
 * WM_HOTKEY messages for those ids into action callbacks. The push-to-talk entry is kept apart
 * and, while voice is active, is followed through a low-level keyboard hook that reports press and
 * release. SetHotkeys parses every entry, registers the others and collects errors. SetVoiceActive
 * installs or removes the hook. Both return a Status snapshot built from the same shared fields.
 * Dispose unregisters, unhooks and detaches the message hook.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace ElbeZo;

/// <summary>
/// System-wide shortcuts through RegisterHotKey on the window's handle. The push-to-talk key is
/// watched with a low-level keyboard hook instead, because RegisterHotKey reports no key release.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    /// <summary>
    /// Global is false once any non-push-to-talk shortcut failed to parse or register. PttGlobal
    /// reflects whether the keyboard hook is currently installed. Errors holds per-shortcut
    /// messages, followed by any hook error.
    /// </summary>
    public sealed class Status
    {
        public bool Global { get; init; }
        public bool PttGlobal { get; init; }
        public string[] Errors { get; init; } = [];
    }

    private const string PttAction = "ptt";
    private const int WmHotkey = 0x0312;
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8, ModNoRepeat = 0x4000;
    private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkLWin = 0x5B, VkRWin = 0x5C;

    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr message, IntPtr data);

    private readonly IntPtr _handle;
    private readonly HwndSource _source;
    private readonly Action<string> _onAction;
    private readonly Action<bool> _onPtt;
    // Kept in a field: the hook calls this delegate long after SetWindowsHookEx returns.
    private readonly LowLevelKeyboardProc _hookProc;
    /// <summary>
    /// Maps the id handed to RegisterHotKey to its action name, so OnMessage can translate the id
    /// back.
    /// </summary>
    private readonly Dictionary<int, string> _registered = new();
    private readonly List<string> _errors = new();
    private string? _hookError;
    private bool _global = true;
    private bool _voiceActive;
    /// <summary>
    /// Null when no valid push-to-talk shortcut is set; Hook then installs nothing.
    /// </summary>
    private (uint Modifiers, int Key)? _ptt;
    private IntPtr _hook;
    /// <summary>
    /// True between a reported press and its release, so each _onPtt(true) is matched by exactly
    /// one _onPtt(false).
    /// </summary>
    private bool _pttDown;

    public GlobalHotkeyService(Window window, Action<string> onAction, Action<bool> onPtt)
    {
        // The handle stays zero until the window's native source exists, so construction must wait
        // until then.
        _handle = new WindowInteropHelper(window).Handle;
        if (_handle == IntPtr.Zero) throw new InvalidOperationException("The window has no handle for Windows shortcuts.");
        _source = HwndSource.FromHwnd(_handle) ?? throw new InvalidOperationException("The window's message source is unavailable for Windows shortcuts.");
        _onAction = onAction;
        _onPtt = onPtt;
        _hookProc = OnKeyboard;
        _source.AddHook(OnMessage);
    }

    /// <summary>
    /// For example, {"mute":"Ctrl+M","ptt":"F9"} registers mute under id 1, stores F9 as
    /// push-to-talk and leaves Global true. Blank entries are skipped with no error, and a bad
    /// push-to-talk entry adds an error but leaves Global untouched.
    /// </summary>
    public Status SetHotkeys(Dictionary<string, string> hotkeys)
    {
        UnregisterAll();
        _errors.Clear();
        _global = true;
        _ptt = null;
        var nextId = 1;
        foreach (var (action, text) in hotkeys)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            var isPtt = action == PttAction;
            if (!TryParse(text, out var modifiers, out var key))
            {
                _errors.Add($"{text} for {action} is not a valid shortcut.");
                if (!isPtt) _global = false;
            }
            else if (isPtt) _ptt = (modifiers, key);
            else if (RegisterHotKey(_handle, nextId, modifiers | ModNoRepeat, (uint)key)) _registered[nextId++] = action;
            else
            {
                _errors.Add($"{text} for {action} could not be registered; another program may be using it.");
                _global = false;
            }
        }
        // The hook watches the old key until replaced; unbound ptt leaves it removed.
        if (_voiceActive) { Unhook(); Hook(); }
        return CurrentStatus();
    }

    public Status SetVoiceActive(bool active)
    {
        _voiceActive = active;
        if (active) Hook();
        else Unhook();
        return CurrentStatus();
    }

    public void Dispose()
    {
        UnregisterAll();
        Unhook();
        _source.RemoveHook(OnMessage);
    }

    /// <summary>
    /// Builds a fresh array each call, so a caller holding an earlier Status sees no later changes.
    /// </summary>
    private Status CurrentStatus() => new()
    {
        Global = _global,
        PttGlobal = _hook != IntPtr.Zero,
        Errors = _hookError is null ? _errors.ToArray() : [.. _errors, _hookError]
    };

    /// <summary>
    /// Marks only our own hotkey ids as handled; every other message is left for the window's other
    /// hooks.
    /// </summary>
    private IntPtr OnMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // For WM_HOTKEY, wParam carries the id passed to RegisterHotKey.
        if (message == WmHotkey && _registered.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            _onAction(action);
        }
        return IntPtr.Zero;
    }

    private void UnregisterAll()
    {
        // Failed unregistrations are ignored; the map is cleared regardless, so ids restart at 1.
        foreach (var id in _registered.Keys) UnregisterHotKey(_handle, id);
        _registered.Clear();
    }

    private void Hook()
    {
        // No key configured, or already hooked: a second hook would report every key twice.
        if (_ptt is null || _hook != IntPtr.Zero) return;
        // Thread id 0 with this process's module makes the hook global rather than per-thread.
        _hook = SetWindowsHookEx(WhKeyboardLl, _hookProc, GetModuleHandle(null), 0);
        // The error code can be read here because the import sets SetLastError.
        _hookError = _hook == IntPtr.Zero ? $"The push-to-talk key could not be watched (Windows error {Marshal.GetLastWin32Error()})." : null;
    }

    private void Unhook()
    {
        // Clearing the error here lets a later successful Hook report a clean status.
        _hookError = null;
        if (_hook != IntPtr.Zero) { UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
        // A key still held when watching stops would otherwise leave the page talking.
        if (_pttDown) { _pttDown = false; _onPtt(false); }
    }

    private IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
    {
        // The first field of KBDLLHOOKSTRUCT is the virtual key.
        if (code >= 0 && _ptt is { } ptt && Marshal.ReadInt32(data) == ptt.Key)
        {
            var kind = message.ToInt32();
            // Auto-repeat sends more key-downs; only the first one counts.
            if ((kind == WmKeyDown || kind == WmSysKeyDown) && !_pttDown && ModifiersHeld(ptt.Modifiers)) { _pttDown = true; _onPtt(true); }
            else if ((kind == WmKeyUp || kind == WmSysKeyUp) && _pttDown) { _pttDown = false; _onPtt(false); }
        }
        // Always passed on, so the key still reaches other programs.
        return CallNextHookEx(_hook, code, message, data);
    }

    /// <summary>
    /// Checked only on key-down; extra held modifiers are not rejected, and release ignores
    /// modifiers. For Ctrl+F9, pressing F9 with Ctrl held starts talking. Releasing F9 stops it
    /// even if Ctrl was let go first.
    /// </summary>
    private static bool ModifiersHeld(uint modifiers) =>
        ((modifiers & ModControl) == 0 || IsDown(VkControl)) &&
        ((modifiers & ModAlt) == 0 || IsDown(VkMenu)) &&
        ((modifiers & ModShift) == 0 || IsDown(VkShift)) &&
        ((modifiers & ModWin) == 0 || IsDown(VkLWin) || IsDown(VkRWin));

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is physically down.
    /// </summary>
    private static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>
    /// Reads "Ctrl+Shift+M": modifiers Ctrl, Alt, Shift, Win in any case, then one key named as in
    /// System.Windows.Input.Key.
    /// </summary>
    private static bool TryParse(string text, out uint modifiers, out int key)
    {
        // For example, "ctrl + Shift + M" splits into ["ctrl","Shift","M"], giving modifiers
        // 0x2|0x4 = 0x6 and the virtual key for M. A single part such as "F9" has no modifiers,
        // and repeated modifiers just OR in again.
        modifiers = 0;
        key = 0;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": modifiers |= ModControl; break;
                case "alt": modifiers |= ModAlt; break;
                case "shift": modifiers |= ModShift; break;
                case "win": modifiers |= ModWin; break;
                default: return false;
            }
        }
        // Enum.TryParse also takes numbers, which are no key names.
        if (int.TryParse(parts[^1], out _) || !Enum.TryParse<Key>(parts[^1], true, out var parsed)) return false;
        // Some Key values have no virtual key, such as Key.None parsed from "None"; these map to 0
        // and are rejected.
        key = KeyInterop.VirtualKeyFromKey(parsed);
        return key != 0;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
