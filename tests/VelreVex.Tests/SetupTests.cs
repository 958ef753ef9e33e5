/*
 * Tests the Setup page and Builder's input rules. CheckInputs is run on input boxes set by
 * reflection, and Builder's keys and firmware helpers are called directly. Whole builds run in a
 * MainForm under a WindowsFormsSynchronizationContext with a pumped message loop. Files makes a
 * zip named game.xci holding a romfs file and the title id, plus a DLC zip, an update and a keys
 * file. Fill puts these into the boxes, and Build invokes the private Build and returns its Task.
 * InWindow installs the window context, and Pump creates the form, runs the job, keeps DoEvents
 * going for up to 60 s and answers every modal box with OK. The last test checks what
 * CleanupBuildFiles leaves behind.
 */
using System.IO.Compression;
using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The Setup page's check, Builder's input rules, and Build, Cancel and the cleanup as the
/// window runs them.</summary>
public class SetupTests
{
    /// <summary>
    /// Columns are game, update, DLC, keys, firmware and target names, with empty meaning unset,
    /// and then the expected first problem or null when all inputs pass; the messages are the
    /// --prepare errors without their wrong-input tag.
    /// </summary>
    [Theory]
    [InlineData("missing.xci", "", "", "", "", "t", "The base game (.xci, .nsp, or .nup) given with --game was not found.")]
    [InlineData("game.iso", "", "", "", "", "t", "The base game must be an .xci, .nsp, or .nup file.")]
    [InlineData("game.nup", "update.nsp", "", "", "", "t", "The NUP package already supplies the game update; do not select a separate update.")]
    [InlineData("game.xci", "", "", "", "", "t", "An .xci or .nsp base game needs its 4.0.0 update (.nsp).")]
    [InlineData("game.xci", "missing.nsp", "", "", "", "t", "The update (.nsp) given with --update was not found.")]
    [InlineData("game.nup", "", "", "", "fw", "t", "Reading the firmware needs prod.keys, which a .nup alone does not: leave the firmware out to play with the free fonts, or give your prod.keys too.")]
    [InlineData("game.nup", "", "dlc.nsp", "", "", "t", "prod.keys (--keys) are needed for an .xci or .nsp base game and for a DLC.")]
    [InlineData("game.nup", "", "", "missing.keys", "", "t", "The prod.keys given with --keys was not found.")]
    [InlineData("game.xci", "update.nsp", "missing.nsp", "prod.keys", "", "t", "The DLC file given with --dlc was not found.")]
    [InlineData("game.xci", "update.nsp", "", "prod.keys", "missing", "t", "The firmware given with --firmware was not found: choose a folder of your console's system NCA files or a .zip of one.")]
    [InlineData("game.xci", "update.nsp", "", "prod.keys", "update.nsp", "t", "That file is not a .zip: choose a folder of your console's system NCA files or a .zip of one.")]
    [InlineData("game.nup", "", "", "", "", "", "No target folder.")]
    [InlineData("game.nup", "", "", "", "", "t", null)]
    [InlineData("game.XCI", "update.nsp", "dlc.nsp", "prod.keys", "fw.zip", "t", null)]
    public void CheckInputsGivesPreparesFirstProblem(string game, string update, string dlc, string keys, string firmware, string target, string? message)
    {
        var folder = Launcher.TempFolder();
        foreach (var file in new[] { "game.iso", "game.xci", "game.XCI", "game.nup", "update.nsp", "dlc.nsp", "fw.zip", "prod.keys" })
            File.WriteAllText(Path.Combine(folder, file), "");
        // fw is a folder, so its row reaches the prod.keys rule rather than the not-found error.
        Directory.CreateDirectory(Path.Combine(folder, "fw"));
        using var form = new MainForm(false, "Setup");
        // Empty stays empty, because combining the folder with an empty name would give the
        // existing folder itself.
        string In(string name) => name == "" ? "" : Path.Combine(folder, name);
        (Box(form, "baseBox").Text, Box(form, "updateBox").Text, Box(form, "dlcBox").Text) = (In(game), In(update), In(dlc));
        (Box(form, "keysBox").Text, Box(form, "firmwareBox").Text, Box(form, "targetBox").Text) = (In(keys), In(firmware), In(target));
        // CheckInputs returns the message text or null; the game.XCI row passing shows that the
        // extension check ignores case.
        Assert.Equal(message, typeof(MainForm).GetMethod("CheckInputs", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, []));
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Keys are needed for .xci and .nsp games, and for a .nup once a DLC or firmware is added;
    /// a.NUP alone needs none, whatever its case.
    /// </summary>
    [Theory]
    [InlineData("a.xci", "", "", true)]
    [InlineData("a.nsp", "", "", true)]
    [InlineData("a.NUP", "", "", false)]
    [InlineData("a.nup", "d.nsp", "", true)]
    [InlineData("a.nup", "", "fw", true)]
    public void KeysAreNeededForAllButALoneNup(string game, string dlc, string firmware, bool needed) =>
        Assert.Equal(needed, Builder.KeysNeeded(game, dlc, firmware));

    /// <summary>
    /// A folder counts by existing; a file counts only if it exists and ends in .zip in any case,
    /// so the existing fw.7z is refused.
    /// </summary>
    [Theory]
    [InlineData("fw", true)]
    [InlineData("fw.zip", true)]
    [InlineData("FW.ZIP", true)]
    [InlineData("fw.7z", false)]
    [InlineData("missing.zip", false)]
    [InlineData("missing", false)]
    public void FirmwareIsAFolderOrAnExistingZip(string name, bool found)
    {
        var folder = Launcher.TempFolder();
        Directory.CreateDirectory(Path.Combine(folder, "fw"));
        foreach (var file in new[] { "fw.zip", "FW.ZIP", "fw.7z" })
            File.WriteAllText(Path.Combine(folder, file), "");
        Assert.Equal(found, Builder.FirmwareFound(Path.Combine(folder, name)));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void BuildShowsItsStepsAndEndsDone()
    {
        Mirror.Ensure();
        var (folder, target) = Files();
        var statuses = new List<string>();
        InWindow(async form =>
        {
            Fill(form, folder, target);
            // The elapsed-time suffix is cut off each status so the step texts compare exactly.
            Get<Label>(form, "status").TextChanged += (s, _) => statuses.Add(((Label)s!).Text.Split([" · elapsed "], StringSplitOptions.None)[0]);
            await Build(form);
            Assert.StartsWith("Done!", Get<Label>(form, "status").Text);
            Assert.Equal(100, Get<Bar>(form, "progress").Value);
            Assert.True(Get<Button>(form, "playButton").Enabled);
        });
        // The step texts were gathered through TextChanged during the build and are checked after
        // the window is gone.
        Assert.Contains("Step 1 of 14: Checking the game files", statuses);
        Assert.Contains("Step 6 of 14: Unpacking the DLC", statuses);
        // The build writes setup_info.json with exactly this text.
        Assert.Equal("{\"game\": \"violet\"}", File.ReadAllText(Path.Combine(Builder.Root(target), "build", "setup_info.json")));
        Assert.True(File.Exists(Path.Combine(Builder.Root(target), "game", "romfs", "field", "area.bin")));
        Assert.True(Builder.HasDlc(target));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void CancelStopsAndTheNextBuildGoesOn()
    {
        Mirror.Ensure();
        var (folder, target) = Files();
        InWindow(async form =>
        {
            Fill(form, folder, target);
            var status = Get<Label>(form, "status");
            status.TextChanged += (_, _) =>
            {
                // Cancel is clicked as soon as step 5 starts, through OnClick as a real click
                // would.
                if (status.Text.StartsWith("Step 5 of"))
                    typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                        .Invoke(Get<Button>(form, "cancelButton"), [EventArgs.Empty]);
            };
            await Build(form);
            Assert.StartsWith("Error: Stopped. The next Build goes on where it stopped.", status.Text);
            // A stopped build leaves no executable and turns Build back on.
            Assert.False(File.Exists(Builder.Exe(target)));
            Assert.True(Get<Button>(form, "buildButton").Enabled);
        });
        // A new window on the same target finishes, and its log shows that the toolchain step from
        // the stopped run is reused.
        InWindow(async form =>
        {
            Fill(form, folder, target);
            await Build(form);
            Assert.StartsWith("Done!", Get<Label>(form, "status").Text);
            Assert.Contains("toolchain: done in an earlier run", Get<TextBox>(form, "log").Text);
        });
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RepairSetsThePythonUpAgain()
    {
        Mirror.Ensure();
        var (folder, target) = Files();
        InWindow(async form =>
        {
            Fill(form, folder, target);
            await Build(form);
            var stale = Path.Combine(Builder.Root(target), "python", "stale.txt");
            // A stray file in the python folder must be gone after a repair build.
            File.WriteAllText(stale, "");
            // Home's Play is off while the build runs, and on again after it.
            var (status, homePlay) = (Get<Label>(form, "status"), Get<Button>(form, "heroPlay"));
            // The ??= keeps only the first reading, taken at the first Step status of the repair.
            bool? playWhileBuilding = null;
            status.TextChanged += (_, _) => { if (status.Text.StartsWith("Step ")) playWhileBuilding ??= homePlay.Enabled; };
            // true makes this a repair build.
            await Build(form, true);
            Assert.False(playWhileBuilding);
            Assert.True(homePlay.Enabled);
            Assert.StartsWith("Done!", status.Text);
            Assert.True(!File.Exists(stale) && File.Exists(Path.Combine(Builder.Root(target), "python", "python.exe")));
        });
        Directory.Delete(folder, true);
    }

    [Fact]
    public void PlayStartsTheGameAndHomeShowsWhen()
    {
        Mirror.Ensure();
        var (folder, target) = Files();
        var log = Path.Combine(Builder.Root(target), "build", "game", "logs", "valteren.log");
        InWindow(async form =>
        {
            Fill(form, folder, target);
            await Build(form);
            // Play is not awaited; the loop below polls every 50 ms for up to 20 s for the game's
            // log.
            typeof(MainForm).GetMethod("Play", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, []);
            for (var until = DateTime.Now.AddSeconds(20); !File.Exists(log) && DateTime.Now < until; await Task.Delay(50)) { }
            // Showing Home rebuilds its chips, and one of them must start with Last played.
            typeof(MainForm).GetMethod("Show", BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(string)], null)!.Invoke(form, ["Home"]);
            Assert.Contains(Get<FlowLayoutPanel>(form, "heroChips").Controls.OfType<Chip>(), chip => chip.Text.StartsWith("Last played "));
        });
        Assert.True(File.Exists(log));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void CleanupRemovesTheBuildOnlyFilesAndKeepsTheGame()
    {
        var target = Launcher.TempFolder();
        var build = Path.Combine(Builder.Root(target), "build");
        // The paths are relative to target/ValteRen/build; kept includes game files and, through
        // .., files outside build that cleanup must not reach.
        string[] removed = ["toolchain/tools/setup_build.py", "src/sources.txt", "gen/code_00.c", "obj/code_00.o", "obj/lift.done"];
        string[] kept = ["game/valteren.exe", "game/valteren.ini", "game/save/main", "game/shader_cache/pipelines_0.bin",
                         "setup_info.json", "../game/romfs/field/area.bin", "../game/dlc/1/a.bin", "../tools/setup_build.py"];
        foreach (var file in removed.Concat(kept).Select(f => Path.Combine(build, f)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "");
        }
        Builder.CleanupBuildFiles(target);
        Assert.All(removed, f => Assert.False(File.Exists(Path.Combine(build, f)), f));
        Assert.All(kept, f => Assert.True(File.Exists(Path.Combine(build, f)), f));
        // Only game and setup_info.json remain in build, so cleanup also removes the folders it
        // emptied.
        Assert.Equal(["game", "setup_info.json"], Directory.GetFileSystemEntries(build).Select(Path.GetFileName).OrderBy(n => n));
        Directory.Delete(target, true);
    }

    /// <summary>A base game as a zip with romfs files and Violet's title id, its update, prod.keys
    /// and a DLC, and a target folder beside them.</summary>
    static (string folder, string target) Files()
    {
        var folder = Launcher.TempFolder();
        using (var game = ZipFile.Open(Path.Combine(folder, "game.xci"), ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(game.CreateEntry("romfs/field/area.bin").Open())) writer.Write("area");
            // The game zip holds a romfs file and a control/title.txt entry with the title id.
            using (var writer = new StreamWriter(game.CreateEntry("control/title.txt").Open())) writer.Write("01008F6008C5E000");
        }
        using (var dlc = ZipFile.Open(Path.Combine(folder, "dlc.nsp"), ZipArchiveMode.Create))
            dlc.CreateEntry("romfs/dlc.bin");
        File.WriteAllText(Path.Combine(folder, "update.nsp"), "update");
        File.WriteAllText(Path.Combine(folder, "prod.keys"), "header_key = 00");
        // The target sits beside the inputs and is not created here.
        return (folder, Path.Combine(folder, "target"));
    }

    static void Fill(MainForm form, string folder, string target)
    {
        (Box(form, "baseBox").Text, Box(form, "updateBox").Text, Box(form, "keysBox").Text, Box(form, "dlcBox").Text) =
            (Path.Combine(folder, "game.xci"), Path.Combine(folder, "update.nsp"), Path.Combine(folder, "prod.keys"), Path.Combine(folder, "dlc.nsp"));
        Box(form, "targetBox").Text = target;
    }

    static Task Build(MainForm form, bool repair = false) =>
        (Task)typeof(MainForm).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [repair])!;

    /// <summary>Runs a handler's job as the window does: the window's queue, pumped here, carries its
    /// awaits; a message box it shows is answered OK.</summary>
    static void InWindow(Func<MainForm, Task> job)
    {
        // The window's context, even where the runner has put its own, so that the awaits come back here.
        var runner = SynchronizationContext.Current;
        // The runner's context is put back in finally, even when the job throws.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try { Pump(job); }
        finally { SynchronizationContext.SetSynchronizationContext(runner); }
    }

    static void Pump(Func<MainForm, Task> job)
    {
        using var form = new MainForm(false, "Setup");
        using var answering = new System.Windows.Forms.Timer { Interval = 100 };
        // Every 100 ms each open modal form gets DialogResult OK, which closes it and lets the
        // code that showed it continue.
        answering.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                box.DialogResult = DialogResult.OK;
        };
        answering.Start();
        var task = job(form);
        // Sleeping 5 ms between pumps keeps the loop from spinning; after 60 s the assert below
        // fails.
        for (var until = DateTime.Now.AddSeconds(60); !task.IsCompleted && DateTime.Now < until; Thread.Sleep(5))
            Application.DoEvents();
        Assert.True(task.IsCompleted);
        // GetResult rethrows the job's own exception, so an assert failing inside the job fails
        // the test with its own message.
        task.GetAwaiter().GetResult();
    }

    static TextBox Box(MainForm form, string name) => Get<TextBox>(form, name);

    static T Get<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
}
