using System.Runtime.InteropServices;

namespace WelbeVio;

/// <summary>
/// Невидиме вікно глобальних гарячих клавіш: клавіатурні комбінації — через RegisterHotKey,
/// комбінації з мишею — через низькорівневий хук миші (а «кнопка миші + клавіша» — через
/// KeyboardHook). Воно ж отримує сповіщення про зміну буфера обміну.
/// </summary>
public sealed class HotkeyWindow : NativeWindow, IDisposable
{
    const int WM_HOTKEY = 0x0312, WM_CLIPBOARDUPDATE = 0x031D, WH_MOUSE_LL = 14;
    const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207, WM_XBUTTONDOWN = 0x020B;
    const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(nint hwnd);

    [StructLayout(LayoutKind.Sequential)]
    struct MSLLHOOKSTRUCT { public Point pt; public uint mouseData, flags, time; public nint dwExtraInfo; }

    readonly Dictionary<int, string> _keys = new();
    readonly List<string> _mouse = new();
    readonly Native.HookProc _proc;
    readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    nint _hook;
    int _nextId = 1;

    /// <summary>A registered combination was pressed (on the UI thread).</summary>
    public event Action<string>? Pressed;
    public event Action? ClipboardChanged;

    public HotkeyWindow()
    {
        _proc = MouseProc;
        CreateHandle(new CreateParams { Caption = "WelbeVio" });
        try { AddClipboardFormatListener(Handle); }
        catch (Exception ex) { Log.Write("Історія буфера обміну недоступна: " + ex.Message); }
    }

    /// <summary>false — комбінацію не вдалося зайняти (або її не розпізнано).</summary>
    public bool Register(string combo)
    {
        if (HotkeySpec.Parse(combo) is not { } c) return false;
        if (!c.KeyboardOnly)
        {
            // Held-button combinations with a key come from KeyboardHook; the rest from the mouse hook.
            _mouse.Add(combo);
            if (c.Mouse != null && _hook == nint.Zero)
                using (var p = System.Diagnostics.Process.GetCurrentProcess())
                    _hook = Native.SetWindowsHookEx(WH_MOUSE_LL, _proc, Native.GetModuleHandle(p.MainModule?.ModuleName), 0);
            return true;
        }
        int id = _nextId++;
        if (!RegisterHotKey(Handle, id, c.Mods | MOD_NOREPEAT, (uint)c.Key)) return false;
        _keys[id] = combo;
        return true;
    }

    public void Clear()
    {
        foreach (var id in _keys.Keys) UnregisterHotKey(Handle, id);
        _keys.Clear();
        _mouse.Clear();
        if (_hook != nint.Zero) { Native.UnhookWindowsHookEx(_hook); _hook = nint.Zero; }
    }

    /// <summary>The registered mouse combination that the pressed parts make, if any.</summary>
    public string? MouseMatch(string pressed) => _mouse.FirstOrDefault(c => HotkeySpec.SameCombo(c, pressed));

    /// <summary>Runs the combination's action after the hook has returned.</summary>
    public void Raise(string combo) => _ui?.Post(_ => Pressed?.Invoke(combo), null);

    /// <summary>The combination a mouse button press makes with the held modifiers and buttons; null — none.</summary>
    public static string? MouseCombo(int msg, uint mouseData, string mods, bool left, bool right)
    {
        string? button = msg switch
        {
            WM_MBUTTONDOWN => "MouseMiddle",
            WM_XBUTTONDOWN => (mouseData >> 16) == 1 ? "MouseX1" : "MouseX2",
            WM_LBUTTONDOWN => right ? "MouseLR" : mods.Length > 0 ? "MouseLeft" : null,
            WM_RBUTTONDOWN => left ? "MouseLR" : mods.Length > 0 ? "MouseRight" : null,
            _ => null,
        };
        return button == null ? null : button == "MouseLR" || mods.Length == 0 ? button : mods + "+" + button;
    }

    /// <summary>"Ctrl+Alt+Shift+LWin" of the modifiers held now ("" — none).</summary>
    public static string HeldModifiers()
    {
        static bool Down(int vk) => (Native.GetAsyncKeyState(vk) & 0x8000) != 0;
        var parts = new List<string>();
        if (Down(0x11)) parts.Add("Ctrl");
        if (Down(0x12)) parts.Add("Alt");
        if (Down(0x10)) parts.Add("Shift");
        if (Down(0x5B)) parts.Add("LWin");
        if (Down(0x5C)) parts.Add("RWin");
        return string.Join("+", parts);
    }

    nint MouseProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            bool left = (Native.GetAsyncKeyState(0x01) & 0x8000) != 0, right = (Native.GetAsyncKeyState(0x02) & 0x8000) != 0;
            // A pressed combination is swallowed, so the click does not also reach the program under it.
            if (MouseCombo((int)wParam, info.mouseData, HeldModifiers(), left, right) is { } pressed && MouseMatch(pressed) is { } hit)
            {
                Raise(hit);
                return 1;
            }
        }
        return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY && _keys.TryGetValue((int)m.WParam, out var combo)) Pressed?.Invoke(combo);
        else if (m.Msg == WM_CLIPBOARDUPDATE) ClipboardChanged?.Invoke();
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        Clear();
        try { RemoveClipboardFormatListener(Handle); } catch { }
        // Mono destroys only the windows of controls this way; there this one ends with the process.
        try { DestroyHandle(); } catch (InvalidCastException) { ReleaseHandle(); }
    }
}
