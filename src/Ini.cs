/*
 * Keeps an INI file as a list of raw lines that is read once on construction, edited in memory and
 * written back only by Save. Untouched lines, including comments and blanks, keep their text and
 * order. Key lookups compare the trimmed text before the first '=' without regard to case, and
 * they ignore which section a line is in.
 */
namespace VelreVex;

internal class Ini
{
    private readonly string path;
    private readonly List<string> lines;

    public Ini(string path)
    {
        this.path = path;
        lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
    }

    public string? Get(string key)
    {
        foreach (string line in lines)
        {
            int eq = line.IndexOf('=');
            if (eq > 0 && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return line[(eq + 1)..].Trim();
        }
        return null;
    }

    public void Set(string section, string key, string value)
    {
        // Keys are written in lower case, and a key already present anywhere is overwritten in
        // place, even under another section.
        key = key.ToLowerInvariant();
        for (int i = 0; i < lines.Count; i++)
        {
            int eq = lines[i].IndexOf('=');
            if (eq > 0 && lines[i][..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = key + " = " + value;
                return;
            }
        }
        int header = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (header < 0)
        {
            if (lines.Count > 0 && lines[^1].Trim() != "") lines.Add("");
            lines.Add("[" + section + "]");
            lines.Add(key + " = " + value);
            return;
        }
        // The new line goes after the section's unbroken run of lines. With [a], x = 1, a blank
        // line and [b], setting y under a inserts at index 2, before the blank.
        int at = header + 1;
        while (at < lines.Count && !lines[at].TrimStart().StartsWith('[') && lines[at].Trim() != "") at++;
        lines.Insert(at, key + " = " + value);
    }

    /// <summary>Like Set for a changed value; an unchanged one leaves no line, so the file holds
    /// only what differs from the game's defaults.</summary>
    public void SetDefault(string section, string key, string value, bool changed)
    {
        if (changed)
            Set(section, key, value);
        else
            lines.RemoveAll(l => l.IndexOf('=') is > 0 and var eq && l[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
    }
}
