using System.Reflection;

namespace WelbeVio.Tests;

public class BackupTests
{
    [Fact]
    public void FullZipBackupRestoresTemplatesSettingsAndFilesButKeepsBackupPlace()
    {
        Ui.Run(() =>
        {
            var store = TestEnv.Store();
            var s = new Snippet { Name = "With file", Text = "see attached" };
            store.Data.Snippets.Add(s);
            store.Data.Folders.Add("Docs");
            store.Data.Trash.Add(new Snippet { Name = "gone", Text = "x", DeletedAt = DateTime.Now });
            var src = Path.Combine(TestEnv.NewDir(), "report.txt");
            File.WriteAllText(src, "report");
            Attachments.Add(s, src);
            store.Data.Settings.ThemeId = "dark";
            store.Data.Settings.AutoBackupFolder = "/backups/old";
            var zip = Path.Combine(TestEnv.NewDir(), "b.zip");
            BackupPackage.CreateBackup(zip, store.Data);

            // The data changes after the backup; the restore brings the copy back.
            store.Data.Snippets.Clear();
            store.Data.Folders.Clear();
            store.Data.Settings.ThemeId = "classic";
            store.Data.Settings.AutoBackupFolder = TestEnv.NewDir();
            Directory.Delete(Path.Combine(SnippetStore.Dir, "files"), true);
            var keptFolder = store.Data.Settings.AutoBackupFolder;

            object?[] args = { null, store, zip, false };
            // No safety copy can be written under a file: the data stays as it is.
            var blocker = Path.Combine(TestEnv.NewDir(), "file");
            File.WriteAllText(blocker, "");
            store.Data.Settings.AutoBackupFolder = Path.Combine(blocker, "Backups");
            Assert.Equal(2, Ui.Answering(DialogResult.Yes, () => Assert.False((bool)typeof(DataTools)
                .GetMethod("RestoreZip", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!)).Count);
            Assert.Empty(store.Data.Snippets);
            store.Data.Settings.AutoBackupFolder = keptFolder;

            bool ok = false;
            Ui.Answering(DialogResult.Yes, () => ok = (bool)typeof(DataTools)
                .GetMethod("RestoreZip", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!);

            Assert.True(ok);
            Assert.True((bool)args[3]!);
            var back = Assert.Single(store.Data.Snippets);
            Assert.Equal(("With file", "report"), (back.Name, File.ReadAllText(Attachments.PathOf(back, "report.txt"))));
            Assert.Equal(new[] { "Docs" }, store.Data.Folders);
            Assert.Single(store.Data.Trash);
            Assert.Equal(("dark", keptFolder), (store.Data.Settings.ThemeId, store.Data.Settings.AutoBackupFolder));
            // The data before the restore was kept in a "before-restore" copy.
            Assert.Single(Directory.GetFiles(keptFolder, "WelbeVio-before-restore-*.zip"));
        });
    }

    [Fact]
    public void ExportZipIsRefusedByRestoreAndImportedWithFiles()
    {
        Ui.Run(() =>
        {
            var store = TestEnv.Store();
            var s = new Snippet { Name = "F", Text = "t" };
            store.Data.Snippets.Add(s);
            var src = Path.Combine(TestEnv.NewDir(), "a.png");
            File.WriteAllText(src, "png");
            Attachments.Add(s, src);
            var zip = Path.Combine(TestEnv.NewDir(), "e.zip");
            BackupPackage.CreateExport(zip, store.Data.Snippets, store.Data.Settings.SnippetHotkeys);

            object?[] args = { null, store, zip, false };
            var shown = Ui.Answering(DialogResult.OK, () => Assert.False((bool)typeof(DataTools)
                .GetMethod("RestoreZip", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!));
            Assert.Single(shown);
            Assert.Single(store.Data.Snippets);

            var other = TestEnv.Store();
            var tmp = BackupPackage.NewTempDir();
            BackupPackage.ExtractTo(zip, tmp);
            var (full, snippets, hotkeys) = BackupPackage.ReadData(tmp);
            Assert.Null(full);
            var r = SnippetTransfer.Merge(other, snippets, hotkeys, (inc, local) => Attachments.Add(local, BackupPackage.FilesPath(tmp, inc, inc.Attachments[0])));
            Assert.Equal(1, r.Added);
            var added = other.Data.Snippets[0];
            Assert.Equal("png", File.ReadAllText(Attachments.PathOf(added, Assert.Single(added.Attachments))));

            var empty = BackupPackage.NewTempDir();
            Assert.Throws<InvalidDataException>(() => BackupPackage.ReadData(empty));
        });
    }

    [Fact]
    public void AutoBackupRunsWhenDueAndKeepsTheNewest()
    {
        var store = TestEnv.Store();
        var s = store.Data.Settings;
        s.AutoBackupFolder = TestEnv.NewDir();
        s.AutoBackupKeep = 2;
        for (int i = 0; i < 3; i++)
        {
            var old = Path.Combine(s.AutoBackupFolder, $"WelbeVio-auto-2020-01-0{i + 1}_00-00-00.zip");
            File.WriteAllText(old, "");
            File.SetLastWriteTimeUtc(old, new DateTime(2020, 1, i + 1));
        }
        s.LastAutoBackup = DateTime.Now.AddDays(-1);
        s.AutoBackupEveryDays = 3;
        AutoBackup.RunIfDue(store);
        Assert.Equal(3, Directory.GetFiles(s.AutoBackupFolder).Length);

        s.LastAutoBackup = DateTime.Now.AddDays(-3);
        AutoBackup.RunIfDue(store);
        var files = Directory.GetFiles(s.AutoBackupFolder).Select(Path.GetFileName).OrderBy(x => x).ToList();
        Assert.Equal(2, files.Count);
        Assert.Contains("WelbeVio-auto-2020-01-03_00-00-00.zip", files);
        Assert.True(s.LastAutoBackup > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public void DataLocationChangeCopiesDataAndPointsTheStoreThere()
    {
        SnippetStore.DirOverride = null;
        SnippetStore.ResetDirCache();
        if (Directory.Exists(SnippetStore.LocalDir)) Directory.Delete(SnippetStore.LocalDir, true);
        try
        {
            var store = new SnippetStore();
            store.Load();
            var s = new Snippet { Name = "Moved", Text = "m" };
            store.Data.Snippets.Add(s);
            var src = Path.Combine(TestEnv.NewDir(), "f.txt");
            File.WriteAllText(src, "file");
            Attachments.Add(s, src);
            store.Save();
            var target = Path.Combine(TestEnv.NewDir(), "Sync", "WelbeVio");

            Assert.True(DataLocation.Change(null!, store, target));
            Assert.Equal(target, SnippetStore.Dir);
            Assert.Equal("file", File.ReadAllText(Path.Combine(target, "files", s.Id, "f.txt")));
            var there = new SnippetStore();
            there.Load();
            Assert.Equal("Moved", Assert.Single(there.Data.Snippets).Name);
            Assert.Single(Directory.GetFiles(Path.Combine(SnippetStore.LocalDir, "Backups"), "WelbeVio-before-move-*.zip"));
        }
        finally { SnippetStore.SetCustomDir(null); }
    }

    [Fact]
    public void LegacyDataFolderMovesAndOldPathsFollow()
    {
        SnippetStore.DirOverride = null;
        SnippetStore.ResetDirCache();
        var oldBackups = Path.Combine(LegacyName.OldLocalDir, "Backups");
        Directory.CreateDirectory(oldBackups);
        if (Directory.Exists(SnippetStore.LocalDir)) Directory.Delete(SnippetStore.LocalDir, true);
        File.WriteAllText(Path.Combine(LegacyName.OldLocalDir, "snippets.json"),
            "{\"Snippets\":[{\"Name\":\"Old\",\"Text\":\"o\"}],\"Settings\":{\"AutoBackupFolder\":" + System.Text.Json.JsonSerializer.Serialize(oldBackups) + "}}");

        LegacyName.Migrate();

        Assert.False(Directory.Exists(LegacyName.OldLocalDir));
        var store = new SnippetStore();
        store.Load();
        Assert.Equal("Old", Assert.Single(store.Data.Snippets).Name);
        Assert.Equal(Path.Combine(SnippetStore.LocalDir, "Backups"), store.Data.Settings.AutoBackupFolder);
        Assert.Equal("/elsewhere/QuickTextSnipX", LegacyName.FixPath("/elsewhere/QuickTextSnipX"));
    }
}
