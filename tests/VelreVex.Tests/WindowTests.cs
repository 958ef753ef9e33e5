/*
 * Exercises the launcher window's startup: which page opens first, the sidebar, the colour
 * palette, the settings kept for each launcher copy, and Home's chips and team cards. The
 * constructor points HOME and XDG_DATA_HOME at a temporary folder, works out the settings file for
 * the test host's own launcher path, and keeps that file's content. Dispose closes every window
 * opened, clears the preview colour, then restores or deletes that settings file. Each test writes
 * settings through Saved, building a fake game with Target when it needs one, then shows a window
 * with Open and reads its private fields by reflection.
 */
using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The window's frame as the launcher starts it: the first page, the sidebar, the colours,
/// the settings kept per launcher copy, and Home's hero and team.</summary>
public class WindowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so every test gets its own folder, which
    /// Dispose removes with all its contents.
    /// </summary>
    readonly string temp = Launcher.TempFolder();
    /// <summary>The settings file LoadSettings reads: this launcher's (the test host's) own, kept as it was.</summary>
    readonly string settings;
    /// <summary>
    /// Null means no settings file existed before the test, so Dispose deletes the file instead of
    /// restoring it.
    /// </summary>
    readonly string? before;
    readonly List<MainForm> forms = [];

    public WindowTests()
    {
        // Set before the profile is resolved, because LocalApplicationData on Unix follows
        // XDG_DATA_HOME or HOME, so the shared folder also lands under temp.
        Environment.SetEnvironmentVariable("HOME", temp);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        // When ProcessPath is null, a launcher path in the base directory stands in for the
        // running launcher.
        settings = LauncherSettingsProfile.Create(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ValteRen-Launcher.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValteRen")).Resolve();
        before = File.Exists(settings) ? File.ReadAllText(settings) : null;
    }

    public void Dispose()
    {
        foreach (var form in forms)
        {
            form.Close();
            form.Dispose();
        }
        // Cleared so that a preview set by one test does not recolour the windows of later tests.
        Program.PreviewColour = null;
        if (before != null) File.WriteAllText(settings, before);
        else File.Delete(settings);
        Directory.Delete(temp, true);
    }

    [Theory]
    [InlineData(true, "Home")]
    [InlineData(false, "Setup")]
    public void StartsOnHomeWhenBuiltElseSetup(bool built, string page)
    {
        // An empty Target counts as nothing built, which sends the window to Setup.
        Saved(built ? Target() : "");
        var form = Open();
        Assert.Equal(page, Get<string>(form, "currentPage"));
        Assert.Equal([page], Pages(form).Where(p => p.Value.Item2.Visible).Select(p => p.Key));
    }

    [Fact]
    public void EverySidebarButtonShowsItsPageAndLoadsIt()
    {
        Saved("");
        var form = Open();
        var pages = Pages(form);
        // The dictionary's key order is the sidebar's order, and each page in turn is checked to
        // be the only one visible and selected.
        Assert.Equal(["Home", "Setup", "Settings", "Controls", "Saves", "Mods", "Tools", "Update", "Feedback"], pages.Keys);
        foreach (var name in pages.Keys)
        {
            pages[name].Item1.PerformClick();
            Assert.Equal(name, Get<string>(form, "currentPage"));
            Assert.Equal([name], pages.Where(p => p.Value.Item2.Visible).Select(p => p.Key));
            Assert.Equal([name], pages.Where(p => p.Value.Item1.Selected).Select(p => p.Key));
            // padIndex has to follow the shown page's position in padTabs; IndexOf gives -1 for a
            // page that is not in that list.
            Assert.Equal(Get<List<string>>(form, "padTabs").IndexOf(name), Get<int>(form, "padIndex"));
        }
        // Controls was loaded when shown: with nothing built it says so.
        Assert.Equal("Build the game first: the settings belong to its folder.", Get<Label>(form, "controlsNote").Text);
        // The loop ends on Feedback, and loading that page sets this flag.
        Assert.True(Get<bool>(form, "fbDetected"));
    }

    [Fact]
    public void ColourPreviewRecoloursTheOpenWindow()
    {
        Saved("");
        // Set before Open so the window's first palette comes from the preview rather than from
        // the saved "auto".
        Program.PreviewColour = "violet";
        var form = Open();
        var violet = Theme.PaletteFor("violet");
        Assert.Equal(violet, Theme.Current);
        Assert.Equal(violet.Back, form.BackColor);
        Program.PreviewColour = "scarlet";
        // Called directly to show that controls built under violet take the new palette without
        // reopening the window.
        Call(form, "ApplyColour");
        var scarlet = Theme.PaletteFor("scarlet");
        Assert.Equal(scarlet, Theme.Current);
        Assert.Equal(scarlet.Back, form.BackColor);
        Assert.Equal(scarlet.Card, Get<Card>(form, "cleanupCard").BackColor);
        Assert.Equal(scarlet.Muted, Get<Label>(form, "controlsNote").ForeColor);
        Assert.Equal(scarlet.Field, Get<TextBox>(form, "targetBox").BackColor);
    }

    [Fact]
    public void ColourChoiceIsKeptAfterRestart()
    {
        Saved("");
        var colour = Get<ComboBox>(Open(), "colour");
        // The Tag holds (name, label) pairs in the combo's order; changing the selection alone has
        // to save the choice for the second window.
        colour.SelectedIndex = Array.FindIndex((ValueTuple<string, string>[])colour.Tag!, c => c.Item1 == "scarlet");
        var again = Get<ComboBox>(Open(), "colour");
        Assert.Equal("scarlet", ((ValueTuple<string, string>[])again.Tag!)[again.SelectedIndex].Item1);
        Assert.Equal("scarlet", Theme.Current.Name);
    }

    [Fact]
    public void HomeShowsTheChipsAndTheTeamWithLettersForMissingIcons()
    {
        Saved(Target());
        var form = Open();
        Assert.True(Get<FlowLayoutPanel>(form, "heroChips").Controls.OfType<Chip>().Count() >= 2);
        var cards = Get<FlowLayoutPanel>(form, "teamRow").Controls.OfType<TeamCard>().ToArray();
        Assert.Equal(["Sparky", "Blaze", "Eevee"], cards.Select(c => c.Nick));
        // Pikachu has its icon, Blaze none (its card shows the letter), form 1 takes form 0's icon.
        Assert.Equal([true, false, true], cards.Select(c => c.Icon != null));
        // A level of 0 gives an empty label, not "Lv. 0".
        Assert.Equal(["Lv. 12", "Lv. 36", ""], cards.Select(c => c.Level));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SharedSettingsAreAskedForOnceAndTheAnswerKept(bool useShared)
    {
        var launcher = Path.Combine(temp, "copy", "ValteRen-Launcher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(launcher)!);
        var shared = Path.Combine(temp, "shared");
        Directory.CreateDirectory(shared);
        // An existing shared settings file is what makes a new copy ask which file to use.
        File.WriteAllText(Path.Combine(shared, "settings.json"), "{}");
        var first = LauncherSettingsProfile.Create(launcher, shared);
        Assert.True(first.NeedsChoice);
        var file = first.Select(useShared);
        // Select returns the shared legacy file when true and the copy's own file when false; the
        // second profile no longer asks.
        Assert.Equal(useShared ? first.LegacyFile : first.LocalSettingsFile, file);
        var next = LauncherSettingsProfile.Create(launcher, shared);
        Assert.False(next.NeedsChoice);
        Assert.Equal(file, next.Resolve());
        Assert.Equal(!useShared, next.IsFreshSelected);
    }

    /// <summary>The window as the launcher starts it: shown, so that Load reads the settings and picks the page.</summary>
    MainForm Open()
    {
        var form = new MainForm(false);
        forms.Add(form);
        // Showing the window raises Load, and DoEvents runs the queued messages so that it
        // finishes before the asserts.
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// The target goes through JsonSerializer so that backslashes and quotes in paths are escaped;
    /// the other fields stay empty and the colour stays auto.
    /// </summary>
    void Saved(string target) => File.WriteAllText(settings,
        $$"""{"Base":"","Update":"","Dlc":"","Keys":"","Target":{{System.Text.Json.JsonSerializer.Serialize(target)}},"Colour":"auto","Firmware":""}""");

    /// <summary>A built target as the toolchain leaves it, with a team of three and one icon missing from the catalog.</summary>
    string Target()
    {
        var target = Path.Combine(temp, "target");
        var game = Path.Combine(target, "ValteRen", "build", "game");
        Directory.CreateDirectory(Path.Combine(game, "save"));
        Directory.CreateDirectory(Path.Combine(game, "icons"));
        File.WriteAllText(Path.Combine(game, "valteren.exe"), "");
        // These sit one level above the game folder, beside it in build.
        File.WriteAllText(Path.Combine(game, "..", "setup_info.json"), """{"game":"violet"}""");
        // The running build's own revision is written as the launcher version found beside the
        // game.
        File.WriteAllText(Path.Combine(game, "..", "launcher_version.txt"), Program.BuildRevision);
        File.WriteAllText(Path.Combine(game, "save", "team.json"), """
            {"team":[{"species":25,"form":0,"level":12,"nickname":"Sparky","shiny":true},
                     {"species":6,"level":36,"nickname":"Blaze"},
                     {"species":133,"form":1,"level":0,"nickname":"Eevee"}]}
            """);
        // The catalog has entries for 25 and 133 at form 0 only, so 6 has no icon.
        File.WriteAllText(Path.Combine(game, "icons", "catalog.txt"), "25 0 pm0025\n133 0 pm0133\n");
        foreach (var icon in new[] { "pm0025", "pm0133" })
            using (var bitmap = new Bitmap(8, 8))
                bitmap.Save(Path.Combine(game, "icons", icon + ".png"), System.Drawing.Imaging.ImageFormat.Png);
        return target;
    }

    /// <summary>
    /// Maps each page name to its sidebar button and its page control.
    /// </summary>
    static Dictionary<string, (NavButton, Control)> Pages(MainForm form) => Get<Dictionary<string, (NavButton, Control)>>(form, "pages");

    /// <summary>
    /// A missing field name ends in a NullReferenceException, which fails the test.
    /// </summary>
    static T Get<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    static void Call(MainForm form, string name) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
}
