using System;
using System.Collections.Generic;
using System.Linq;

namespace WelbeVio;

/// <summary>
/// Folder (group) paths. A folder is a string path like "Work/Invoices/2026" built from
/// Snippet.Group, whose parent chain is parsed with '/' or '\'. Sidebar folders and snippet
/// groups are both paths.
/// </summary>
public static class FolderPath
{
    /// <summary>Path separator used in display and persistence. One separator everywhere, so the
    /// sidebar, breadcrumb and stored groups never mix "/" with Windows "\".</summary>
    public const string Sep = "/";

    /// <summary>
    /// Splits on both separators, trims each part and drops empty ones, so " a\ b//c/ " becomes
    /// "a/b/c". Null or blank input gives "", which is the root.
    /// </summary>
    public static string Normalize(string path) =>
        string.Join(Sep, (path ?? "").Split('/', '\\').Select(x => x.Trim()).Where(x => x.Length > 0));

    public static string Combine(string parent, string name) => Normalize(parent.Length == 0 ? name : parent + "/" + name);

    public static string Parent(string path)
    {
        // Expects a normalized path because only '/' is searched and "\" is not taken as a
        // separator here. A path with no '/' is a top-level folder whose parent is the root "".
        int cut = path.LastIndexOf('/');
        return cut < 0 ? "" : path[..cut];
    }

    public static string LeafName(string path)
    {
        int cut = path.LastIndexOf('/');
        return cut < 0 ? path : path[(cut + 1)..];
    }

    public static bool Same(string a, string b) => string.Equals(Normalize(a), Normalize(b), Cmp);

    /// <summary>A snippet with this group is shown while browsing folder (root-inclusive).</summary>
    public static bool IsInside(string group, string folder)
    {
        group = Normalize(group); folder = Normalize(folder);
        // An empty folder is the root and holds everything. The trailing "/" keeps "ab" out of
        // folder "a" while still letting "a/b" in.
        return folder.Length == 0 || group.Equals(folder, Cmp) || group.StartsWith(folder + "/", Cmp);
    }

    /// <summary>Every ancestor path of path, root first ("a/b/c" -> "a", "a/b", "a/b/c").</summary>
    public static IEnumerable<string> WithAncestors(string path)
    {
        path = Normalize(path);
        if (path.Length == 0) yield break;
        var parts = path.Split('/');
        for (int i = 1; i <= parts.Length; i++) yield return string.Join("/", parts.Take(i));
    }

    /// <summary>All folder paths: the declared sidebar folders plus the folders implied by snippet
    /// groups (a group "a/b/c" also puts "a" and "a/b" on the list), de-duplicated, any case.</summary>
    public static List<string> AllFolders(StoreData data)
    {
        // TryAdd keeps the first spelling it sees, so a declared folder's casing wins over a
        // snippet group's. Sorting the groups makes the pick among them stable.
        var set = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var f in data.Folders)
            foreach (var a in WithAncestors(f)) set.TryAdd(a, a);
        foreach (var g in data.Snippets.Select(s => s.Group).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            foreach (var a in WithAncestors(g)) set.TryAdd(a, a);
        return set.Values.ToList();
    }

    /// <summary>Folders (paths) that hold at least one snippet in their subtree or directly.
    /// Empty declared folders are skipped: a folder without snippets is of no interest.</summary>
    public static List<string> FoldersWithSnippets(StoreData data)
    {
        // The root never enters this set, since an empty group has no ancestors.
        var groups = data.Snippets.SelectMany(s => WithAncestors(s.Group)).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        return AllFolders(data).Where(groups.Contains).ToList();
    }

    /// <summary>
    /// Same comparer as the dictionaries above, so de-duplication and IsInside agree on case.
    /// </summary>
    static readonly StringComparison Cmp = StringComparison.CurrentCultureIgnoreCase;
}
