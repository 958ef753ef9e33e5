/*
 * The launcher's own updates. The release feed, whose address the build writes into the embedded
 * pins, answers as GitHub's releases API does for the latest release (tag_name, body,
 * assets[].browser_download_url), and 404 while nothing is published. An install puts the
 * release's launcher where the running one is and starts it; the running file cannot be
 * overwritten, only renamed, so it is moved aside as .old and removed at the next start.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace VelreVex;

static class Updater
{
    public record Release(Version Version, string Notes, string Url);

    /// <summary>Removes the copy the last install moved aside, which was still running then.</summary>
    public static void CleanUpOld()
    {
        if (Environment.ProcessPath is not { } exe)
            return;
        try { File.Delete(exe + ".old"); }
        catch { }
    }

    /// <summary>The newest published release, or null when none is published yet.</summary>
    public static async Task<Release?> Latest(CancellationToken cancel)
    {
        using var http = Client();
        using var response = await http.GetAsync(Feed(), cancel);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        using var feed = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var latest = feed.RootElement;
        // The launcher is the release's .exe; any other assets ride along for other uses.
        var asset = latest.GetProperty("assets").EnumerateArray()
            .First(a => a.GetProperty("name").GetString()!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        return new(Version.Parse(latest.GetProperty("tag_name").GetString()!.TrimStart('v', 'V')),
            latest.TryGetProperty("body", out var body) ? body.GetString() ?? "" : "",
            asset.GetProperty("browser_download_url").GetString()!);
    }

    public static bool Newer(Release release) => release.Version > Program.Current;

    /// <summary>Puts the release's launcher in place of the running one and starts it with --updated; the caller then closes.</summary>
    public static async Task Install(Release release, CancellationToken cancel)
    {
        var exe = Environment.ProcessPath!;
        var fresh = exe + ".new";
        using (var http = Client())
            File.WriteAllBytes(fresh, await http.GetByteArrayAsync(release.Url, cancel));
        // A launcher that was still closing when the last update started kept its .old alive.
        File.Delete(exe + ".old");
        File.Move(exe, exe + ".old");
        File.Move(fresh, exe);
        Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = false });
    }

    /// <summary>GitHub's API turns away requests that do not name their program.</summary>
    static HttpClient Client()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("VelreVex/" + Program.Version);
        return http;
    }

    /// <summary>The feed's address, from the pins the build embedded.</summary>
    static string Feed()
    {
        using var pins = Assembly.GetExecutingAssembly().GetManifestResourceStream("pins.json")!;
        using var json = JsonDocument.Parse(pins);
        return json.RootElement.GetProperty("releases").GetString()!;
    }
}
