namespace VelreVex;

/// <summary>Unpacks the setup scripts and follows the full setup.</summary>
internal class Builder
{
    public Action<string>? Status;
    public Action<int>? Percent;
    public Action<string>? Log;
    /// <summary>The input a failed build names as at fault ("base", "update", "keys", "dlc",
    /// "firmware") and why, from setup_build.py's "ERROR wrong-input &lt;input&gt; &lt;reason&gt;" line.</summary>
    public string? InputName, InputProblem;

    /// <summary>A .nup alone carries its own keys; any other base, a DLC or the firmware needs prod.keys.</summary>
    public static bool KeysNeeded(string baseGame, string dlc, string firmware) =>
        !baseGame.EndsWith(".nup", StringComparison.OrdinalIgnoreCase) || dlc != "" || firmware != "";

    /// <summary>The firmware is a folder of system NCA files or an existing .zip of one.</summary>
    public static bool FirmwareFound(string path) =>
        Directory.Exists(path) || File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>Removes what only a build needs: the copied compiler and tools, the game code's
    /// sources, the generated C and the objects (with the step stamps, so a rebuild makes them
    /// again). The game, its data, settings, saves and shader caches are all elsewhere.</summary>
    public static void CleanupBuildFiles(string target)
    {
        foreach (var dir in new[] { "toolchain", "src", "gen", "obj" })
        {
            var path = Path.Combine(Root(target), "build", dir);
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
    }

    static readonly Dictionary<string, (string label, int weight)> Steps = new()
    {
        ["check"]     = ("Checking the game files", 1),
        ["toolchain"] = ("Downloading the compiler (about 160 MB)", 4),
        ["extract"]   = ("Unpacking the game code", 2),
        ["fonts"]     = ("Unpacking the system fonts", 1),
        ["romfs"]     = ("Merging the game data (5-20 minutes)", 18),
        ["dlc"]       = ("Unpacking the DLC", 1),
        ["menu"]      = ("Setting up the PC settings menu", 1),
        ["fps"]       = ("Preparing the 60 FPS patches", 1),
        ["icon"]      = ("Taking the game icon", 1),
        ["lift"]      = ("Translating the game code (10-40 minutes)", 55),
        ["build"]     = ("Building valteren.exe (about 5 minutes)", 14),
        ["selftest"]  = ("Self-test", 1),
        ["shaders"]   = ("Preparing all shaders (about 5 minutes)", 6),
        ["cleanup"]   = ("Cleaning up", 1),
    };

    const int SetupShare = 5; // percent of the bar before the build steps start

    /// <summary>True when this is the ValteRen source tree the launcher is building (tools/
    /// setup_build.py sits next to launcher/). Set up there, it builds the tree it stands in.</summary>
    public static bool IsSourceRoot(string target) =>
        !string.IsNullOrWhiteSpace(target)
        && File.Exists(Path.Combine(target, "launcher", "VelreVex.csproj"))
        && File.Exists(Path.Combine(target, "tools", "setup_build.py"));

    /// <summary>The folder a built copy lives in: <paramref name="target"/>/ValteRen away from
    /// the source tree, <paramref name="target"/> inside it.</summary>
    public static string Root(string target) => IsSourceRoot(target) ? Path.GetFullPath(target) : Path.Combine(target, "ValteRen");

    public static string Exe(string target) => Path.Combine(Root(target), "build", "game", "valteren.exe");
    public static string Ini(string target) => Path.Combine(Root(target), "build", "game", "valteren.ini");

    /// <summary>True when this copy was built with renderer-scale support.</summary>
    public static bool HasRenderScale(string target)
    {
        try { return File.ReadAllText(Path.Combine(Root(target), "build", "svhost_supported.txt")).Trim() == "1"; }
        catch { return false; }
    }

    /// <summary>True when game/dlc holds at least one unpacked download DLC title folder
    /// (numeric title id below 4096), so base/DLC dropdowns can be offered.</summary>
    public static bool HasDlc(string target)
    {
        string dir = Path.Combine(Root(target), "game", "dlc");
        try
        {
            return Directory.Exists(dir)
                && Directory.EnumerateDirectories(dir).Any(d => int.TryParse(Path.GetFileName(d), out var v) && v > 0 && v < 4096);
        }
        catch { return false; }
    }

    /// <summary>Process start info for starting the built game with its own working directory.</summary>
    public static System.Diagnostics.ProcessStartInfo GameStartInfo(string target) =>
        new(Exe(target)) { WorkingDirectory = Root(target), UseShellExecute = true };

    /// <summary>Unpacks the project files, then runs tools/setup_build.py with the
    /// selection. Returns null on success, otherwise the reason.</summary>
    public async Task<string?> Run(Inputs inp, bool repair, CancellationToken cancel)
    {
        string root = Root(inp.Target);
        Directory.CreateDirectory(root);
        using var logFile = new StreamWriter(Path.Combine(root, "launcher.log"), append: true, System.Text.Encoding.UTF8);
        void L(string s) { lock (logFile) { logFile.WriteLine(s); logFile.Flush(); } Log?.Invoke(s); }

        L($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} launcher {Program.Version}{(repair ? " (repair)" : "")}");
        Status?.Invoke(repair ? "Restoring the project files" : "Unpacking the project files");

        // Changed files are unpacked and dated now. A folder last built by another
        // launcher version gets every file re-dated.
        var updated = BuiltWith(inp.Target) != Program.Version;
        await Task.Run(() => UnpackPayload(root, stampAll: updated), cancel);
        if (updated)
            L("project files unpacked and dated now: this folder was last built by another launcher version");

        Percent?.Invoke(2);
        var python = await SetupPython(root, repair, L, cancel);
        Percent?.Invoke(SetupShare);

        // Running setup_build.py is the whole build: its status lines drive the progress
        // bar, every other line goes to the log.
        var psi = new System.Diagnostics.ProcessStartInfo(python)
        {
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        foreach (var a in new[] { Path.Combine(root, "tools", "setup_build.py"),
                                  "--base", inp.Base, "--update", inp.Update, "--keys", inp.Keys })
            psi.ArgumentList.Add(a);
        if (inp.Dlc != "") { psi.ArgumentList.Add("--dlc"); psi.ArgumentList.Add(inp.Dlc); }
        if (inp.Firmware != "") { psi.ArgumentList.Add("--firmware"); psi.ArgumentList.Add(inp.Firmware); }
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        psi.Environment["PYTHONUNBUFFERED"] = "1";

        using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("Python could not be started");
        using var reg = cancel.Register(() => { try { p.Kill(true); } catch { } });

        var errTask = p.StandardError.ReadToEndAsync();
        string? error = null, done = null;
        var plan = new List<string>();
        int pct = SetupShare;
        int share = 0;
        string? line; // a setup_build.py line: "PLAN a,b" / "STEP 3/17 key start" / "PERCENT 40"
        while ((line = await p.StandardOutput.ReadLineAsync()) != null)
        {
            var parts = line.Split(' ', 4);
            switch (parts[0])
            {
                case "PLAN" when parts.Length >= 2: // the whole setup plan is written first
                    plan = parts[1].Split(',').ToList();
                    L(line);
                    break;
                case "STEP" when parts.Length >= 4: // a setup step started
                {
                    int total = Math.Max(1, plan.Sum(s => Steps.GetValueOrDefault(s).weight));
                    int before = plan.TakeWhile(s => s != parts[3]).Sum(s => Steps.GetValueOrDefault(s).weight);
                    pct = SetupShare + before * (100 - SetupShare) / total;
                    share = Steps.GetValueOrDefault(parts[3]).weight * (100 - SetupShare) / total;
                    Status?.Invoke($"Step {parts[1]} of {parts[2]}: " +
                        (Steps.TryGetValue(parts[3], out var step) ? step.label : parts[3]));
                    Percent?.Invoke(pct);
                    L(line);
                    break;
                }
                case "PERCENT" when parts.Length >= 2 && int.TryParse(parts[^1], out var stepPercent):
                    Percent?.Invoke(pct + share * Math.Clamp(stepPercent, 0, 100) / 100);
                    break; // PERCENT is the tools' private protocol: not written to the log
                case "LOG": L(line.Length > 4 ? line[4..] : ""); break;
                case "DONE": done = line[5..]; L(line); break;
                case "ERROR" when parts is [_, "wrong-input", var name, var reason]: // names the input at fault
                    (InputName, InputProblem) = (name, reason); goto case "ERROR";
                case "ERROR": error = line[6..]; L(line); break;
                default: L(line); break;
            }
        }
        cancel.ThrowIfCancellationRequested(); // killed, its output ended early: a stop, not a failed build
        await p.WaitForExitAsync(cancel);
        var err = await errTask;
        if (err.Trim() != "") L(err);

        if (done is null || p.ExitCode != 0)
            return error ?? (err.Trim() == "" ? $"The build ended with code {p.ExitCode}" : err.Trim().Split('\n')[^1]);

        // A failing shortcut or launcher copy does not fail a finished build.
        try { Install(inp.Target, L); }
        catch (Exception e) { L($"warning: {e.Message}"); }

        Percent?.Invoke(100);
        return null;
    }


    /// <summary>Puts a copy of this launcher next to a built game, together with a shortcut
    /// that starts the game in place, so it can be found again later.</summary>
    static void Install(string target, Action<string> L)
    {
        var self = Environment.ProcessPath ?? "";
        var launcher = Path.Combine(target, "ValteRen-Launcher.exe");
        if (self != "" && !string.Equals(Path.GetFullPath(self), Path.GetFullPath(launcher), StringComparison.OrdinalIgnoreCase))
            File.Copy(self, launcher, overwrite: true);
        var exe = Exe(target);

        // One shortcut per folder, named after the game built: older ones are removed first.
        foreach (var old in Directory.GetFiles(target, "* (ValteRen).lnk"))
            File.Delete(old);
        var title = Game(target) == "scarlet" ? "Pokémon Scarlet (ValteRen)" : "Pokémon Violet (ValteRen)";
        dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("no WScript.Shell"))!;
        var lnk = sh.CreateShortcut(Path.Combine(target, title + ".lnk"));
        lnk.TargetPath = exe;
        lnk.WorkingDirectory = Root(target);
        lnk.IconLocation = exe + ",0"; // the icon is taken from the build here
        lnk.Description = "Start " + title;
        lnk.Save();
        L($"shortcut {title}.lnk and ValteRen-Launcher.exe in {target}");
    }

    /// <summary>The launcher version a built copy was last stamped with, "" when unknown.</summary>
    public static string BuiltWith(string target)
    {
        try { return File.ReadAllText(Path.Combine(Root(target), "build", "launcher_version.txt")).Trim(); }
        catch { return ""; }
    }

    public static void NoteBuilt(string target)
    {
        try { File.WriteAllText(Path.Combine(Root(target), "build", "launcher_version.txt"), Program.Version); }
        catch { }
    }

    public static string Game(string target)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(
                Path.Combine(Root(target), "build", "setup_info.json")));
            if (doc.RootElement.GetProperty("game").GetString() is ("violet" or "scarlet") and var v)
                return v;
        }
        catch { }
        // a build from before the setup_info.json: the title is in the report
        try
        {
            var report = File.ReadAllText(Path.Combine(Root(target), "game", "report", "m1-report.txt"));
            if (report.Contains("01008F6008C5E000", StringComparison.OrdinalIgnoreCase)) return "violet";
            if (report.Contains("0100A3D008C5C000", StringComparison.OrdinalIgnoreCase)) return "scarlet";
        }
        catch { }
        return "unknown";
    }

    static void UnpackPayload(string root, bool stampAll)
    {
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new InvalidOperationException("This launcher lacks its project files (payload.zip)");
        using var zip = new System.IO.Compression.ZipArchive(s);
        // GetFullPath collapses the "../" out of a hostile archive entry name too, so such an entry cannot be extracted outside the project folder
        var prefix = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        foreach (var e in zip.Entries)
        {
            if (e.FullName.EndsWith('/'))
                continue;
            var dest = Path.GetFullPath(Path.Combine(root, e.FullName));
            if (!dest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (SameContent(dest, e))
            {
                // Untouched since last unpacked: only re-dated when every file is to be.
                if (stampAll) Touch(dest);
            }
            else { System.IO.Compression.ZipFileExtensions.ExtractToFile(e, dest, overwrite: true); Touch(dest); }
        }
    }

    /// <summary>Sets the current time as the file's modification time.</summary>
    static void Touch(string path) => File.SetLastWriteTimeUtc(path, DateTime.UtcNow);

    static bool SameContent(string path, System.IO.Compression.ZipArchiveEntry e)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists || fi.Length != e.Length) return false;
        using var s = e.Open();
        using var ms = new MemoryStream((int)e.Length);
        s.CopyTo(ms);
        return ms.GetBuffer().AsSpan(0, (int)ms.Length).SequenceEqual(File.ReadAllBytes(path));
    }

    record Pin(string url, long size, string sha256);
    record WheelPin(string name, string version, string url, long size, string sha256);
    record Pins(Pin python, string python_version, List<WheelPin> wheels);

    static Pins LoadPins()
    {
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("pins.json")!;
        return System.Text.Json.JsonSerializer.Deserialize<Pins>(s)!;
    }

    /// <summary>The build's own Python: the pinned interpreter with the pinned wheels.
    /// It is reused while its stamp matches the pins; Repair sets it up again.</summary>
    async Task<string> SetupPython(string root, bool repair, Action<string> L, CancellationToken cancel)
    {
        var pins = LoadPins();
        var dir = Path.Combine(root, "python");
        var exe = Path.Combine(dir, "python.exe");
        var stamp = Path.Combine(dir, "valteren-pins.txt");
        var want = pins.python.sha256 + string.Concat(pins.wheels.Select(w => w.sha256));
        if (!repair && File.Exists(exe) && File.Exists(stamp) && File.ReadAllText(stamp) == want)
            return exe;

        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        Status?.Invoke("Downloading Python " + pins.python_version);
        System.IO.Compression.ZipFile.ExtractToDirectory(new MemoryStream(await Download(http, pins.python, L, cancel)), dir);

        var site = Path.Combine(dir, "Lib", "site-packages");
        Directory.CreateDirectory(site);
        foreach (var w in pins.wheels)
        {
            Status?.Invoke("Downloading the Python package " + w.name);
            System.IO.Compression.ZipFile.ExtractToDirectory(
                new MemoryStream(await Download(http, new Pin(w.url, w.size, w.sha256), L, cancel)), site, overwriteFiles: true);
        }

        // the project and its tools on the interpreter's path, site packages included;
        // the file name depends on the CPython version
        foreach (var pth in Directory.GetFiles(dir, "python*._pth"))
        {
            var ver = Path.GetFileNameWithoutExtension(pth);
            File.WriteAllText(pth, string.Join("\r\n", ver + ".zip", ".", @"Lib\site-packages", root,
                                               Path.Combine(root, "tools"), "import site") + "\r\n");
        }
        File.WriteAllText(stamp, want);
        return exe;
    }

    /// <summary>Downloads a pinned file and checks its size and checksum.</summary>
    static async Task<byte[]> Download(System.Net.Http.HttpClient http, Pin pin, Action<string> L,
                                       CancellationToken cancel)
    {
        L("download " + pin.url);
        var bytes = await http.GetByteArrayAsync(pin.url, cancel);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        if (bytes.Length != pin.size || hash != pin.sha256)
            throw new InvalidOperationException(Path.GetFileName(pin.url) + " does not match its expected checksum");
        return bytes;
    }
}
