// SKELETON (issue 7): to be replaced by the real Updater.
namespace VelreVex;

static class Updater
{
    public record Release(Version Version, string Notes, string Url);
    public static void CleanUpOld() { }
    public static Task<Release?> Latest(CancellationToken cancel) => Task.FromResult<Release?>(null);
    public static bool Newer(Release release) => release.Version > Program.Current;
    public static Task Install(Release release, CancellationToken cancel) => Task.CompletedTask;
}
