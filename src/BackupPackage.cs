using System.IO.Compression;
using System.Text.Json;

namespace WelbeVio;

/// <summary>
/// ZIP-пакет даних: data.json і прикріплені файли в files/&lt;id шаблона&gt;/&lt;ім'я&gt;.
/// Резервна копія містить усе разом із налаштуваннями, експорт — лише шаблони й клавіші.
/// </summary>
public static class BackupPackage
{
    const string DataName = "data.json";

    public static void CreateBackup(string path, StoreData data) =>
        Create(path, JsonSerializer.Serialize(data, SnippetStore.JsonOptions), data.Snippets.Concat(data.Trash));

    public static void CreateExport(string path, IEnumerable<Snippet> snippets, IEnumerable<SnippetHotkey> hotkeys)
    {
        var list = snippets.ToList();
        Create(path, SnippetTransfer.ExportJson(list, hotkeys), list);
    }

    static void Create(string path, string json, IEnumerable<Snippet> snippets)
    {
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry(DataName).Open())) w.Write(json);
        foreach (var s in snippets)
            foreach (var name in s.Attachments)
            {
                var file = Attachments.PathOf(s, name);
                if (File.Exists(file)) zip.CreateEntryFromFile(file, "files/" + s.Id + "/" + name);
            }
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "WelbeVio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void ExtractTo(string zip, string dir) => ZipFile.ExtractToDirectory(zip, dir);

    /// <summary>full — null, якщо в пакеті немає налаштувань (експорт).</summary>
    public static (StoreData? Full, List<Snippet> Snippets, List<SnippetHotkey> Hotkeys) ReadData(string dir)
    {
        var file = Path.Combine(dir, DataName);
        if (!File.Exists(file))
            throw new InvalidDataException(Loc.T("В архіві немає файлу data.json — це не пакет WelbeVio."));
        return SnippetTransfer.ParseJson(File.ReadAllText(file));
    }

    public static string FilesPath(string dir, Snippet snippet, string stored) =>
        Path.Combine(dir, "files", snippet.Id, stored);

    /// <summary>Папка files/ даних замінюється розпакованою.</summary>
    public static void ReplaceFiles(string dir)
    {
        var target = Path.Combine(SnippetStore.Dir, "files");
        if (Directory.Exists(target)) Directory.Delete(target, true);
        var source = Path.Combine(dir, "files");
        if (Directory.Exists(source)) CopyDir(source, target);
    }

    public static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    public static void DeleteQuietly(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception ex) { Log.Write("Не вдалося видалити " + dir + ": " + ex.Message); }
    }
}
