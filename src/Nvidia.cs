/*
 * Puts NVIDIA's runtime files beside the built game: nvngx_dlss.dll for DLAA and DLSS, and the
 * Streamline files for frame generation. Each file comes from the address, size and SHA-256 pinned
 * in the embedded pins.json and only replaces the file in place once it matches both. Nothing is
 * fetched before NvidiaLicenseDialog has shown the licences and the user accepted them.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelreVex;

static class NvidiaRuntimeInstaller
{
    public static readonly string[] StreamlineRuntimeNames = ["sl.interposer.dll", "sl.common.dll", "sl.dlss_g.dll", "sl.reflex.dll", "sl.pcl.dll", "nvngx_dlssg.dll"];

    record Pin(string name, string url, long size, string sha256, string? version);
    record Pins(List<Pin> nvidia);

    static List<Pin> LoadPins()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("pins.json")!;
        return JsonSerializer.Deserialize<Pins>(s)!.nvidia;
    }

    /// <summary>Fetches nvngx_dlss.dll into <paramref name="folder"/>; a newer one already there is kept.</summary>
    public static async Task<string> InstallDlssAsync(string folder, Action<string> progress)
    {
        var pin = LoadPins().Single(p => p.name == "nvngx_dlss.dll");
        var path = Path.Combine(folder, pin.name);
        // A DLL the user updated by hand is newer than the pin: downgrading it would lose that.
        if (File.Exists(path)
            && Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion?.Replace(',', '.'), out var have)
            && Version.TryParse(pin.version, out var pinned) && have > pinned)
            return $"nvngx_dlss.dll {have} is newer than {pinned}, so it was kept.";
        await DownloadAsync([pin], folder, $"NVIDIA DLSS {pin.version}", progress);
        return $"NVIDIA DLSS {pin.version} is ready.";
    }

    /// <summary>Fetches the Streamline files frame generation needs into <paramref name="folder"/>.</summary>
    public static async Task<string> InstallFrameGenerationAsync(string folder, Action<string> progress)
    {
        var pins = LoadPins().Where(p => StreamlineRuntimeNames.Contains(p.name)).ToList();
        await DownloadAsync(pins, folder, "the NVIDIA frame-generation files", progress);
        return "The NVIDIA frame-generation files are ready.";
    }

    /// <summary>Downloads each pin that is not already in place, reporting the share done in one
    /// percentage over all of them.</summary>
    static async Task DownloadAsync(List<Pin> pins, string folder, string what, Action<string> progress)
    {
        // Files that already match their pin are not fetched again (only the first time is big).
        var wanted = new List<Pin>();
        foreach (var pin in pins)
            if (!await Task.Run(() => Matches(Path.Combine(folder, pin.name), pin)))
                wanted.Add(pin);
        long total = Math.Max(1, wanted.Sum(p => p.size)), done = 0;
        var shown = -1;
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        var buffer = new byte[1 << 20];
        foreach (var pin in wanted)
        {
            var path = Path.Combine(folder, pin.name);
            var part = path + ".download";
            try
            {
                using (var response = await http.GetAsync(pin.url, HttpCompletionOption.ResponseHeadersRead))
                using (var source = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                using (var output = File.Create(part))
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        received += read;
                        if (received > pin.size)
                            throw new InvalidDataException(pin.name + " is larger than expected.");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer, 0, read);
                        var percent = (int)((done + received) * 100 / total);
                        if (percent != shown)
                            progress($"Downloading {what}: {percent}%");
                        shown = percent;
                    }
                    if (received != pin.size || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != pin.sha256)
                        throw new InvalidDataException(pin.name + " does not match its pinned size and SHA-256; the file in place was kept.");
                }
                File.Move(part, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(part)) File.Delete(part);
            }
            done += pin.size;
        }
    }

    static bool Matches(string path, Pin pin)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != pin.size) return false;
        using var file = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(file)).ToLowerInvariant() == pin.sha256;
    }
}

/// <summary>The licence gate before an NVIDIA download: the licences as links, Accept or Cancel.</summary>
static class NvidiaLicenseDialog
{
    /// <summary>True only when the user pressed Accept; closing the dialog counts as Cancel.</summary>
    public static bool ShowFor(IWin32Window owner, string title, (string, string)[] licences)
    {
        using var dialog = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Theme.Back,
            ForeColor = Theme.Text,
        };
        var body = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, BackColor = Theme.Back, Location = new Point(20, 20) };
        var text = Theme.Label($"{title} is downloaded directly from NVIDIA and may only be used under NVIDIA's licences. "
            + "Read them before you accept:", 10f);
        text.MaximumSize = new Size(480, 0);
        body.Controls.Add(text);
        foreach (var (name, url) in licences)
        {
            var link = new LinkLabel { Text = name, AutoSize = true, LinkColor = Theme.Accent2, BackColor = Color.Transparent, Margin = new Padding(0, 8, 0, 0) };
            link.Click += (_, _) => Shell.Open(url);
            body.Controls.Add(link);
        }
        var accept = Theme.Button("Accept and download", true, "\uE896");
        var cancel = Theme.Button("Cancel", false, "");
        accept.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Back, Margin = new Padding(0, 16, 0, 0) };
        buttons.Controls.Add(accept);
        buttons.Controls.Add(cancel);
        body.Controls.Add(buttons);
        dialog.Controls.Add(body);
        // Sized from its laid-out content by hand: Mono's auto-sized forms cut the last row off.
        dialog.Load += (_, _) => dialog.ClientSize = body.PreferredSize + new Size(40, 40);
        // Esc cancels; Enter does not accept, so consent is always a click on Accept.
        dialog.CancelButton = cancel;
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }
}
