/*
 * Drives MainForm's Controls page through reflection on its private fields and methods, checking
 * that a key binding and the mouse sensitivity written to the game's ini are read back by a fresh
 * window. It also checks that the defaultKeys button resets the binding. Each window comes from
 * Open, which points targetBox at a temporary target and calls LoadControls before the test edits
 * controls and calls SaveControls.
 */
using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The Controls page against the built game's valteren.ini.</summary>
public class ControlsTests
{
    [Fact]
    public void BindingsAndOptionsSurviveARestart()
    {
        var target = Path.Combine(Path.GetTempPath(), "velrevex-controls-" + Guid.NewGuid().ToString("N"));
        // The page is loaded against a target holding a game exe, which here is an empty file.
        Directory.CreateDirectory(Path.GetDirectoryName(Builder.Exe(target))!);
        File.WriteAllText(Builder.Exe(target), "");
        // Actions is a static field, read with a null form, and the entry whose file is "A" gives
        // the index of its key button.
        var a = Array.FindIndex(Get<(string file, string, string)[]>(null, "Actions"), x => x.file == "A");
        using (var form = Open(target))
        {
            Get<KeyButton[]>(form, "keyButtons")[a].Key = "g";
            Get<TrackBar>(form, "mouseSens").Value = 25;
            Call(form, "SaveControls");
        }
        Assert.Contains("bind_a = key:g, pad:default", File.ReadAllLines(Builder.Ini(target)));
        // The trackbar keeps tenths, so the value 25 is written as 2.5.
        Assert.Contains("mouse_sens = 2.5", File.ReadAllLines(Builder.Ini(target)));
        using (var form = Open(target))
        {
            Assert.Equal("g", Get<KeyButton[]>(form, "keyButtons")[a].Key);
            Assert.Equal(25, Get<TrackBar>(form, "mouseSens").Value);
            // Invoking the protected OnClick runs the button's Click handlers without a mouse.
            typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(Get<Button>(form, "defaultKeys"), [EventArgs.Empty]);
            Call(form, "SaveControls");
        }
        Assert.Contains("bind_a = key:default, pad:default", File.ReadAllLines(Builder.Ini(target)));
        Directory.Delete(target, true);
    }

    /// <summary>A window on the target with its Controls page loaded, as opening the page does.</summary>
    static MainForm Open(string target)
    {
        var form = new MainForm(false);
        Get<TextBox>(form, "targetBox").Text = target;
        Call(form, "LoadControls");
        return form;
    }

    /// <summary>
    /// The Static flag lets a null form read static fields such as Actions.
    /// </summary>
    static T Get<T>(MainForm? form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.GetValue(form)!;

    static void Call(MainForm form, string name) =>
        typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, []);
}
