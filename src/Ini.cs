namespace ValteRenLauncher;

/// <summary>
/// Reads and edits "key = value" lines under [section] headers. Every other line, such as a
/// comment or a key this launcher does not know, is written back unchanged.
/// </summary>
internal sealed class Ini(string path)
{
    private readonly List<string> lines = File.Exists(path) ? [.. File.ReadAllLines(path)] : [];

    private static string? Key(string line)
    {
        var text = line.Trim();
        int equals = text.IndexOf('=');
        return equals <= 0 || text[0] is '#' or ';' or '[' ? null : text[..equals].Trim();
    }

    /// <summary>
    /// The first line with this key wins, whatever its section. A missing key gives null.
    /// </summary>
    public string? Get(string key)
    {
        var line = lines.FirstOrDefault(line => Key(line) == key);
        return line?[(line.IndexOf('=') + 1)..].Trim();
    }

    /// <summary>
    /// The key is changed where it stands, whatever its section, and a null value removes it. A
    /// missing key is added to the section, and a missing section is added at the end.
    /// </summary>
    public void Set(string section, string key, string? value)
    {
        if (value == null)
        {
            lines.RemoveAll(line => Key(line) == key);
            return;
        }
        int index = lines.FindIndex(line => Key(line) == key);
        if (index >= 0)
        {
            lines[index] = key + " = " + value;
            return;
        }
        int start = lines.FindIndex(line => line.Trim() == "[" + section + "]");
        if (start < 0)
        {
            lines.Add("[" + section + "]");
            start = lines.Count - 1;
        }
        int end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith('['));
        lines.Insert(end < 0 ? lines.Count : end, key + " = " + value);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, lines);
    }
}
