/*
 * Starts the app in one of two modes. With --prepare it runs a console build: Prepare reads the
 * flag values, checks the inputs, and drives Builder through callbacks that print progress lines;
 * it returns 0 or 1 as the exit code. Otherwise Main clears old update files, reads the preview,
 * tab and screenshot flags, and runs the main form. A --shot run saves an image of the form and
 * then closes it.
 */
using System.Globalization;

namespace VelreVex;

static class Program
{
    /// <summary>An accent colour to preview, given with --colour=; never saved.</summary>
    public static string? PreviewColour;
    /// <summary>Set when the launcher runs only to take a screenshot (--shot=).</summary>
    public static bool DesignCheck;
    public static readonly Version Current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 1, 0);
    public static string Version => $"{Current.Major}.{Current.Minor}.{Current.Build}";

    /// <summary>The repository that holds this app's source, found by walking up from the given
    /// folder — null when the app runs as a copy with no source behind it.</summary>
    public static string? FindRepository(string directory)
    {
        // Checks the given folder itself first, then each parent up to the drive root.
        DirectoryInfo? scan = new(directory);
        while (scan != null)
        {
            if (Builder.IsSourceRoot(scan.FullName))
                return scan.FullName;
            scan = scan.Parent;
        }
        return null;
    }
    /// <summary>The console build: prepares a folder with no window, printing progress lines
    /// such as "progress 0.42 Status" and a failure as one line on standard error.</summary>
    static int Prepare(string[] args)
    {
        int percent = 0;
        string status = "";
        void Said() { Console.WriteLine("progress " + (percent / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " " + status); }
        void Status(string s) { status = s; Said(); }
        void Percent(int p)
        {
            // Values outside 0 to 100 are clamped, and repeats are not printed. So Percent(150)
            // prints progress 1.00 once, and a later call with 100 prints nothing.
            p = Math.Clamp(p, 0, 100);
            if (p != percent) { percent = p; Said(); }
        }
        // Carriage returns and line feeds become spaces, so a multi-line message still reaches
        // standard error as a single line.
        int Fail(string message) { Console.Error.WriteLine(message.Replace("\r", " ").Replace("\n", " ")); return 1; }
        string? Arg(string name)
        {
            int at = Array.IndexOf(args, name);
            // A flag given as the last argument has no value and counts as absent.
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        // Missing optional flags become empty strings, which the checks below treat as not given.
        // The target falls back to the running executable's folder, with any trailing separator
        // removed.
        Inputs inputs = new(
            Arg("--game") ?? "",
            Arg("--update") ?? "",
            Arg("--dlc") ?? "",
            Arg("--keys") ?? "",
            Path.TrimEndingDirectorySeparator(Arg("--target") ?? Path.GetDirectoryName(Environment.ProcessPath) ?? ""),
            Arg("--firmware") ?? "");
        if (!File.Exists(inputs.Base))
            return Fail("The base game (.xci or .nsp) given with --game was not found.");
        bool nspBase = inputs.Base.EndsWith(".nsp", StringComparison.OrdinalIgnoreCase);
        if (!nspBase && !inputs.Base.EndsWith(".xci", StringComparison.OrdinalIgnoreCase))
            return Fail("The base game must be an .xci or .nsp file.");
        if (!File.Exists(inputs.Update))
            return Fail("The update (.nsp) given with --update was not found.");
        if (!File.Exists(inputs.Keys))
            return Fail("The prod.keys given with --keys was not found.");
        if (inputs.Dlc != "" && !File.Exists(inputs.Dlc))
            return Fail("The DLC file given with --dlc was not found.");
        if (inputs.Firmware != "" && !Directory.Exists(inputs.Firmware))
            return Fail("The firmware folder given with --firmware was not found.");
        if (nspBase && inputs.Firmware == "")
            return Fail("An NSP base game needs --firmware <folder> with system .nca files.");
        if (inputs.Target == "")
            return Fail("No target folder.");

        // Set without printing, so the first progress line comes from the builder's own first
        // callback.
        status = "Starting";
        percent = 0;
        Builder builder = new()
        {
            Status = Status,
            Percent = Percent
        };
        string? failure;
        try
        {
            // Blocks on the asynchronous build; a thrown exception becomes a failure message, just
            // like a returned one.
            failure = builder.Run(inputs, false, default).GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            failure = error.Message;
        }
        if (failure != null)
            return Fail(failure);
        Builder.NoteBuilt(inputs.Target);
        // Set directly and printed with Said rather than through Percent, so the final Ready line
        // appears even when the builder already reported 100.
        percent = 100;
        status = "Ready";
        Said();
        return 0;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Checked before any Windows Forms setup, so a console build never creates a window or
        // cleans up update files.
        if (args.Contains("--prepare")) return Prepare(args);
        Updater.CleanUpOld();
        ApplicationConfiguration.Initialize();
        // The slice skips the nine characters of --colour=, leaving only the value.
        PreviewColour = args.FirstOrDefault(a => a.StartsWith("--colour="))?[9..];
        MainForm form = new(args.Contains("--updated"), args.FirstOrDefault(a => a.StartsWith("--tab="))?[6..] ?? "Setup");
        string? shot = args.FirstOrDefault(a => a.StartsWith("--shot="))?[7..];
        DesignCheck = shot != null;
        if (shot != null)
            form.Shown += async (_, _) =>
            {
                // The form is captured 1.5 seconds after it is first shown, and the app closes
                // once the image is saved.
                await Task.Delay(1500);
                using Bitmap bitmap = new(form.Width, form.Height);
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                bitmap.Save(shot);
                form.Close();
            };
        Application.Run(form);
        return 0;
    }
}
