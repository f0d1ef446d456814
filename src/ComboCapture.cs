using System.Runtime.InteropServices;

namespace WelbeVio;

/// <summary>
/// Records a shortcut while focused. It installs a low-level keyboard hook so that keys are
/// captured and kept from other handlers. Mouse buttons arrive through OnMouseDown.
/// </summary>
public sealed class ComboCapture : Control
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const uint LLKHF_INJECTED = 0x10;

    /// <summary>
    /// The delegate is kept in a field so the garbage collector cannot reclaim it while the native
    /// hook still holds a pointer to it.
    /// </summary>
    private readonly Native.HookProc _proc;
    private nint _hook;
    private string _error;

    public string Hotkey { get; private set; } = "";
    /// <summary>Backspace or Delete alone clears the combination; empty reads «(вимкнено)».</summary>
    public bool AllowEmpty { get; set; }
    public event Action Changed;

    private readonly HashSet<uint> _mods = new();
    private readonly HashSet<uint> _swallowed = new();

    public ComboCapture()
    {
        _proc = HookCallback;
        TabStop = true;
        Cursor = Cursors.Hand;
        Height = 46;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (Width > 4 && Height > 4)
        {
            var old = Region;
            // The region is inset by one pixel on each side, which clips painting to the area
            // inside the border. Replacing it creates a new object, so the old one is disposed
            // afterwards.
            Region = new Region(new Rectangle(1, 1, Width - 2, Height - 2));
            old?.Dispose();
        }
    }

    public void SetHotkey(string hotkey)
    {
        Hotkey = hotkey;
        _error = null;
        Invalidate();
        Changed?.Invoke();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        _error = null;
        InstallHook();
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        RemoveHook();
        _error = null;
        Invalidate();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        RemoveHook();
        base.OnHandleDestroyed(e);
    }

    protected override void Dispose(bool disposing)
    {
        RemoveHook();
        base.Dispose(disposing);
    }

    private void InstallHook()
    {
        // Installing is idempotent. A second focus event while the hook is live does nothing and
        // keeps the modifier and swallowed-key state.
        if (_hook != nint.Zero) return;
        _mods.Clear();
        _swallowed.Clear();
        using (var p = System.Diagnostics.Process.GetCurrentProcess())
            _hook = Native.SetWindowsHookEx(WH_KEYBOARD_LL, _proc, Native.GetModuleHandle(p.MainModule?.ModuleName), 0);
    }

    private void RemoveHook()
    {
        if (_hook == nint.Zero) return;
        Native.UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
        _mods.Clear();
        _swallowed.Clear();
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // The hook is global, so events are only inspected while this control has focus.
        // Everything else is passed on unchanged.
        if (nCode >= 0 && Focused)
        {
            var k = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            // Injected events, such as those produced by SendInput, are ignored. Only keys the
            // user physically presses are recorded.
            if ((k.flags & LLKHF_INJECTED) == 0)
            {
                int msg = (int)wParam;
                bool down = msg is WM_KEYDOWN or WM_SYSKEYDOWN;
                bool up = msg is WM_KEYUP or WM_SYSKEYUP;
                try
                {
                    // Returning a nonzero value swallows the event, so it reaches neither this
                    // window's normal key handling nor other programs.
                    if ((down || up) && HandleKey(k.vkCode, down))
                        return 1;
                }
                catch { }
            }
        }
        return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>Ліву й праву форму модифікатора зводить до спільного коду.</summary>
    private static uint Normalize(uint vk) => vk switch
    {
        0xA0 or 0xA1 => 0x10,
        0xA2 or 0xA3 => 0x11,
        0xA4 or 0xA5 => 0x12,
        _ => vk,
    };

    /// <summary>
    /// The Win keys (0x5B, 0x5C) are not normalized, so LWin and RWin stay distinct in the result.
    /// </summary>
    private static bool IsModifier(uint vk) => vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1
        or 0xA2 or 0xA3 or 0xA4 or 0xA5 or 0x5B or 0x5C;

    /// <summary>Поточний стан клавіші або кнопки миші, як його бачить ОС.</summary>
    private static bool Down(int vk) => (Native.GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <returns>Чи з'їсти подію: усі натискання, а відпускання — лише тих клавіш,
    /// натискання яких уже було з'їдено.</returns>
    private bool HandleKey(uint vk, bool down)
    {
        if (IsModifier(vk))
        {
            uint n = Normalize(vk);
            if (down) _mods.Add(n);
            // A modifier press is always swallowed. A release is swallowed only if its press was
            // seen while the hook was active.
            return down || _mods.Remove(n);
        }
        // A release of a non-modifier is swallowed only when its press was swallowed, which keeps
        // down/up pairs balanced for other handlers.
        if (!down) return _swallowed.Remove(vk);
        // Auto-repeat sends repeated presses for a held key. These are swallowed without being
        // recorded again.
        if (_swallowed.Contains(vk)) return true;
        _swallowed.Add(vk);
        Record(vk);
        return true;
    }

    private List<string> ModParts()
    {
        var parts = new List<string>();
        // Parts always come out in the fixed order Ctrl, Alt, Shift, LWin, RWin, whatever order
        // they were pressed in.
        if (_mods.Contains(0x11)) parts.Add("Ctrl");
        if (_mods.Contains(0x12)) parts.Add("Alt");
        if (_mods.Contains(0x10)) parts.Add("Shift");
        if (_mods.Contains(0x5B)) parts.Add("LWin");
        if (_mods.Contains(0x5C)) parts.Add("RWin");
        return parts;
    }

    private void Record(uint vk)
    {
        var parts = ModParts();
        // The hook reports only keys, so held mouse buttons are read from the OS state at the
        // moment the key is pressed.
        bool left = Down(0x01);
        bool right = Down(0x02);

        // Esc без жодного модифікатора просто виходить з поля.
        if (vk == 0x1B && parts.Count == 0 && !left && !right)
        {
            // The focus move is deferred with BeginInvoke so it runs after the hook callback has
            // returned.
            BeginInvoke(() => FindForm()?.SelectNextControl(this, true, true, true, true));
            return;
        }

        if (AllowEmpty && vk is 0x08 or 0x2E && parts.Count == 0 && !left && !right) { Set(""); return; }

        // Утримувана кнопка миші стає частиною комбінації.
        if (left) parts.Add("MouseL");
        if (right) parts.Add("MouseR");

        // For example, holding Ctrl and pressing a supported key yields "Ctrl+" followed by that
        // key's name. Keys with no name are rejected before anything else is checked.
        string key = HotkeySpec.NameFor((Keys)vk);
        if (key == null) { Fail(Loc.T("Ця клавіша не підтримується")); return; }
        if (parts.Count == 0) { Fail(Loc.T("Потрібен модифікатор: Ctrl, Alt, Win або утримувана кнопка миші")); return; }
        // Shift alone would collide with ordinary typing of capitals, so it needs at least one
        // more part.
        if (parts.Count == 1 && parts[0] == "Shift") { Fail(Loc.T("Shift окремо не підійде: додайте ще один модифікатор")); return; }
        parts.Add(key);

        Set(string.Join("+", parts));
    }

    private void Fail(string message)
    {
        _error = message;
        Invalidate();
    }

    private void Set(string hotkey)
    {
        Hotkey = hotkey;
        _error = null;
        Invalidate();
        Changed?.Invoke();
        // After a successful capture, focus moves on, which removes the hook.
        BeginInvoke(() => FindForm()?.SelectNextControl(this, true, true, true, true));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The first click only focuses the control and is not recorded.
        if (!Focused) { Focus(); return; }

        string btn = e.Button switch
        {
            MouseButtons.Middle => "MouseMiddle",
            MouseButtons.XButton1 => "MouseX1",
            MouseButtons.XButton2 => "MouseX2",
            _ => null,
        };

        var parts = ModParts();
        if (btn == null)
        {
            // Pressing left while right is held, or right while left is held, gives "MouseLR". A
            // plain left or right click alone counts only with a modifier; otherwise it is
            // ignored.
            if (e.Button == MouseButtons.Left ? Down(0x02) : e.Button == MouseButtons.Right && Down(0x01)) btn = "MouseLR";
            else if (e.Button == MouseButtons.Left && parts.Count > 0) btn = "MouseLeft";
            else if (e.Button == MouseButtons.Right && parts.Count > 0) btn = "MouseRight";
            else return;
        }
        // The two-button chord is stored on its own, and any held modifiers are dropped.
        if (btn == "MouseLR") parts.Clear();
        parts.Add(btn);
        Set(string.Join("+", parts));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var path = Theme.Rounded(new Rectangle(1, 1, Width - 3, Height - 3), 10))
        using (var fill = new SolidBrush(Theme.Card))
        {
            g.FillPath(fill, path);
            using var pen = new Pen(Focused ? Theme.Accent : Theme.Border, Focused ? 2f : 1f);
            g.DrawPath(pen, path);
        }

        using var font = new Font("Segoe UI", 10f);
        // While focused, the prompt or the last error is shown instead of the saved shortcut.
        if (Focused || Hotkey.Length == 0)
        {
            string text = _error ?? (Focused ? Loc.T("Натисніть комбінацію…") : AllowEmpty ? Loc.T("(вимкнено)") : Loc.T("Клацніть тут і натисніть комбінацію"));
            TextRenderer.DrawText(g, text, font, new Rectangle(14, 0, Width - 28, Height),
                _error != null ? Color.FromArgb(235, 120, 120) : Theme.Dim,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            return;
        }

        using var k = new Font("Segoe UI Semibold", 10.5f);
        string[] parts = HotkeySpec.ToDisplay(Hotkey).Split(" + ");
        int x = 10;
        for (int i = 0; i < parts.Length; i++)
        {
            var size = TextRenderer.MeasureText(parts[i], k);
            // Each key cap is at least 32 px wide and 30 px tall, centred vertically. With Height
            // 46 the top is at (46 - 30) / 2 = 8.
            var r = new Rectangle(x, (Height - 30) / 2, Math.Max(32, size.Width + 18), 30);
            // Частини, що не вміщуються в ширину поля, не малюємо.
            if (r.Right > Width - 8) return;
            using (var path = Theme.Rounded(r, 8))
            using (var fill = new SolidBrush(Theme.Accent))
                g.FillPath(fill, path);
            TextRenderer.DrawText(g, parts[i], k, r, Theme.OnAccent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x = r.Right + 4;
            if (i < parts.Length - 1)
            {
                TextRenderer.DrawText(g, "+", font, new Rectangle(x, 0, 14, Height),
                    Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += 18;
            }
        }
    }
}
