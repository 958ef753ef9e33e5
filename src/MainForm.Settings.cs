// SKELETON (issue 5): to be replaced by the real Settings page.
namespace VelreVex;

/// <summary>What the built game reports of its settings: key to value and where it came from.</summary>
struct GameProfile
{
    public Dictionary<string, (string Value, string From)> map;
}

partial class MainForm
{
    Control SettingsPage() => new Panel();
    void UpdateRows() { }
    void UpdateGpuLock() { }
    void DetectGpus(string exe, string? pinned) { }
    void ApplyProbeSettings(string exe) { }
    static int FindOptionIndex((string, string)[] values, string value) => Array.FindIndex(values, v => v.Item1 == value);
    static string? CapDetailSetting(string? value, int max) => value;
    void ApplyPerformancePreset() { }
    void ApplyNvidiaPerformancePreset() { }
}
