namespace WelbeVio;

/// <summary>
/// Зміна папки, де зберігаються сніпети. Мета — щоб дані ділилися між кількома
/// комп'ютерами або користувачами через спільну хмару (OneDrive, Dropbox тощо).
/// </summary>
public static class DataLocation
{
    /// <returns>true, якщо програму треба перезапустити, щоб застосувати зміну</returns>
    public static bool Change(IWin32Window owner, SnippetStore store, string target)
    {
        string current = SnippetStore.Dir;
        // A blank target means a return to the default local folder.
        string chosen = string.IsNullOrWhiteSpace(target) ? SnippetStore.LocalDir : target.Trim();

        if (SamePath(current, chosen))
        {
            Info(owner, Loc.T("Ця папка вже використовується."));
            return false;
        }

        try
        {
            Directory.CreateDirectory(chosen);
            // A probe file is written and removed to confirm write access before anything is
            // backed up or copied.
            string probe = Path.Combine(chosen, ".qts-write-test");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            Error(owner, Loc.F("У цю папку не вдається записати:\n{0}", ex.Message));
            return false;
        }

        string targetFile = Path.Combine(chosen, "snippets.json");
        bool keepExisting = false;

        if (File.Exists(targetFile))
        {
            var r = MessageBox.Show(owner,
                Loc.T("У цій папці вже є дані WelbeVio.\n\n" +
                "Так — використовувати ЇХ (наприклад, дані з іншого комп'ютера); ваші поточні дані збережуться в резервну копію.\n" +
                "Ні — ЗАМІНИТИ їх вашими поточними даними (старий файл збережеться поруч).\n" +
                "Скасувати — нічого не змінювати."),
                "WelbeVio", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return false;
            // Yes switches to the data already in the target folder. No overwrites it with the
            // current data.
            keepExisting = r == DialogResult.Yes;
        }

        try
        {
            // Резервна копія поточних даних перед будь-якою зміною.
            string bkDir = Path.Combine(SnippetStore.LocalDir, "Backups");
            Directory.CreateDirectory(bkDir);
            // The backup always goes to the local folder, so it stays reachable even if the chosen
            // folder later becomes unavailable.
            BackupPackage.CreateBackup(
                Path.Combine(bkDir, $"WelbeVio-before-move-{DateTime.Now:yyyyMMdd-HHmmss}.zip"),
                store.Data);

            if (!keepExisting)
            {
                if (File.Exists(targetFile))
                    File.Copy(targetFile,
                        Path.Combine(chosen, $"snippets.before-{DateTime.Now:yyyyMMdd-HHmmss}.json"), true);
                // Saving first makes sure the file copied next holds the latest in-memory data.
                store.Save();
                File.Copy(Path.Combine(current, "snippets.json"), targetFile, true);

                string filesSrc = Path.Combine(current, "files");
                if (Directory.Exists(filesSrc))
                    BackupPackage.CopyDir(filesSrc, Path.Combine(chosen, "files"));
            }

            // Choosing the local folder stores null, so the default applies instead of a fixed
            // path.
            SnippetStore.SetCustomDir(SamePath(chosen, SnippetStore.LocalDir) ? null : chosen);
            Log.Write("Папку даних змінено: " + chosen + (keepExisting ? " (використано наявні дані)" : ""));
            // The store keeps using the old folder until the program is restarted.
            return true;
        }
        catch (Exception ex)
        {
            Error(owner, Loc.F("Не вдалося перенести дані:\n{0}", ex.Message));
            return false;
        }
    }

    /// <summary>Порівнює шляхи без урахування регістру і завершального роздільника.</summary>
    static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                         Path.GetFullPath(b).TrimEnd('\\', '/'),
                         StringComparison.OrdinalIgnoreCase);

    static void Info(IWin32Window o, string m) => MessageBox.Show(o, m, "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
    static void Error(IWin32Window o, string m) => MessageBox.Show(o, m, "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    // Підказка для діалогу вибору папки (перша наявна хмарна папка, інакше домашня).
    public static string SuggestedStart()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (string name in new[] { "OneDrive", "Dropbox", "Google Drive", "Мій диск" })
        {
            string p = Path.Combine(home, name);
            if (Directory.Exists(p)) return p;
        }
        return home;
    }
}
