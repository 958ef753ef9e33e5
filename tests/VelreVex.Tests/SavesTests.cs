/*
 * Drives MainForm's Saves page by reflection on a target laid out from Builder.Exe: save/main sits
 * beside the executable and each backup is a folder under save_backups holding its own main. The
 * first test exports, imports and restores, and checks that import and restore each keep the
 * current main in a new backup folder before replacing it; the second checks that a zip without a
 * save leaves main alone. Private fields and methods are reached through Get and Call, and button
 * clicks through Button.OnClick.
 */
using System.IO.Compression;
using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The Saves page on a built game's profile: build/game/save/main and its backups.</summary>
public class SavesTests
{
    [Fact]
    public void SaveExportsImportsAndRestoresKeepingTheCurrentOne()
    {
        // A new folder per run, so earlier leftovers or other tests never share its backups.
        var target = Path.Combine(Path.GetTempPath(), "velrevex-saves-" + Guid.NewGuid().ToString("N"));
        // The executable's folder is the profile that the Saves page works in.
        var game = Path.GetDirectoryName(Builder.Exe(target))!;
        var main = Path.Combine(game, "save", "main");
        Directory.CreateDirectory(Path.Combine(game, "save"));
        Directory.CreateDirectory(Path.Combine(game, "save_backups", "older"));
        File.WriteAllText(Builder.Exe(target), "");
        File.WriteAllText(Path.Combine(game, "save_backups", "older", "main"), "older");
        File.SetLastWriteTime(Path.Combine(game, "save_backups", "older", "main"), new DateTime(2023, 1, 1));
        File.WriteAllText(main, "mine");
        // The page's info label shows this last write time as date, then hour:minute.
        File.SetLastWriteTime(main, new DateTime(2024, 5, 6, 7, 8, 0));
        using var form = new MainForm(false);
        Get<TextBox>(form, "targetBox").Text = target;
        // RefreshSaves takes the target from targetBox, so the box is set first.
        Call(form, "RefreshSaves");
        Assert.Equal("Last saved 2024-05-06, 07:08", Get<Label>(form, "saveInfo").Text);

        var zip = Path.Combine(target, "save.zip");
        Call(form, "ExportSave", zip);
        // Changing main after the export makes the import visible: main returns to mine, and
        // played on survives only as a backup.
        File.WriteAllText(main, "played on");
        Call(form, "ImportSave", zip);
        Assert.Equal("mine", File.ReadAllText(main));
        // Kept sorts by content, so creation order does not matter: the pre-made older plus the
        // one the import made.
        Assert.Equal(["older", "played on"], Kept(game));

        var backups = Get<ComboBox>(form, "backups");
        // The combo item is found by its text, which starts with the backup's date, not by folder
        // name.
        backups.SelectedItem = backups.Items.Cast<object>().Single(b => b.ToString()!.StartsWith("2023-01-01"));
        // OnClick is protected, so reflection runs the button's own handler as a click would.
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Get<Button>(form, "restoreBackup"), [EventArgs.Empty]);
        Assert.Equal("older", File.ReadAllText(main));
        // The restore also kept what main held, so there are three backups; only the two the
        // launcher made end in -launcher.
        Assert.Equal(["mine", "older", "played on"], Kept(game));
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(game, "save_backups"), "*-launcher").Length);

        // Open folder hands the profile folder to the stand-in file manager.
        var opened = Path.Combine(target, "opened.txt");
        // VELREVEX_OPENED names the file that the programs in the repository's stubs/bin write the
        // opened path into; putting that folder first on PATH, joined with ':', sends the open to
        // them.
        Environment.SetEnvironmentVariable("VELREVEX_OPENED", opened);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Mirror.Repository, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Get<Button>(form, "openSaves"), [EventArgs.Empty]);
        // The open happens in another process, so this polls every 50 ms for up to 5 s.
        for (var waited = 0; !File.Exists(opened) && waited < 5000; waited += 50) Thread.Sleep(50);
        Assert.Equal(Path.Combine(game, "save"), File.ReadAllText(opened).Trim());
        Directory.Delete(target, true);
    }

    [Fact]
    public void ImportOfAZipWithoutASaveChangesNothing()
    {
        var target = Path.Combine(Path.GetTempPath(), "velrevex-saves-" + Guid.NewGuid().ToString("N"));
        var main = Path.Combine(Path.GetDirectoryName(Builder.Exe(target))!, "save", "main");
        Directory.CreateDirectory(Path.GetDirectoryName(main)!);
        File.WriteAllText(Builder.Exe(target), "");
        File.WriteAllText(main, "mine");
        // The archive holds only readme.txt, so there is no main for the import to take.
        using (var archive = ZipFile.Open(Path.Combine(target, "other.zip"), ZipArchiveMode.Create))
            archive.CreateEntry("readme.txt");
        using var form = new MainForm(false);
        Get<TextBox>(form, "targetBox").Text = target;
        Call(form, "ImportSave", Path.Combine(target, "other.zip"));
        Assert.Equal("mine", File.ReadAllText(main));
        Assert.StartsWith("Could not import the save", Get<Label>(form, "saveNote").Text);
        Directory.Delete(target, true);
    }

    /// <summary>What each backup folder's main holds, sorted.</summary>
    static string[] Kept(string game) =>
        Directory.GetDirectories(Path.Combine(game, "save_backups")).Select(d => File.ReadAllText(Path.Combine(d, "main"))).OrderBy(t => t).ToArray();

    /// <summary>
    /// A name that matches no field makes GetField return null, and the call then throws.
    /// </summary>
    static T Get<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Exceptions from the invoked method arrive wrapped in TargetInvocationException.
    /// </summary>
    static void Call(MainForm form, string name, params object[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);
}
