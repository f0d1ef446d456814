namespace WelbeVio;

/// <summary>Налаштування програми; зберігаються разом із шаблонами в snippets.json.</summary>
public sealed class AppSettings
{
    public string Language { get; set; } = "uk";
    public string ThemeId { get; set; } = "classic";
    /// <summary>Швидка вставка (меню всіх шаблонів); ніколи не порожня.</summary>
    public string Hotkey { get; set; } = "Ctrl+Alt+V";
    public string LastInsertionHotkey { get; set; } = "";
    public string GrammarHotkey { get; set; } = "";
    public List<SnippetHotkey> SnippetHotkeys { get; set; } = new();

    public bool ShowFullText { get; set; }
    public bool RememberLastSnippet { get; set; } = true;
    public bool AutoHidePicker { get; set; } = true;
    public string PickerPlacement { get; set; } = "Center";
    public string MenuPlacement { get; set; } = "Cursor";
    public double MenuScale { get; set; } = 1.0;
    public bool SortByUsage { get; set; }
    public bool ShowUseCount { get; set; }
    public string AttachFilesMode { get; set; } = "Drag";
    public bool ClipboardHistory { get; set; }
    public string LastSnippetId { get; set; } = "";

    public bool ExpansionEnabled { get; set; } = true;
    public bool MatchPhysicalKeys { get; set; } = true;
    public bool SuggestWhileTyping { get; set; }
    public int SuggestMinChars { get; set; } = 3;
    public bool SuggestNewSnippets { get; set; } = true;
    public int SuggestNewAfter { get; set; } = 3;
    public List<string> IgnoredPhrases { get; set; } = new();
    public bool OnlyInAllowedApps { get; set; }
    public bool ScopeAppliesToHotkeys { get; set; }
    public List<AppRule> AllowedApps { get; set; } = new();
    public List<string> ExcludedApps { get; set; } = new();

    public bool GrammarConsent { get; set; }
    public string GrammarEngine { get; set; } = "LanguageTool";
    public string GrammarLanguage { get; set; } = "auto";
    public string GrammarAiProvider { get; set; } = "";
    public string GrammarAiModel { get; set; } = "";
    /// <summary>Ключі API сервісів ШІ, зашифровані для користувача (ProtectedData), за Id сервісу.</summary>
    public Dictionary<string, string> GrammarAiKeys { get; set; } = new();

    public bool AutoBackupEnabled { get; set; } = true;
    public int AutoBackupEveryDays { get; set; } = 7;
    public int AutoBackupKeep { get; set; } = 10;
    public string AutoBackupFolder { get; set; } = "";
    public DateTime? LastAutoBackup { get; set; }
    public int TrashKeepDays { get; set; } = 30;

    public bool CheckUpdates { get; set; } = true;
    public string SkippedVersion { get; set; } = "";
    public DateTime? TrialStart { get; set; }
    public string? LicenseKey { get; set; }
}

/// <summary>Правило списку дозволених програм: процес і, за потреби, частина заголовка вікна.</summary>
public sealed class AppRule
{
    public string Process { get; set; } = "";
    public string Title { get; set; } = "";

    public override string ToString() =>
        Title.Length == 0 ? Process : Process + " — " + Loc.T("заголовок містить") + " «" + Title + "»";
}

/// <summary>Гаряча клавіша шаблонів: меню всіх груп, меню групи або вставка одного шаблона.</summary>
public sealed class SnippetHotkey
{
    public string Combo { get; set; } = "";
    /// <summary>"MenuAll", "MenuGroup" або "Insert".</summary>
    public string Action { get; set; } = "MenuAll";
    public string Group { get; set; } = "";
    public string SnippetId { get; set; } = "";
}
