using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The Mods page running tools/mod_files.py with the game folder's Python.</summary>
public class ModsTests
{
    [Fact]
    public void ModsAreListedFilteredSwitchedAndRefused()
    {
        var target = Path.Combine(Path.GetTempPath(), "velrevex-mods-" + Guid.NewGuid().ToString("N"));
        var root = Builder.Root(target);
        // Creates the parent folders and a zero-filled file of the given size, one byte unless
        // told otherwise.
        void Write(string path, int size = 1) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllBytes(path, new byte[size]); }
        Write(Builder.Exe(target));
        Write(Path.Combine(root, "game", "romfs", "ui", "a.bntx"));
        Write(Path.Combine(root, "game", "romfs", "ui", "b.bin"));
        // 2 << 20 is 2 MiB, over the 1 MiB limit chosen later.
        Write(Path.Combine(target, "big", "romfs", "ui", "a.bntx"), 2 << 20);
        Write(Path.Combine(target, "big", "romfs", "ui", "b.bin"));
        Write(Path.Combine(target, "big", "romfs", "new.bin"));
        Write(Path.Combine(target, "code", "romfs", "ui", "b.bin"));
        Write(Path.Combine(target, "code", "exefs", "main.npdm"));
        Directory.CreateDirectory(Path.Combine(target, "empty"));
        Directory.CreateDirectory(Path.Combine(root, "tools"));
        File.Copy(Path.Combine(Mirror.Repository, "stubs", "toolchain", "tools", "mod_files.py"), Path.Combine(root, "tools", "mod_files.py"));
        // The game folder's Python, as a build unpacks it from the mirror.
        System.IO.Compression.ZipFile.ExtractToDirectory(Directory.GetFiles(Path.Combine(Mirror.Repository, "stubs", "mirror", "python"), "*.zip").Single(), Path.Combine(root, "python"));

        // The page's awaits come back through the window's own queue, which Pump and Call run.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var form = new MainForm(false);
        Get<TextBox>(form, "targetBox").Text = target;
        Call(form, "LoadMods");
        Call(form, "AddMod", Path.Combine(target, "big"));
        Call(form, "AddMod", Path.Combine(target, "code"));
        var mods = Get<List<ModEntry>>(form, "mods");
        // big's a.bntx and b.bin match files in the game's romfs while new.bin does not, and
        // code's exefs folder marks it as code.
        Assert.Equal((2, 1, false), (mods[0].Replaces, mods[0].Adds, mods[0].Code));
        Assert.Equal((1, 0, true), (mods[1].Replaces, mods[1].Adds, mods[1].Code));
        // Both mods hold ui/b.bin, and the one added later, code, is listed as its source.
        Assert.Equal(["ui/a.bntx\t" + Path.Combine(target, "big", "romfs", "ui", "a.bntx"), "ui/b.bin\t" + Path.Combine(target, "code", "romfs", "ui", "b.bin")], Listed(root));
        Assert.Contains("mod_files = 1", File.ReadAllLines(Builder.Ini(target)));

        // Switching off the second row, code, hands ui/b.bin back to big.
        Get<FlowLayoutPanel>(form, "modList").Controls[1].Controls.OfType<Toggle>().Single().PerformToggle();
        Pump(form);
        Assert.Equal(["ui/a.bntx\t" + Path.Combine(target, "big", "romfs", "ui", "a.bntx"), "ui/b.bin\t" + Path.Combine(target, "big", "romfs", "ui", "b.bin")], Listed(root));
        // The 1 MiB limit drops big's 2 MiB a.bntx.
        Get<ComboBox>(form, "modMaxSize").SelectedIndex = 1; // 1 MiB
        Pump(form);
        Assert.Equal(["ui/b.bin\t" + Path.Combine(target, "big", "romfs", "ui", "b.bin")], Listed(root));
        // BNTX-only then drops b.bin as well, so nothing is selected.
        Get<CheckBox>(form, "modBntxOnly").Checked = true;
        Pump(form);
        Assert.Contains("0 replacement files selected from 1 mod; 1 over the size limit, 1 non-BNTX", Get<Label>(form, "modNote").Text);
        // A filters file that cannot be written is reported on the page.
        var blocked = Directory.CreateDirectory(Path.Combine(root, "build", "mod_filters.json.tmp"));
        Get<CheckBox>(form, "modBntxOnly").Checked = false;
        Pump(form);
        Assert.StartsWith("Could not save the mod filters:", Get<Label>(form, "modNote").Text);
        blocked.Delete();
        // The single button in the first row removes big, leaving only the switched-off code mod,
        // and the ini flag drops to 0.
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Get<FlowLayoutPanel>(form, "modList").Controls[0].Controls.OfType<Button>().Single(), [EventArgs.Empty]);
        Pump(form);
        Assert.Contains("mod_files = 0", File.ReadAllLines(Builder.Ini(target)));

        Call(form, "AddMod", Path.Combine(target, "empty"));
        Assert.Equal("That folder is empty.", Get<Label>(form, "modNote").Text);
        // code is refused even while switched off, since it is still in the list.
        Call(form, "AddMod", Path.Combine(target, "code"));
        Assert.Equal("That mod is already in the list.", Get<Label>(form, "modNote").Text);
        Directory.Delete(target, true);
    }

    static string[] Listed(string root) => File.ReadAllLines(Path.Combine(root, "game", "mod_files.txt"));

    /// <summary>Lets the page's handlers run to their end.</summary>
    static void Pump(MainForm form)
    {
        // modsBusy stays true while a handler runs, and the queue is pumped every 5 ms until it
        // clears.
        while (Get<bool>(form, "modsBusy"))
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    static T Get<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>Calls a handler of the page; an async one is pumped to its end.</summary>
    static void Call(MainForm form, string name, params object[] args)
    {
        var result = typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);
        // A handler that returns an unfinished Task is pumped until it completes, and GetResult
        // then rethrows any failure.
        while (result is Task { IsCompleted: false })
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        (result as Task)?.GetAwaiter().GetResult();
    }
}
