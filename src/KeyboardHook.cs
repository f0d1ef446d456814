using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WelbeVio;

/// <summary>
/// Низькорівневий хук клавіатури: збирає речення, які користувач набирає вручну, і коли одне
/// речення (від трьох слів) повторюється SuggestNewAfter разів, пропонує зробити з нього шаблон.
/// Фрази рахуються лише в пам'яті. Він же ловить комбінації «утримувана кнопка миші + клавіша».
/// </summary>
public sealed class KeyboardHook : IDisposable
{
    const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    const uint LLKHF_INJECTED = 0x10;

    [DllImport("user32.dll")] static extern bool GetKeyboardState(byte[] state);
    [DllImport("user32.dll")] static extern nint GetKeyboardLayout(uint threadId);
    [DllImport("user32.dll")] static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, StringBuilder buf, int size, uint flags, nint layout);

    readonly SnippetStore _store;
    readonly HotkeyWindow _hotkeys;
    readonly Native.HookProc _proc;
    readonly StringBuilder _sentence = new();
    readonly Dictionary<string, int> _counts = new(StringComparer.CurrentCultureIgnoreCase);
    nint _hook;

    /// <summary>(phrase, times): a sentence typed by hand often enough to become a template.</summary>
    public event Action<string, int>? PhraseRepeated;

    public KeyboardHook(SnippetStore store, HotkeyWindow hotkeys)
    {
        _store = store;
        _hotkeys = hotkeys;
        _proc = Callback;
        using var p = System.Diagnostics.Process.GetCurrentProcess();
        _hook = Native.SetWindowsHookEx(WH_KEYBOARD_LL, _proc, Native.GetModuleHandle(p.MainModule?.ModuleName), 0);
    }

    /// <summary>Ім'я процесу, як його тримають списки: без пробілів довкола, папки й ".exe".</summary>
    public static string NormalizeApp(string raw)
    {
        var name = (raw ?? "").Trim();
        name = name[(name.LastIndexOfAny(new[] { '\\', '/' }) + 1)..].Trim();
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// <summary>
    /// Чи працює програма у вікні: зі списком дозволених — лише у вікнах з нього (правило без
    /// заголовка — всі вікна програми), інакше всюди, крім програм-винятків.
    /// </summary>
    public static bool InScope(AppSettings s, string process, string title)
    {
        process = NormalizeApp(process);
        if (s.OnlyInAllowedApps)
            return s.AllowedApps.Any(r => string.Equals(r.Process, process, StringComparison.OrdinalIgnoreCase)
                && (r.Title.Length == 0 || title.IndexOf(r.Title, StringComparison.CurrentCultureIgnoreCase) >= 0));
        return !s.ExcludedApps.Any(x => string.Equals(x, process, StringComparison.OrdinalIgnoreCase));
    }

    nint Callback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN)
        {
            var k = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            if ((k.flags & LLKHF_INJECTED) == 0)
            {
                try
                {
                    bool left = (Native.GetAsyncKeyState(0x01) & 0x8000) != 0, right = (Native.GetAsyncKeyState(0x02) & 0x8000) != 0;
                    // A key pressed while a mouse button is held: a combination such as Ctrl+MouseL+V.
                    if ((left || right) && HotkeySpec.NameFor((Keys)k.vkCode) is { } key)
                    {
                        var parts = new[] { HotkeyWindow.HeldModifiers(), left ? "MouseL" : "", right ? "MouseR" : "", key }.Where(x => x.Length > 0);
                        if (_hotkeys.MouseMatch(string.Join("+", parts)) is { } hit) { _hotkeys.Raise(hit); return 1; }
                    }
                    Typed(k.vkCode, k.scanCode);
                }
                catch (Exception ex) { Log.Write("Хук клавіатури: " + ex.Message); }
            }
        }
        return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    void Typed(uint vk, uint scan)
    {
        var keys = (Keys)vk;
        // Shortcuts are not typing.
        if ((Native.GetAsyncKeyState(0x11) & 0x8000) != 0 || (Native.GetAsyncKeyState(0x12) & 0x8000) != 0) return;
        switch (keys)
        {
            case Keys.Back: if (_sentence.Length > 0) _sentence.Length--; return;
            case Keys.Enter: Feed('\n'); return;
            // The caret moved elsewhere: what was typed is no longer one sentence.
            case Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown or Keys.Escape or Keys.Tab or Keys.Delete:
                _sentence.Clear();
                return;
        }
        var state = new byte[256];
        if (!GetKeyboardState(state)) return;
        if ((Native.GetAsyncKeyState(0x10) & 0x8000) != 0) state[0x10] = 0x80;
        var buf = new StringBuilder(8);
        uint thread = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out _);
        // Flag 4: leave the keyboard's dead-key state as it is for the program being typed in.
        int n = ToUnicodeEx(vk, scan, state, buf, buf.Capacity, 4, GetKeyboardLayout(thread));
        for (int i = 0; i < n; i++) Feed(buf[i]);
    }

    /// <summary>Один набраний символ; кінець речення (. ! ? … або Enter) рахує речення.</summary>
    internal void Feed(char c)
    {
        if (c is not ('.' or '!' or '?' or '…' or '\n'))
        {
            if (!char.IsControl(c)) _sentence.Append(c);
            return;
        }
        var phrase = Regex.Replace(_sentence.ToString(), @"\s+", " ").Trim() + (c == '\n' ? "" : c.ToString());
        _sentence.Clear();
        var s = _store.Data.Settings;
        if (!s.SuggestNewSnippets || phrase.Split(' ').Count(w => w.Any(char.IsLetter)) < 3) return;
        if (s.IgnoredPhrases.Contains(phrase, StringComparer.CurrentCultureIgnoreCase)) return;
        if (_store.Data.Snippets.Any(x => string.Equals(x.PlainText.Trim(), phrase, StringComparison.CurrentCultureIgnoreCase))) return;
        var fg = Native.GetForegroundWindow();
        if (!InScope(s, Native.ProcessName(fg), Native.WindowTitle(fg))) return;
        int times = _counts[phrase] = _counts.TryGetValue(phrase, out var n) ? n + 1 : 1;
        if (times < Math.Max(2, s.SuggestNewAfter)) return;
        _counts.Remove(phrase);
        PhraseRepeated?.Invoke(phrase, times);
    }

    public void Dispose()
    {
        if (_hook != nint.Zero) Native.UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
    }
}
