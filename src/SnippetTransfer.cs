using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace WelbeVio;

/// <summary>
/// Читання шаблонів з файлів (JSON цієї програми, CSV/TSV/TXT, .plist macOS, SQLite .db, INI),
/// запис експорту (JSON або CSV) і злиття прочитаного зі сховищем.
/// </summary>
public static class SnippetTransfer
{
    /// <summary>Підсумок злиття, як його показує діалог імпорту.</summary>
    public sealed class ImportResult
    {
        public int Added, Moved, Skipped, Reordered, Hotkeys, AbbreviationsCleared;
    }

    public sealed record IniResult(int Snippets, int Hotkeys, int Skipped);

    /// <summary>Формат експорту JSON: шаблони й гарячі клавіші без налаштувань.</summary>
    sealed class ExportData
    {
        public List<Snippet> Snippets { get; set; } = new();
        public List<SnippetHotkey> Hotkeys { get; set; } = new();
    }

    public static List<Snippet> Read(string path)
    {
        var list = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".json" => ParseJson(File.ReadAllText(path)).Snippets,
            ".csv" or ".tsv" or ".txt" => ReadTable(File.ReadAllText(path)),
            ".plist" => ReadPlist(path),
            ".db" => ReadSqlite(path),
            _ => throw new InvalidDataException(Loc.T("Формат файлу не підтримується.")),
        };
        // Formats without an order keep the order of the file.
        if (list.All(s => s.Order == 0))
            for (int i = 0; i < list.Count; i++) list[i].Order = i;
        return list;
    }

    public static List<SnippetHotkey> ReadHotkeys(string path) =>
        Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)
            ? ParseJson(File.ReadAllText(path)).Hotkeys : new();

    /// <summary>Експорт цієї програми або повні дані (StoreData); full — null для експорту.</summary>
    internal static (StoreData? Full, List<Snippet> Snippets, List<SnippetHotkey> Hotkeys) ParseJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty(nameof(StoreData.Settings), out _))
        {
            var full = JsonSerializer.Deserialize<StoreData>(json, SnippetStore.JsonOptions)!;
            return (full, full.Snippets, full.Settings.SnippetHotkeys);
        }
        var export = JsonSerializer.Deserialize<ExportData>(json, SnippetStore.JsonOptions)!;
        return (null, export.Snippets, export.Hotkeys);
    }

    public static void Write(string path, IEnumerable<Snippet> snippets, bool csv, IEnumerable<SnippetHotkey> hotkeys)
    {
        if (!csv)
        {
            File.WriteAllText(path, ExportJson(snippets, hotkeys));
            return;
        }
        var sb = new StringBuilder("Name,Abbreviation,Text,Folder\r\n");
        foreach (var s in snippets)
            sb.Append(string.Join(",", new[] { s.Name, s.Abbreviation, s.PlainText, s.Group }.Select(Quote))).Append("\r\n");
        // With a BOM, Excel opens the Cyrillic text correctly.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));

        static string Quote(string v) => v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }

    /// <summary>The JSON export: the templates and their hotkeys (menu hotkeys always), no settings.</summary>
    internal static string ExportJson(IEnumerable<Snippet> snippets, IEnumerable<SnippetHotkey> hotkeys)
    {
        var list = snippets.ToList();
        var ids = list.Select(s => s.Id).ToHashSet();
        var data = new ExportData { Snippets = list, Hotkeys = hotkeys.Where(h => h.Action != "Insert" || ids.Contains(h.SnippetId)).ToList() };
        return JsonSerializer.Serialize(data, SnippetStore.JsonOptions);
    }

    // ------------------------------------------------------------------ таблиці

    static readonly string[] NameCols = { "name", "title", "label", "назва" };
    static readonly string[] AbbrCols = { "abbreviation", "abbr", "shortcut", "keyword", "trigger", "скорочення" };
    static readonly string[] TextCols = { "text", "phrase", "content", "snippet", "body", "текст" };
    static readonly string[] FolderCols = { "folder", "group", "category", "папка" };

    static int Col(List<string> header, string[] names) =>
        header.FindIndex(h => names.Any(n => h.Trim().Equals(n, StringComparison.OrdinalIgnoreCase)));

    static List<Snippet> ReadTable(string content)
    {
        string first = content.Split('\n')[0];
        // The separator is the one the header row uses most.
        char sep = new[] { '\t', ';', ',' }.OrderByDescending(c => first.Count(x => x == c)).First();
        var rows = ParseRows(content, sep);
        if (rows.Count == 0) return new();
        var header = rows[0];
        int name = Col(header, NameCols), abbr = Col(header, AbbrCols), text = Col(header, TextCols), folder = Col(header, FolderCols);
        if (text < 0) throw new InvalidDataException(Loc.T("У першому рядку таблиці немає стовпця з текстом (text)."));
        string Cell(List<string> r, int i) => i >= 0 && i < r.Count ? r[i] : "";
        return rows.Skip(1).Where(r => r.Any(c => c.Length > 0)).Select(r => New(Cell(r, name), Cell(r, abbr), Cell(r, text), Cell(r, folder))).ToList();
    }

    /// <summary>Rows of a CSV text: quoted fields may hold the separator, quotes ("") and newlines.</summary>
    static List<List<string>> ParseRows(string s, char sep)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < s.Length && s[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == sep) { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n') { row.Add(cell.ToString().TrimEnd('\r')); cell.Clear(); rows.Add(row); row = new(); }
            else if (c != '\uFEFF') cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString().TrimEnd('\r')); rows.Add(row); }
        return rows;
    }

    static Snippet New(string name, string abbr, string text, string folder)
    {
        text = text.Replace("\r\n", "\n");
        // A template without a name is named after the start of its text.
        if (name.Trim().Length == 0)
        {
            var line = text.Trim().Split('\n')[0].Trim();
            name = line.Length > 40 ? line[..40] + "…" : line;
        }
        return new Snippet { Name = name.Trim(), Abbreviation = abbr.Trim(), Text = text, Group = FolderPath.Normalize(folder) };
    }

    // ------------------------------------------------------------------ macOS .plist

    static List<Snippet> ReadPlist(string path)
    {
        var list = new List<Snippet>();
        foreach (var dict in XDocument.Load(path).Descendants("dict"))
        {
            // A dict is a sequence of <key> elements, each followed by its value.
            var items = dict.Elements().ToList();
            var map = new Dictionary<string, string>();
            for (int i = 0; i + 1 < items.Count; i += 2)
                if (items[i].Name == "key") map[items[i].Value] = items[i + 1].Value;
            if (map.TryGetValue("phrase", out var phrase))
                list.Add(New("", map.GetValueOrDefault("shortcut") ?? "", phrase, ""));
        }
        return list;
    }

    // ------------------------------------------------------------------ SQLite

    static List<Snippet> ReadSqlite(string path)
    {
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());
        db.Open();
        var tables = new List<string>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
            using var r = cmd.ExecuteReader();
            while (r.Read()) tables.Add(r.GetString(0));
        }
        // The table with a text column; among several, the one that has most of the other columns.
        (string Table, List<string> Cols, int Score)? best = null;
        foreach (var t in tables)
        {
            var cols = new List<string>();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT name FROM pragma_table_info($table)";
            cmd.Parameters.AddWithValue("$table", t);
            using (var r = cmd.ExecuteReader()) while (r.Read()) cols.Add(r.GetString(0));
            if (Col(cols, TextCols) < 0) continue;
            int score = new[] { NameCols, AbbrCols, FolderCols }.Count(n => Col(cols, n) >= 0);
            if (best is null || score > best.Value.Score) best = (t, cols, score);
        }
        if (best is not { } b) throw new InvalidDataException(Loc.T("У базі немає таблиці з текстом шаблонів."));

        string Sel(string[] names) => Col(b.Cols, names) is var i and >= 0 ? Ident(b.Cols[i]) : "''";
        using var select = db.CreateCommand();
        select.CommandText = $"SELECT {Sel(NameCols)}, {Sel(AbbrCols)}, {Sel(TextCols)}, {Sel(FolderCols)} FROM {Ident(b.Table)}";
        var list = new List<Snippet>();
        using var rows = select.ExecuteReader();
        while (rows.Read())
        {
            string V(int i) => rows.IsDBNull(i) ? "" : Convert.ToString(rows.GetValue(i)) ?? "";
            list.Add(New(V(0), V(1), V(2), V(3)));
        }
        return list;

        // Names come from the file's own schema; quoted as SQL identifiers.
        static string Ident(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    // ------------------------------------------------------------------ INI

    /// <summary>
    /// One section a template: the section name is the template's name, <c>text=</c> its text
    /// (\n is a line break), optional <c>folder=</c> and <c>hotkey=</c> (keys or mouse combos).
    /// </summary>
    public static IniResult ImportIni(SnippetStore store, string path)
    {
        var sections = new List<(string Name, Dictionary<string, string> Keys)>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            if (line.StartsWith("[") && line.EndsWith("]")) sections.Add((line[1..^1].Trim(), new(StringComparer.OrdinalIgnoreCase)));
            else if (sections.Count > 0 && line.IndexOf('=') is var eq and > 0)
                sections[^1].Keys[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        var data = store.Data;
        int added = 0, hotkeys = 0, skipped = 0;
        foreach (var (name, keys) in sections)
        {
            var text = Unescape(keys.GetValueOrDefault("text") ?? "");
            var s = New(name, "", text, keys.GetValueOrDefault("folder") ?? "");
            if (text.Trim().Length == 0 || data.Snippets.Any(x => x.Name == s.Name && x.Text == s.Text)) { skipped++; continue; }
            s.Order = data.Snippets.Count;
            data.Snippets.Add(s);
            added++;
            var combo = keys.GetValueOrDefault("hotkey") ?? "";
            if (combo.Length > 0 && ComboFree(data.Settings, combo))
            {
                data.Settings.SnippetHotkeys.Add(new SnippetHotkey { Combo = combo, Action = "Insert", Group = s.Group, SnippetId = s.Id });
                hotkeys++;
            }
        }
        if (added > 0) store.Save();
        return new IniResult(added, hotkeys, skipped);

        static string Unescape(string v) => v.Replace("\\n", "\n").Replace("\\t", "\t");
    }

    static bool ComboFree(AppSettings s, string combo) =>
        !HotkeySpec.SameCombo(combo, s.Hotkey) && !s.SnippetHotkeys.Any(h => HotkeySpec.SameCombo(h.Combo, combo));

    // ------------------------------------------------------------------ злиття

    /// <summary>
    /// Adds what is new; a known template (same Id, or same name and text) in another folder is
    /// moved there, with another order it is reordered, else skipped, like an empty one.
    /// <paramref name="onAdded"/> gets (incoming, local) for each added template.
    /// </summary>
    public static ImportResult Merge(SnippetStore store, List<Snippet> snippets, List<SnippetHotkey> hotkeys,
        Action<Snippet, Snippet>? onAdded)
    {
        var data = store.Data;
        var res = new ImportResult();
        var ids = new Dictionary<string, string>();   // incoming Id → local Id
        foreach (var inc in snippets)
        {
            if (inc.Text.Trim().Length == 0) { res.Skipped++; continue; }
            var known = data.Snippets.FirstOrDefault(x => x.Id == inc.Id)
                        ?? data.Snippets.FirstOrDefault(x => x.Name == inc.Name && x.Text == inc.Text);
            if (known != null)
            {
                ids[inc.Id] = known.Id;
                if (!FolderPath.Same(known.Group, inc.Group)) { known.Group = FolderPath.Normalize(inc.Group); known.Order = inc.Order; res.Moved++; }
                else if (known.Order != inc.Order) { known.Order = inc.Order; res.Reordered++; }
                else res.Skipped++;
                continue;
            }
            var local = new Snippet
            {
                Name = inc.Name, Abbreviation = inc.Abbreviation, Group = FolderPath.Normalize(inc.Group),
                Text = inc.Text, Format = inc.Format, Order = inc.Order,
            };
            if (local.Abbreviation.Length > 0
                && data.Snippets.Any(x => string.Equals(x.Abbreviation, local.Abbreviation, StringComparison.OrdinalIgnoreCase)))
            {
                local.Abbreviation = "";
                res.AbbreviationsCleared++;
            }
            data.Snippets.Add(local);
            ids[inc.Id] = local.Id;
            res.Added++;
            onAdded?.Invoke(inc, local);
        }
        foreach (var h in hotkeys)
        {
            string id = "";
            if (h.Action == "Insert" && !ids.TryGetValue(h.SnippetId, out id!)) continue;
            if (h.Combo.Length == 0 || !ComboFree(data.Settings, h.Combo)) continue;
            data.Settings.SnippetHotkeys.Add(new SnippetHotkey { Combo = h.Combo, Action = h.Action, Group = h.Group, SnippetId = id });
            res.Hotkeys++;
        }
        if (res.Added + res.Moved + res.Reordered + res.Hotkeys > 0) store.Save();
        return res;
    }
}
