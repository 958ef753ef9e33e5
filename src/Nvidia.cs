// SKELETON (issue 5): to be replaced by the real installer and dialog.
namespace VelreVex;

static class NvidiaRuntimeInstaller
{
    public static readonly string[] StreamlineRuntimeNames = ["sl.interposer.dll", "sl.common.dll", "sl.dlss_g.dll", "sl.reflex.dll", "sl.pcl.dll", "nvngx_dlssg.dll"];
    public static Task<string> InstallDlssAsync(string folder, Action<string> progress) => Task.FromResult("");
    public static Task<string> InstallFrameGenerationAsync(string folder, Action<string> progress) => Task.FromResult("");
}

static class NvidiaLicenseDialog
{
    public static bool ShowFor(IWin32Window owner, string title, (string, string)[] licences) => false;
}
