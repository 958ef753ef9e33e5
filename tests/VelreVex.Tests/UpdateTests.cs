using System.Diagnostics;
using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The Update page against the stand-in mirror's release feed, and the swap of the running launcher.</summary>
public class UpdateTests
{
    [Fact]
    public void CheckShowsTheNewerReleaseAndItsNotes()
    {
        Mirror.Ensure();
        using var form = Check();
        // The build publishes the next patch version as the feed's release.
        var next = new Version(Program.Current.Major, Program.Current.Minor, Program.Current.Build + 1);
        Assert.Equal($"Version {next.ToString(3)} is available.", Field<Label>(form, "updateStatus").Text);
        Assert.StartsWith("Launcher " + next.ToString(3), Field<TextBox>(form, "notes").Text);
    }

    /// <summary>The feed served in place of the build's: the running version, or no feed at all.</summary>
    [Theory]
    [InlineData("{\"tag_name\": \"v{current}\", \"assets\": [{\"name\": \"VelreVex.exe\", \"browser_download_url\": \"\"}]}", "You have the newest version")]
    [InlineData("<html>", "Could not check for updates: ")]
    public void CheckSaysWhenThereIsNothingNewer(string feed, string status)
    {
        Mirror.Ensure();
        var latest = Path.Combine(Mirror.Repository, "stubs", "mirror", "releases", "latest");
        var published = File.ReadAllText(latest);
        File.WriteAllText(latest, feed.Replace("{current}", Program.Current.ToString(3)));
        try
        {
            using var form = Check();
            Assert.StartsWith(status, Field<Label>(form, "updateStatus").Text);
        }
        finally { File.WriteAllText(latest, published); }
    }

    /// <summary>The Update page after its check, the window's own queue carrying the handler's awaits.</summary>
    static MainForm Check()
    {
        var form = new MainForm(false, "Update");
        var check = (Task)typeof(MainForm).GetMethod("CheckUpdate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [])!;
        for (var waited = 0; !check.IsCompleted && waited < 30_000; waited += 5, Thread.Sleep(5))
            Application.DoEvents();
        return form;
    }

    /// <summary>A tag carries three parts while the assembly's version has four.</summary>
    [Theory]
    [InlineData("1.0.1", true)]
    [InlineData("1.1", true)]
    [InlineData("1.0.0", false)]
    [InlineData("0.9.9", false)]
    public void NewerComparesTheTagWithTheRunningVersion(string tag, bool newer) =>
        Assert.Equal(newer, Updater.Newer(new(Version.Parse(tag), "", "")));

    [Fact]
    public void InstallReplacesTheLauncherStartsItUpdatedAndItRemovesTheOld()
    {
        Mirror.Ensure();
        var home = Launcher.TempFolder();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // A launcher of its own with what it needs beside it, run as a domain's entry assembly so
        // that it is the running launcher (Environment.ProcessPath) there.
        var folder = Launcher.TempFolder();
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        var exe = Path.Combine(folder, "VelreVex.exe");
        var domain = AppDomain.CreateDomain("launcher", null, new AppDomainSetup { ApplicationBase = AppContext.BaseDirectory });
        domain.ExecuteAssembly(exe, ["--play"]);
        domain.DoCallBack(Install);

        Assert.Equal(File.ReadAllBytes(Path.Combine(Mirror.Repository, "stubs", "mirror", "releases", "VelreVex.exe")), File.ReadAllBytes(exe));
        Process? started = null;
        for (var i = 0; i < 100 && (started == null || File.Exists(exe + ".old")); i++, Thread.Sleep(100))
            started ??= Process.GetProcesses().FirstOrDefault(p => CommandLine(p).Contains(exe));
        try
        {
            Assert.NotNull(started);
            Assert.EndsWith(exe + "\0--updated\0", CommandLine(started));
            Assert.False(File.Exists(exe + ".old"));
        }
        finally { started?.Kill(); }

        static string CommandLine(Process p)
        {
            try { return File.ReadAllText($"/proc/{p.Id}/cmdline"); }
            catch { return ""; }
        }
    }

    static void Install() =>
        Updater.Install(new(new Version(9, 9, 9), "", "http://127.0.0.1:8765/releases/VelreVex.exe"), CancellationToken.None).GetAwaiter().GetResult();

    static T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
}
