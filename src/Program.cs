/*
 * Runs in one of three modes chosen by command-line flags. The first is a headless build that
 * checks the user's files, drives Builder and prints progress and failure lines for a parent
 * process. The second is a headless play mode that starts the built game and returns its exit
 * code. The third is the windowed launcher, with static fields for a colour preview and a
 * screenshot mode. Version strings come from the assembly's version and its metadata attributes.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;

namespace VelreVex;

static class Program
{
    // What version this build is.
    public static readonly Version Current =
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 1, 0);
    private static readonly Assembly LauncherAssembly = Assembly.GetExecutingAssembly();
    /// <summary>
    /// Both are null when no metadata attribute has that key, and the strings below then fall back
    /// to the bare version.
    /// </summary>
    private static readonly string? BuildLabel = Metadata("ValteRenBuildLabel");
    private static readonly string? SourceRevision = Metadata("ValteRenSourceRevision");

    public static string Version => Current.Revision <= 0 ? Current.ToString(3) : Current.ToString(4);

    /// <summary>
    /// Only the first attribute with the key is used, so a duplicate key is ignored.
    /// </summary>
    private static string? Metadata(string key) =>
        LauncherAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value;

    public static string BuildRevision =>
        string.IsNullOrWhiteSpace(SourceRevision) ? Version : $"{Version}+{SourceRevision}";

    public static string DisplayVersion =>
        string.IsNullOrWhiteSpace(BuildLabel) ? Version : $"{Version} ({BuildLabel})";

    // True when this launcher was started by RecompLauncher.
    public static bool FromRecompLauncher =>
        Environment.GetEnvironmentVariable("RECOMPLAUNCHER") == "1";

    /// <summary>The nearest source checkout at or above the folder, if any.</summary>
    public static string? FindRepository(string directory)
    {
        // Walks from the folder itself up through each parent to the root, whose Parent is null,
        // so the closest match wins.
        for (var folder = new DirectoryInfo(directory); folder is not null; folder = folder.Parent)
            if (Builder.IsSourceRoot(folder.FullName))
                return folder.FullName;
        return null;
    }

    // The colour scheme asked for on the command line, if any.
    public static string? PreviewColour;

    // True when the window is only being captured to an image.
    public static bool DesignCheck;

    /// <summary>An option's value from the command line, "--name value" or "--name=value".</summary>
    private static string? Option(string[] args, string name)
    {
        // The separate-word form is checked first, so "--game a --game=b" yields "a". A flag that
        // is the last word falls through to the = form.
        var at = Array.IndexOf(args, name);
        if (at >= 0 && at + 1 < args.Length) return args[at + 1];
        var joined = name + "=";
        var equal = args.FirstOrDefault(a => a.StartsWith(joined, StringComparison.Ordinal));
        // For "--keys=C:\k" this returns "C:\k"; with no match, equal is null and so is the
        // result.
        return equal?[joined.Length..];
    }

    /// <summary>A one-line failure for the console driver to read.</summary>
    private static int Fail(string message)
    {
        // Line breaks become spaces so the message stays on one line for the reader, and 1 becomes
        // the process exit code.
        Console.Error.WriteLine(message.Replace('\r', ' ').Replace('\n', ' '));
        return 1;
    }

    /// <summary>Names the exact input and reason for the controller protocol.</summary>
    private static int WrongInput(string input, string reason)
        => Fail($"wrong-input {input} {reason}");

    /// <summary>The first problem with a build's files, as Prepare and the Setup page check them: the
    /// input a wrong-input line names (null for a plain failure) and the message; null when there is none.</summary>
    public static (string? Input, string Message)? FirstProblem(Inputs inputs)
    {
        // Checks run in a fixed order and the first problem returns, so only one failure line is
        // ever printed.
        if (!File.Exists(inputs.Base))
            return (null, "The base game (.xci, .nsp, or .nup) given with --game was not found.");
        // The extension decides the kind, ignoring case. A .nup carries its own update, while .xci
        // and .nsp need one given separately.
        var package = inputs.Base.EndsWith(".nup", StringComparison.OrdinalIgnoreCase);
        var nsp = inputs.Base.EndsWith(".nsp", StringComparison.OrdinalIgnoreCase);
        var cartridge = inputs.Base.EndsWith(".xci", StringComparison.OrdinalIgnoreCase);
        if (!package && !nsp && !cartridge)
            return (null, "The base game must be an .xci, .nsp, or .nup file.");
        if (package && inputs.Update != "")
            return (
                "update",
                "The NUP package already supplies the game update; do not select a separate update.");
        if (!package && !File.Exists(inputs.Update))
            return (
                "update",
                inputs.Update == "" ? "An .xci or .nsp base game needs its 4.0.0 update (.nsp)."
                    : "The update (.nsp) given with --update was not found.");
        // A lone .nup with firmware but no keys or DLC gets a firmware-specific message before the
        // general keys check below.
        if (inputs.Keys == "" && package && inputs.Dlc == "" && inputs.Firmware != "")
            return (
                "firmware",
                "Reading the firmware needs prod.keys, which a .nup alone does not: leave the firmware out to play with the free fonts, or give your prod.keys too.");
        // Keys given are always checked for existence, even when Builder would not need them.
        if (inputs.Keys != "" || Builder.KeysNeeded(inputs.Base, inputs.Dlc, inputs.Firmware))
        {
            if (!File.Exists(inputs.Keys))
                return (null, inputs.Keys == ""
                    ? "prod.keys (--keys) are needed for an .xci or .nsp base game and for a DLC."
                    : "The prod.keys given with --keys was not found.");
        }
        if (inputs.Dlc != "" && !File.Exists(inputs.Dlc))
            return (null, "The DLC file given with --dlc was not found.");
        // The message tells an existing non-zip file apart from a path that is missing.
        if (inputs.Firmware != "" && !Builder.FirmwareFound(inputs.Firmware))
            return (
                "firmware",
                File.Exists(inputs.Firmware)
                    ? "That file is not a .zip: choose a folder of your console's system NCA files or a .zip of one."
                    : "The firmware given with --firmware was not found: choose a folder of your console's system NCA files or a .zip of one.");
        // Empty when no target was given and, for Prepare, the process path gave no folder either.
        if (inputs.Target == "")
            return (null, "No target folder.");
        return null;
    }

    /// <summary>Builds the game from the files given, printing progress for the launcher.</summary>
    private static int Prepare(string[] args)
    {
        // Auto-flushing writers push each line out at once, so a parent reading the pipe sees
        // progress as it happens.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        // By default the game goes beside the executable.
        var target = Option(args, "--target")
            ?? Path.GetDirectoryName(Environment.ProcessPath) ?? "";
        // "C:\Game\" and "C:\Game" become the same target; the build runs in the target's folder,
        // so a path given relative to this one is made whole.
        if (target != "") target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        string Input(string name) => Option(args, name) is { Length: > 0 } path ? Path.GetFullPath(path) : "";
        var inputs = new Inputs(
            Input("--game"), Input("--update"),
            Input("--dlc"), Input("--keys"), target,
            Input("--firmware"));
        if (FirstProblem(inputs) is { } problem)
            return problem.Input is { } input ? WrongInput(input, problem.Message) : Fail(problem.Message);
        var percent = 0; var status = "Starting";
        // Each line is "progress <fraction> <status>", written in invariant culture, so 42 prints
        // as "progress 0.42 ..." whatever the system locale.
        void Progress()
            => Console.WriteLine($"progress {(percent / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} {status}");
        void SetStatus(string s) { status = s; Progress(); }
        // Values are clamped to 0..100 and an unchanged value prints nothing, so 150 reported
        // twice gives one line at 1.00.
        void SetPercent(int p)
        {
            p = Math.Clamp(p, 0, 100);
            if (p != percent) { percent = p; Progress(); }
        }
        // Every status change prints a line; a percent change prints only when the value moves.
        var builder = new Builder { Status = SetStatus, Percent = SetPercent };
        string? failure;
        // The async run is waited on synchronously. A thrown exception becomes failure text, just
        // like a returned message.
        try { failure = builder.Run(inputs, false, CancellationToken.None).GetAwaiter().GetResult(); }
        catch (Exception e) { failure = e.Message; }
        if (failure is not null)
        {
            // When Builder names both the input and its problem, the parent gets a wrong-input
            // line instead of a plain failure.
            if (builder.InputName is not null && builder.InputProblem is not null)
                return WrongInput(builder.InputName, builder.InputProblem);
            return Fail(failure);
        }
        Builder.NoteBuilt(inputs.Target);
        // Ready is printed directly, since SetPercent would skip a percent already at 100.
        percent = 100; status = "Ready";
        Progress();
        return 0;
    }

    // Starts the built game and waits for it, passing on its exit code.
    private static int Play(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        var target = Option(args, "--target");
        if (string.IsNullOrWhiteSpace(target))
            return Fail("The --target installation folder is required.");
        // The game starts in its own folder, so a relative target is made whole first.
        target = Path.GetFullPath(target);
        if (!File.Exists(Builder.Exe(target)))
            return Fail("The PokiNative game executable was not found. Run setup first.");
        try
        {
            // A null from Process.Start becomes an exception, so both cases share the failure path
            // below.
            using var process = Process.Start(Builder.GameStartInfo(target))
                ?? throw new InvalidOperationException(
                    "Windows could not start the PokiNative game executable.");
            // This process stays alive for the game's whole run, so its exit code is the game's
            // own.
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            return Fail("Could not start PokiNative: " + ex.Message);
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // The console modes are checked before any window setup, and --prepare wins if both flags
        // are present.
        if (args.Contains("--prepare")) return Prepare(args);
        if (args.Contains("--play")) return Play(args);
        Updater.CleanUpOld();
        ApplicationConfiguration.Initialize();
        // The slices drop the prefix lengths, 9 for "--colour=", 6 for "--tab=" and 7 for
        // "--shot=", so "--tab=Play" gives "Play"; with no --tab the form gets "Setup".
        PreviewColour = args.FirstOrDefault(a => a.StartsWith("--colour="))?[9..];
        var form = new MainForm(args.Contains("--updated"),
            args.FirstOrDefault(a => a.StartsWith("--tab="))?[6..] ?? "Setup");
        var shot = args.FirstOrDefault(a => a.StartsWith("--shot="))?[7..];
        // Set before Application.Run, so the flag is in place before the form is first shown.
        DesignCheck = shot is not null;
        if (shot is not null)
            form.Shown += async (_, _) =>
            {
                // After a delay following first display, the form is drawn to a bitmap of its own
                // size and saved to the given path. Closing it then ends Application.Run.
                await Task.Delay(1500);
                using var bitmap = new Bitmap(form.Width, form.Height);
                // Mono's DrawToBitmap leaves out the child controls, so there the screen is copied.
                if (!Compat.Mono)
                    form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                else
                    using (var screen = Graphics.FromImage(bitmap)) screen.CopyFromScreen(form.Location, Point.Empty, form.Size);
                bitmap.Save(shot);
                form.Close();
            };
        // The windowed mode always exits with 0.
        Application.Run(form);
        return 0;
    }
}
