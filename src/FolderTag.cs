namespace WelbeVio;

/// <summary>Payload attached to folder nodes so the panel can render a collection header.</summary>
public sealed class FolderTag
{
    public string Path { get; }
    public int Count { get; }
    /// <summary>
    /// Count is drawn as-is in the row's right-hand badge, so it should already reflect whatever
    /// the folder is meant to show.
    /// </summary>
    public FolderTag(string path, int count) { Path = path; Count = count; }
}
