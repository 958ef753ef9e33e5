/*
 * The newer .NET members that the launcher calls and that neither net48 nor Polyfill supplies,
 * as C# 14 extension members that behave as they do on .NET.
 */
using System.IO.Compression;
using System.Reflection;

namespace VelreVex;

static class ApplicationConfiguration
{
    /// <summary>What the .NET template generates: visual styles and the default text rendering.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>Opens a web address or a folder with the desktop's handler.</summary>
static class Shell
{
    /// <summary>Shell execute; Debian's Mono finds xdg-open for it but never runs it, so there xdg-open is
    /// started itself, with the address as one argument (Mono splits arguments as a shell does).</summary>
    public static void Open(string target)
    {
        if (!Compat.Mono)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        else
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "'" + target.Replace("'", "'\\''") + "'") { UseShellExecute = false })?.Dispose();
    }
}

static class Compat
{
    /// <summary>Running under Mono, where a few Windows paths (shell execute, device contexts, the
    /// front window) need another way.</summary>
    public static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

    extension(Environment)
    {
        /// <summary>The launcher's own file: the entry assembly, which under Mono is not the runtime's binary,
        /// or the launcher's assembly where a host (a test runner) loaded it.</summary>
        public static string? ProcessPath => (Assembly.GetEntryAssembly() ?? typeof(Compat).Assembly).Location;

        public static long TickCount64 => (long)(System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency * 1000);
    }

    // Mono draws no cue banner: the text is kept, but an empty box shows nothing.
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => box.Tag as string ?? "";
            set => box.Tag = value;
        }
    }

    // net48's dialog always shows its description inside the dialog.
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            var at = 0;
            for (var i = text.IndexOf(oldValue, comparison); oldValue != "" && i >= 0; i = text.IndexOf(oldValue, at, comparison))
            {
                result.Append(text, at, i - at).Append(newValue);
                at = i + oldValue.Length;
            }
            return result.Append(text, at, text.Length - at).ToString();
        }
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(Stream source, string destination)
        {
            using var zip = new ZipArchive(source);
            zip.ExtractToDirectory(destination);
        }

        public static void ExtractToDirectory(Stream source, string destination, bool overwriteFiles)
        {
            using var zip = new ZipArchive(source);
            ExtractAll(zip, destination, overwriteFiles);
        }

        public static void ExtractToDirectory(string source, string destination, bool overwriteFiles)
        {
            using var zip = ZipFile.OpenRead(source);
            ExtractAll(zip, destination, overwriteFiles);
        }
    }

    static void ExtractAll(ZipArchive zip, string destination, bool overwrite)
    {
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        foreach (var entry in zip.Entries)
        {
            var file = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!file.StartsWith(root, StringComparison.Ordinal))
                throw new IOException("The archive entry " + entry.FullName + " lies outside the folder.");
            if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(file); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            entry.ExtractToFile(file, overwrite);
        }
    }
}
