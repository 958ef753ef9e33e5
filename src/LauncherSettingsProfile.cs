// SKELETON (issue 3): to be replaced by the real profile.
namespace VelreVex;

class LauncherSettingsProfile
{
    public bool NeedsChoice => false;
    public string LegacyFile => "";
    public string LocalSettingsFile => "";
    public bool IsFreshSelected => true;
    public static LauncherSettingsProfile Create(string launcher, string legacyDirectory) => new();
    public string Select(bool useLegacy) => "";
    public string Resolve() => "";
}
