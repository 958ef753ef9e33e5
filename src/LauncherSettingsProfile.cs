namespace VelreVex;

/// <summary>
/// Where one launcher copy keeps its settings: its own file beside its exe, named after it, so that
/// two copies keep two targets. Older launchers shared one file in the user's local application
/// data; when only that one exists the user is asked once which to use, and the answer is kept beside
/// the exe too.
/// </summary>
class LauncherSettingsProfile
{
    /// <summary>The answer kept beside the exe: "shared" or "fresh".</summary>
    private readonly string choiceFile;
    private string? choice;

    public string LegacyFile { get; }
    public string LocalSettingsFile { get; }

    private LauncherSettingsProfile(string launcher, string legacyDirectory)
    {
        LegacyFile = Path.Combine(legacyDirectory, "settings.json");
        LocalSettingsFile = Path.ChangeExtension(launcher, ".settings.json");
        choiceFile = Path.ChangeExtension(launcher, ".settings-choice");
        try { choice = File.ReadAllText(choiceFile).Trim(); }
        catch { /* not asked yet */ }
    }

    public static LauncherSettingsProfile Create(string launcher, string legacyDirectory) => new(launcher, legacyDirectory);

    /// <summary>Only the shared file exists and nobody has answered yet.</summary>
    public bool NeedsChoice => choice == null && !File.Exists(LocalSettingsFile) && File.Exists(LegacyFile);

    /// <summary>The user chose to start fresh rather than take the shared settings.</summary>
    public bool IsFreshSelected => choice == "fresh";

    /// <summary>Keeps the answer and gives the file it leads to.</summary>
    public string Select(bool useLegacy)
    {
        choice = useLegacy ? "shared" : "fresh";
        try { File.WriteAllText(choiceFile, choice); }
        catch { /* a read-only folder: asked again next time */ }
        return Resolve();
    }

    /// <summary>The file in use without asking: the shared one when it was chosen, or while it is the
    /// only one and nobody has answered (a design check asks nothing); else this copy's own.</summary>
    public string Resolve() => choice == "shared" || NeedsChoice ? LegacyFile : LocalSettingsFile;
}
