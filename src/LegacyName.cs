using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace WelbeVio;

public static class LegacyName
{
    public const string OldName = "QuickTextSnip";
    public const string OldExe = "QuickTextSnip.exe";
    public const string Exe = "WelbeVio.exe";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string OldLocalDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), OldName);

    private static string AppDir => AppContext.BaseDirectory.TrimEnd('\\', '/');

    private static bool RunningAs(string exe) =>
        string.Equals(Path.GetFileName(Environment.ProcessPath ?? ""), exe, StringComparison.OrdinalIgnoreCase);

    /// <summary>Після перейменування: якщо запущено старий QuickTextSnip.exe, а поруч є WelbeVio.exe,
    /// запускає WelbeVio.exe з тими ж аргументами.</summary>
    public static bool RedirectFromOldExe(string[] args)
    {
        try
        {
            if (!RunningAs(OldExe)) return false;
            string target = Path.Combine(AppDir, Exe);
            if (!File.Exists(target)) return false;
            var psi = new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = AppDir };
            // ArgumentList quotes each argument separately, so arguments with spaces are passed
            // through unchanged.
            foreach (string a in args) psi.ArgumentList.Add(a);
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("Не вдалося запустити WelbeVio.exe: " + ex.Message);
            return false;
        }
    }

    /// <summary>Одноразова міграція: дані/автозапуск зі старого імені + витирання залишків старої програми.</summary>
    public static void Migrate()
    {
        if (SnippetStore.DirOverride != null) return; // тест зі своєю папкою — міграцію не рухаємо
        MigrateDataDir();
        // Autostart and file cleanup run only under the new exe name, so a run under the old name
        // never deletes its own files.
        if (!RunningAs(Exe)) return; // запущено не під новим ім'ям — автозапуск і старі файли не чіпаємо
        FixAutostart();
        // Cleanup runs in the background and is not awaited, because its retries can take up to
        // about ten seconds.
        _ = Task.Run(RemoveOldFiles);
    }

    /// <summary>%AppData%\QuickTextSnip → %AppData%\WelbeVio. Переміщення, з копіюванням як запасним варіантом.</summary>
    private static void MigrateDataDir()
    {
        string oldDir = OldLocalDir, newDir = SnippetStore.LocalDir;
        try
        {
            // Nothing happens when the new folder already exists, so data there is never
            // overwritten; on later runs this becomes a no-op.
            if (!Directory.Exists(oldDir) || Directory.Exists(newDir)) return;
            try { Directory.Move(oldDir, newDir); }
            catch { BackupPackage.CopyDir(oldDir, newDir); }
            // Cached paths may still point at the old folder, so the cache is cleared after the
            // folder is moved or copied.
            SnippetStore.ResetDirCache();
            Log.Write("Дані перенесено з " + oldDir + " у " + newDir);
        }
        catch (Exception ex)
        {
            Log.Write("Не вдалося перенести дані зі старої папки: " + ex.Message);
        }
    }

    /// <summary>Переписує абсолютний шлях у стару папку даних на шлях у новій,
    /// якщо стару папку вже перенесено.</summary>
    public static string FixPath(string? path)
    {
        // Null or blank input is returned as is, so a null stays null despite the return type.
        if (string.IsNullOrWhiteSpace(path)) return path!;
        string oldDir = OldLocalDir;
        if (!path.StartsWith(oldDir, StringComparison.OrdinalIgnoreCase)) return path;
        // A prefix match is a real hit only when the next character is a separator; a sibling
        // folder whose name merely starts with the old folder name is left unchanged.
        if (path.Length > oldDir.Length && path[oldDir.Length] is not '\\' and not '/') return path;
        // The old folder still existing means the move did not happen, so the old path is still
        // the one that holds the data.
        if (Directory.Exists(oldDir)) return path; // перенесення не вдалося — шлях живий як є
        return SnippetStore.LocalDir + path.Substring(oldDir.Length);
    }

    /// <summary>Якщо в автозапуску є запис під старою назвою — видаляємо його
    /// і ставимо запис на поточний exe.</summary>
    private static void FixAutostart()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // Users who never had the old autostart entry get no new entry, so autostart is not
            // switched on for them.
            if (key?.GetValue(OldName) == null) return; // немає старого запису — не чіпаємо
            key.DeleteValue(OldName, throwOnMissingValue: false);
            // Quoting keeps a path that contains spaces together as a single command.
            key.SetValue("WelbeVio", "\"" + Environment.ProcessPath + "\"");
        }
        catch (Exception ex)
        {
            Log.Write("Не вдалося оновити автозапуск: " + ex.Message);
        }
    }

    /// <summary>Видаляє файли старої версії з папки програми. Файли можуть бути ще зайняті —
    /// повторюємо до 10 разів з паузою. Старий exe лишаємо, якщо поруч є деінсталятор.</summary>
    private static void RemoveOldFiles()
    {
        bool hasUninstaller = Directory.EnumerateFiles(AppDir, "unins*.exe").Any();
        var files = new List<string> { "QuickTextSnip.dll", "QuickTextSnip.deps.json",
            "QuickTextSnip.runtimeconfig.json", "QuickTextSnip.pdb" };
        // With an uninstaller present, the old exe stays in place, presumably for that uninstaller
        // to use.
        if (!hasUninstaller) files.Add(OldExe);
        for (int attempt = 0; attempt < 10; attempt++)
        {
            bool locked = false;
            foreach (string f in files)
            {
                string p = Path.Combine(AppDir, f);
                try { if (File.Exists(p)) File.Delete(p); }
                catch { locked = true; }
            }
            // A pass in which every delete succeeded or the file was already gone ends the loop;
            // otherwise the whole list is tried again.
            if (!locked) return;
            Thread.Sleep(1000);
        }
    }
}
