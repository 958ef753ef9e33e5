/*
 * Tests the Settings page on a target made from the repository's prebuilt valteren.exe and a given
 * valteren.ini. Each test opens MainForm on that target and reads or sets its combo boxes by
 * reflection. Each combo's Tag holds an array of (value, label) pairs, so Value maps SelectedIndex
 * back to a value, and Pick sets SelectedIndex so the box's change handlers run. With shown set,
 * Open also shows the window, using a fresh HOME and XDG_DATA_HOME. Downloads run while the
 * message loop is pumped and a timer answers the licence dialog with the named button.
 */
using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The Settings page on a built target with the stand-in game, as the window drives it.</summary>
public class SettingsTests
{
    /// <summary>
    /// Static is included so CapDetailSetting is found with the same flags as the instance members.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>A target as the toolchain leaves it: the stand-in game and this valteren.ini.</summary>
    static string Target(string ini)
    {
        var target = Launcher.TempFolder();
        var game = Path.Combine(target, "ValteRen", "build", "game");
        Directory.CreateDirectory(game);
        // File.Copy throws if src/obj/stubs/valteren.exe is absent, so that build output must
        // already exist in the repository.
        File.Copy(Path.Combine(Mirror.Repository, "src", "obj", "stubs", "valteren.exe"), Path.Combine(game, "valteren.exe"));
        File.WriteAllText(Path.Combine(game, "valteren.ini"), ini);
        return target;
    }

    /// <summary>The window with the Settings page loaded for the target.</summary>
    static MainForm Open(string target, bool shown = false)
    {
        // The second argument names the page the window opens on.
        var form = new MainForm(false, "Settings");
        if (shown)
        {
            // Shown, the window loads the launcher's own settings: from a temporary home.
            var home = Launcher.TempFolder();
            // Both variables point at the same new, empty folder, so the launcher's own settings
            // start empty and stay out of the real home; the change is process-wide and is not
            // undone.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            form.Show();
            // The string overload is picked by its parameter types, apart from Form's own
            // parameterless Show.
            typeof(MainForm).GetMethod("Show", Any, null, [typeof(string)], null)!.Invoke(form, ["Settings"]);
        }
        Field<TextBox>(form, "targetBox").Text = target;
        // LoadGameSettings takes the target from targetBox, so the text is set just before.
        Call(form, "LoadGameSettings");
        return form;
    }

    static T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, Any)!.GetValue(form)!;
    static object? Call(MainForm form, string name, params object?[] args) => typeof(MainForm).GetMethod(name, Any)!.Invoke(form, args);
    /// <summary>
    /// A combo whose Tag is not a pair array makes this cast throw InvalidCastException.
    /// </summary>
    static (string, string)[] Table(MainForm form, string combo) => ((string, string)[])Field<ComboBox>(form, combo).Tag;
    static string Value(MainForm form, string combo) => Table(form, combo)[Field<ComboBox>(form, combo).SelectedIndex].Item1;
    /// <summary>Picks a value as the user does, so the box's own handlers run.</summary>
    static void Pick(MainForm form, string combo, string value) =>
        Field<ComboBox>(form, combo).SelectedIndex = Array.FindIndex(Table(form, combo), t => t.Item1 == value);
    static string Game(string target) => Path.Combine(target, "ValteRen", "build", "game");

    [Fact]
    public void ShowsTheIniAndWhatTheGameReportsForTheRest()
    {
        // people_shown 100 shows as 48, the same result the last test gets from CapDetailSetting
        // with a maximum of 48.
        var target = Target("[display]\nwindow_size = 2560x1440\npeople_shown = 100\n");
        using var form = Open(target);
        Assert.Equal("2560x1440", Value(form, "windowSize"));
        Assert.Equal("48", Value(form, "peopleShown"));
        // A box moved away from a key the ini lacks shows the game's own value again.
        Pick(form, "fpsLimit", "30");
        // fps_limit is absent from the ini, so the 60 the game reports replaces the picked 30;
        // window_size is in the ini and keeps 2560x1440.
        Call(form, "ApplyProbeSettings", Path.Combine(Game(target), "valteren.exe"));
        Assert.Equal("60", Value(form, "fpsLimit"));
        Assert.Equal("2560x1440", Value(form, "windowSize"));
    }

    [Fact]
    public void SaveWritesOnlyTheChangedKeysAndKeepsTheRest()
    {
        // The input and display keys are never touched by the picks below and must survive the
        // save as they are.
        var target = Target("[input]\nbind_a = key:e\n\n[display]\nao = 2\n\n[frame rate]\nfps_limit = 30\n");
        using var form = Open(target);
        // 60 is the value the game itself reports, and after saving no fps_limit line remains,
        // rather than one reading 60.
        Pick(form, "fpsLimit", "60");
        // The present box is saved under the key vk_present.
        Pick(form, "present", "fifo");
        Call(form, "SaveGameSettings");
        var lines = File.ReadAllLines(Path.Combine(Game(target), "valteren.ini"));
        Assert.Contains("bind_a = key:e", lines);
        Assert.Contains("ao = 2", lines);
        Assert.Contains("vk_present = fifo", lines);
        // Keys never set and never changed, such as fullscreen and window_size, are not added.
        Assert.DoesNotContain(lines, l => l.StartsWith("fps_limit") || l.StartsWith("fullscreen") || l.StartsWith("window_size"));
    }

    /// <summary>
    /// Each row gives the combo, the value picked, the antiAliasing value expected after it, and
    /// whether the dlssModel row label and the addStreamline button show.
    /// </summary>
    [Theory]
    [InlineData("upscaler", "dlss", "1", true)]
    [InlineData("upscaler", "fsr2", "2", false)]
    [InlineData("upscaler", "fsr3", "0", false)]
    [InlineData("frameGen", "2", "1", true)]
    public void PickingMovesAntiAliasingAndItsRows(string combo, string value, string antiAliasing, bool dlssRows)
    {
        // Shown, so that the handlers linking the boxes run as in the live window.
        using var form = Open(Target(""), shown: true);
        Pick(form, combo, value);
        Assert.Equal(antiAliasing, Value(form, "antiAliasing"));
        // rowLabels maps each control to its row's label, so visibility is checked on that label.
        var rows = Field<Dictionary<Control, Label>>(form, "rowLabels");
        Assert.Equal(dlssRows, rows[Field<ComboBox>(form, "dlssModel")].Visible);
        Assert.Equal(dlssRows, Field<Button>(form, "addStreamline").Visible);
    }

    [Theory]
    [InlineData("fsr2")]
    [InlineData("fsr3")]
    public void FrameGenerationPickedAfterAnAmdUpscalerStaysOn(string upscaler)
    {
        using var form = Open(Target(""), shown: true);
        Pick(form, "upscaler", upscaler);
        Pick(form, "frameGen", "2");
        // Frame generation 2 switches the upscaler from fsr2 or fsr3 to dlss with antiAliasing 1,
        // and frame generation itself stays at 2.
        Assert.Equal(("2", "dlss", "1"), (Value(form, "frameGen"), Value(form, "upscaler"), Value(form, "antiAliasing")));
    }

    [Fact]
    public void PresetsFillTheirBoxes()
    {
        using var form = Open(Target(""));
        Pick(form, "performancePreset", "Quality");
        // Picking a preset only selects it; the boxes are filled by the Apply call, so both steps
        // are needed.
        Call(form, "ApplyPerformancePreset");
        Assert.Equal(["3072", "3", "3", "enhanced", "24", "8", "6", "aggressive", "0"],
            new[] { "shadowRes", "ao", "indirectLight", "population", "peopleShown", "peopleDetail", "pokemonDetail", "stutter", "runAhead" }.Select(c => Value(form, c)));
        Pick(form, "nvidiaPerformancePreset", "dlss");
        Call(form, "ApplyNvidiaPerformancePreset");
        Assert.Equal(("dlss", "1"), (Value(form, "upscaler"), Value(form, "antiAliasing")));
        Pick(form, "nvidiaPerformancePreset", "dlaa");
        Call(form, "ApplyNvidiaPerformancePreset");
        // The dlaa preset leaves upscaler fsr with antiAliasing 1.
        Assert.Equal(("fsr", "1"), (Value(form, "upscaler"), Value(form, "antiAliasing")));
    }

    [Fact]
    public void ListsTheGamesAdaptersAndLocksNvidiaOptionsOnOtherCards()
    {
        var target = Target("gpu_name = Intel Arc A770\n");
        // The ini names the game's adapter; VELREVEX_GPUS adds others, separated by ';'.
        Environment.SetEnvironmentVariable("VELREVEX_GPUS", "NVIDIA GeForce RTX 4070;AMD Radeon RX 7800 XT");
        try
        {
            using var form = Open(target);
            // The list is an empty entry, then the listed adapters in order, then the ini's
            // adapter last.
            Assert.Equal(["", "NVIDIA GeForce RTX 4070", "AMD Radeon RX 7800 XT", "Intel Arc A770"], Table(form, "gpu").Select(g => g.Item1));
            Assert.Equal("Intel Arc A770", Value(form, "gpu"));
            // The ini's adapter is selected and cannot use frame generation, so frameGen is off
            // and gpuNote says why; picking the first listed adapter turns it on and clears the
            // note.
            Assert.False(Field<ComboBox>(form, "frameGen").Enabled);
            Assert.Contains("Intel Arc A770 cannot use", Field<Label>(form, "gpuNote").Text);
            Pick(form, "gpu", "NVIDIA GeForce RTX 4070");
            Assert.True(Field<ComboBox>(form, "frameGen").Enabled);
            Assert.Equal("", Field<Label>(form, "gpuNote").Text);
        }
        finally { Environment.SetEnvironmentVariable("VELREVEX_GPUS", null); }
    }

    /// <summary>Runs one download the way its button does, answering the licence dialog with its own button.</summary>
    static void Download(MainForm form, string method, string answer)
    {
        // This timer ticks on this thread only while DoEvents pumps below, looking for a modal
        // form every 50 ms.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The first modal form found is taken as the licence dialog; until one opens, the tick
            // does nothing.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal) is not { } dialog) return;
            // Stopped before the click, so the dialog is answered only once.
            timer.Stop();
            Controls(dialog).OfType<Button>().Single(b => b.Text == answer).PerformClick();
        };
        timer.Start();
        var task = (Task)Call(form, method)!;
        // DoEvents keeps the loop turning so the dialog can show and the timer can tick; the wait
        // gives up after 30 s.
        for (var until = DateTime.Now.AddSeconds(30); !task.IsCompleted && DateTime.Now < until;)
            Application.DoEvents();
        timer.Dispose();
        Assert.True(task.IsCompleted);

        // Walks every nested control, each parent before its own children, so a button inside
        // panels is still found.
        static IEnumerable<Control> Controls(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => Controls(c).Prepend(c));
    }

    [Fact]
    public void DownloadsFromTheMirrorAfterTheLicence()
    {
        Mirror.Ensure();
        var target = Target("");
        using var form = Open(target);
        Download(form, "DownloadDlss", "Accept and download");
        Assert.True(File.Exists(Path.Combine(Game(target), "nvngx_dlss.dll")), Field<Label>(form, "dlssNote").Text);
        // dlssNote names the file and its version, and settingsNote opens with the ready message.
        Assert.Contains("nvngx_dlss.dll 310.2.1.0 is in place", Field<Label>(form, "dlssNote").Text);
        Assert.StartsWith("NVIDIA DLSS 310.2.1.0 is ready.", Field<Label>(form, "settingsNote").Text);
        Download(form, "DownloadFrameGeneration", "Accept and download");
        // Every name in StreamlineRuntimeNames must land beside valteren.exe.
        Assert.All(NvidiaRuntimeInstaller.StreamlineRuntimeNames, name => Assert.True(File.Exists(Path.Combine(Game(target), name))));
        Assert.DoesNotContain("Missing next to valteren.exe", Field<Label>(form, "fgNote").Text);
        Assert.StartsWith("The NVIDIA frame-generation files are ready.", Field<Label>(form, "settingsNote").Text);
    }

    [Fact]
    public void ARefusedLicenceDownloadsNothing()
    {
        var target = Target("");
        using var form = Open(target);
        Download(form, "DownloadDlss", "Cancel");
        Download(form, "DownloadFrameGeneration", "Cancel");
        // After both refusals the game folder holds only the two files Target wrote.
        Assert.Equal(["valteren.exe", "valteren.ini"], Directory.GetFiles(Game(target)).Select(Path.GetFileName).OrderBy(n => n));
    }

    /// <summary>
    /// Only numbers above max are lowered to max: 100 becomes 48, 24 stays 24, and text or null
    /// pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData("100", 48, "48")]
    [InlineData("24", 48, "24")]
    [InlineData("many", 48, "many")]
    [InlineData(null, 48, null)]
    public void CapDetailSettingLowersOnlyNumbersAboveTheMaximum(string? value, int max, string? capped) =>
        Assert.Equal(capped, typeof(MainForm).GetMethod("CapDetailSetting", Any)!.Invoke(null, [value, max]));
}
