using System.Text;

namespace WelbeVio;

/// <summary>
/// Журнал непередбачених помилок: замість того щоб програма непомітно
/// закривалась, кожна така помилка записується у файл звіту.
/// </summary>
internal static class CrashReporter
{
    public static string Dir => Path.Combine(SnippetStore.LocalDir, "Crashes");

    /// <summary>Підключається на початку запуску: після цього незнайдені
    /// помилки програма сама записує і озвучує, а не зникає мовчки.</summary>
    public static void Install()
    {
        // CatchException routes UI-thread exceptions to ThreadException instead of terminating the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Report(e.Exception, "UI-потік", false, true);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is not guaranteed to be an Exception, so other objects are wrapped
            // in one using their text.
            var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "unknown");
            Report(ex, "Фоновий потік", e.IsTerminating, true);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report(e.Exception, "Асинхронна задача", false, false);
            // SetObserved marks the task exception as handled. No dialog is shown for it because
            // it surfaces at an unpredictable time on the finalizer thread.
            e.SetObserved();
        };
    }

    static readonly object Gate = new();
    static DateTime _lastDialog = DateTime.MinValue;

    /// <returns>Шлях звіту або null, якщо записати не вдалося.</returns>
    public static string Report(Exception ex, string source, bool fatal, bool showDialog)
    {
        string path = null;
        try
        {
            // The lock serializes reports coming from several threads. Millisecond timestamps keep
            // file names apart.
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                path = Path.Combine(Dir, $"crash-{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.txt");
                // UTF-8 is written with a byte-order mark, so Ukrainian text opens correctly in
                // editors that guess the encoding.
                File.WriteAllText(path, Build(ex, source, fatal), new System.Text.UTF8Encoding(true));
                Prune();
            }
            // If writing the report fails, the catch sets path back to null, and the dialog falls
            // back to showing the exception message.
            Log.Write($"ПОМИЛКА ({source}): {ex.GetType().Name}: {ex.Message}. Звіт: {path}");
        }
        catch { path = null; }

        if (showDialog)
            try
            {
                // Non-fatal dialogs are limited to one per 10 seconds, so a repeating error cannot
                // flood the screen. A fatal one is always shown.
                if ((DateTime.Now - _lastDialog).TotalSeconds < 10 && !fatal) return path;
                _lastDialog = DateTime.Now;
                var r = MessageBox.Show(
                    (fatal ? Loc.T("Сталася критична помилка, програма закриється.\n") : Loc.T("Сталася неочікувана помилка. Програма продовжує працювати.\n"))
                    + (path != null ? Loc.T("Звіт збережено:\n") + path + "\n\n" + Loc.T("Відкрити папку зі звітами? Надішліть цей файл розробнику.") : ex.Message),
                    "WelbeVio", path != null ? MessageBoxButtons.YesNo : MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (r == DialogResult.Yes && path != null)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        "explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch { }
        return path;
    }

    /// <summary>Звіт із тим, що система знає про себе: винятки часто відтворюються
    /// лише на конкретній Windows або версії .NET, і без цього їх не вгадати.</summary>
    static string Build(Exception ex, string source, bool fatal)
    {
        var sb = new StringBuilder();
        sb.AppendLine("WelbeVio — звіт про помилку");
        sb.AppendLine($"Час:       {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Версія:    {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
        sb.AppendLine($"Система:   {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
        sb.AppendLine($".NET:      {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"Мова:      {Loc.Lang}");
        sb.AppendLine($"Джерело:   {source}{(fatal ? " (критична)" : "")}");
        sb.AppendLine();
        sb.AppendLine(ex.ToString());

        sb.AppendLine();
        sb.AppendLine("--- Кінець журналу ---");
        try
        {
            if (File.Exists(Log.FilePath))
            {
                // Останні події, що передували помилці: там видно, що програма
                // встигла зробити перед падінням.
                var lines = File.ReadAllLines(Log.FilePath);
                // Only the last 40 lines of the log are copied. A shorter log is copied whole.
                foreach (var l in lines.Skip(Math.Max(0, lines.Length - 40)))
                    sb.AppendLine(l);
            }
        }
        catch { }
        return sb.ToString();
    }

    /// <summary>Залишаються 30 останніх звітів, інакше папка зростатиме нескінченно.</summary>
    static void Prune()
    {
        try
        {
            foreach (var f in new DirectoryInfo(Dir).GetFiles("crash-*.txt")
                .OrderByDescending(f => f.Name).Skip(30))
                try { f.Delete(); } catch { }
        }
        catch { }
    }
}
