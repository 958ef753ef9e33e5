using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The pad driving the window through the stand-in controller's state file.</summary>
public class PadTests
{
    [Fact]
    public void Probe()
    {
        var home = Launcher.TempFolder();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        var state = Path.Combine(home, "pad");
        Environment.SetEnvironmentVariable("VELREVEX_PAD", state);
        using var form = new MainForm(false, "Controls");
        form.Show();
        for (int i = 0; i < 50 && Form.ActiveForm != form; i++) { form.Activate(); Application.DoEvents(); Thread.Sleep(20); }
        var log = new List<string>();
        log.Add($"active {Form.ActiveForm == form}");
        void Poll(int buttons) { if (buttons != 0) Call(form, Get(form, "padMenu") is ContextMenuStrip { Visible: true } ? "PadInMenu" : (bool)Get(form, "padInPage")! ? "PadInPage" : "PadInSidebar", (ushort)buttons); }
        void Press(int buttons) { Poll(buttons); Poll(0); Application.DoEvents(); log.Add($"{buttons}: inPage {Get(form, "padInPage")} focus {Focus(form)}"); }
        Poll(0);
        Press(Pad.A);
        Press(Pad.Down); Press(Pad.Down); Press(Pad.Down); Press(Pad.A); Press(Pad.Down); Press(Pad.Down); Press(Pad.Down); Press(Pad.Down); Press(Pad.Right); Press(Pad.Down);
        Press(Pad.Right);
        Press(Pad.A);
        log.Add($"menu {Get(form, "padMenu")} {(Get(form, "padMenu") as ContextMenuStrip)?.Visible}");
        Press(Pad.Down); Press(Pad.Down);
        Press(Pad.A);
        Press(Pad.B);
        Press(Pad.A);
        File.Delete(state);
        Assert.Fail(string.Join("\n", log));
    }

    static string Focus(MainForm form)
    {
        var c = (Control?)Call(form, "PadFocus");
        return c == null ? "null" : $"{c.GetType().Name} '{c.Text}' {c.Focused} {(c is CheckBox b ? b.Checked : "")} {(c is TrackBar t ? t.Value : "")}";
    }

    static object? Call(MainForm form, string name, params object[] args) => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);
    static object? Get(MainForm form, string name) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);
}
