using System;
using System.Collections.Generic;

namespace WelbeVio;

/// <summary>
/// Як довго чекати після Ctrl+V, перш ніж повертати попередній буфер обміну.
/// </summary>
public static class PasteTiming
{
    public const int DefaultMs = 250;

    /// Вебзастосунки й месенджери: Chromium-застосунок обробляє Ctrl+V із затримкою,
    /// тож якщо повернути попередній буфер зарано, у чат потрапить попередній вміст.
    public const int SlowAppMs = 1000;

    /// <summary>
    /// Returns the wait for a process name; null, empty or whitespace gives DefaultMs. Matching
    /// ignores case and surrounding spaces, and one trailing ".exe" is dropped, so " Slack.EXE"
    /// gives "Slack", which matches and waits 1000 ms.
    /// </summary>
    public static int WaitAfterPasteMs(string process)
    {
        if (string.IsNullOrWhiteSpace(process))
        {
            return DefaultMs;
        }
        var name = process.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }
        return SlowApps.Contains(name) ? SlowAppMs : DefaultMs;
    }

    /// <summary>
    /// Bare process names without ".exe", compared ignoring case; any name not listed gets
    /// DefaultMs.
    /// </summary>
    private static readonly HashSet<string> SlowApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "slack",
        "ms-teams",
        "teams",
        "discord",
        "telegram",
        "whatsapp",
        "signal",
        "skype",
        "chrome",
        "msedge",
        "brave",
        "opera",
        "vivaldi",
        "yandex",
        "firefox",
        "code",
        "notion",
        "obsidian",
        "figma",
        "zoom",
        "msedgewebview2",
    };
}
