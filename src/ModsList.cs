namespace VelreVex;

/// <summary>One installed mod as the mods list shows it; <c>Path</c> names its folder.</summary>
internal class ModEntry
{
    public string Path { get; set; } = "";
    public bool Enabled { get; set; }
    public int Replaces { get; set; }
    public int Adds { get; set; }
    public int Unpacked { get; set; }
    public bool Code { get; set; }
    public bool Analysed { get; set; }
}

/// <summary>How the mods list narrows a big collection down.</summary>
internal class ModFilterSettings
{
    public int MaxSizeMiB { get; set; }
    public bool BntxOnly { get; set; }
}
