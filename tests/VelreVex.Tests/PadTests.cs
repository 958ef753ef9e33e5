using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The pad's presses as PollPad hands them on, to the sidebar, a page or an open menu.</summary>
public class PadTests
{
    [Fact]
    public void SidebarAndPageFollowThePad()
    {
        using var form = Open("Setup");
        var details = Get<CheckBox>(form, "details");
        // Through the stand-in controller: released once to arm, then Down.
        var pad = Path.Combine(Launcher.TempFolder(), "pad");
        Environment.SetEnvironmentVariable("VELREVEX_PAD", pad);
        foreach (var buttons in new[] { 0, Pad.Down, 0 })
        {
            File.WriteAllText(pad, $"{buttons} 0 0 0 0");
            Call(form, "PollPad");
        }
        Environment.SetEnvironmentVariable("VELREVEX_PAD", null);
        Assert.Equal("Settings", Get<string>(form, "currentPage"));
        Assert.True(Nav(form, "Settings").PadCursor);
        Press(form, "PadInSidebar", Pad.Up);
        Press(form, "PadInSidebar", Pad.A);
        Assert.True(Get<bool>(form, "padInPage") && Get<Control>(form, "padBack").Visible && !Nav(form, "Setup").PadCursor);
        Assert.Same(Get<TextBox>(form, "baseBox"), Focused(form));
        // Right stays in the row, Down goes to the next one.
        Press(form, "PadInPage", Pad.Right);
        Assert.Equal((true, "Browse…"), (Focused(form) is Button, Focused(form)!.Text));
        int top = Focused(form)!.RectangleToScreen(default).Y;
        Press(form, "PadInPage", Pad.Down);
        Assert.True(Focused(form)!.RectangleToScreen(default).Y > top);
        for (int i = 0; i < 10 && Focused(form) != details; i++)
            Press(form, "PadInPage", Pad.Down);
        Press(form, "PadInPage", Pad.A);
        Assert.True(details.Checked);
        // B leaves for the sidebar; entering again finds the focus where it was.
        Press(form, "PadInPage", Pad.B);
        Assert.True(!Get<bool>(form, "padInPage") && !Get<Control>(form, "padBack").Visible && Nav(form, "Setup").PadCursor && !details.Focused);
        Press(form, "PadInSidebar", Pad.Right);
        Assert.Same(details, Focused(form));
        // A press of the mouse's button hands control back to the mouse.
        var click = Message.Create(details.Handle, 0x0201, IntPtr.Zero, IntPtr.Zero);
        Get<IMessageFilter>(form, "padMouse").PreFilterMessage(ref click);
        Assert.True(!Pad.Active && !Get<Control>(form, "padBack").Visible);
    }

    [Fact]
    public void PadSetsValuesAndChoosesFromAMenu()
    {
        var target = Launcher.TempFolder();
        Directory.CreateDirectory(Path.GetDirectoryName(Builder.Exe(target))!);
        File.WriteAllText(Builder.Exe(target), "");
        using var form = Open("Controls");
        Get<TextBox>(form, "targetBox").Text = target;
        Call(form, "LoadControls");
        Press(form, "PadInSidebar", Pad.A);
        var layout = Get<ComboBox>(form, "padLayout");
        Assert.Same(layout, Focused(form));
        Press(form, "PadInPage", Pad.Right);
        Assert.Equal(1, layout.SelectedIndex);
        Press(form, "PadInPage", Pad.Down);
        var deadzone = Get<TrackBar>(form, "deadzone");
        Assert.Same(deadzone, Focused(form));
        Press(form, "PadInPage", Pad.Left);
        Assert.Equal(7, deadzone.Value);
        // A pad button's menu: Down past Default, None and the separator, A chooses; B closes it unchanged.
        var button = Get<PadButton?[]>(form, "padButtons").First(b => b != null)!;
        button.Focus();
        Cursor.Position = Point.Empty; // a pointer over the opening menu would pick its item too
        Press(form, "PadInPage", Pad.A);
        Assert.True(Get<ContextMenuStrip>(form, "padMenu") is { Visible: true } menu && menu == button.ContextMenuStrip);
        for (int i = 0; i < 3; i++)
            Press(form, "PadInMenu", Pad.Down);
        Press(form, "PadInMenu", Pad.A);
        Assert.Equal(("east", false, null), (button.Pad, button.ContextMenuStrip!.Visible, Get<ContextMenuStrip?>(form, "padMenu")));
        Press(form, "PadInPage", Pad.A);
        Press(form, "PadInMenu", Pad.Down);
        Press(form, "PadInMenu", Pad.B);
        Assert.Equal(("east", false), (button.Pad, button.ContextMenuStrip.Visible));
        // Clicked, it takes the next button pressed on the stand-in controller.
        var pad = Path.Combine(target, "pad");
        File.WriteAllText(pad, "0 0 0 0 0");
        Environment.SetEnvironmentVariable("VELREVEX_PAD", pad);
        button.PerformClick();
        File.WriteAllText(pad, $"{Pad.X} 0 0 0 0");
        typeof(PadButton).GetMethod("Poll", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, []);
        Environment.SetEnvironmentVariable("VELREVEX_PAD", null);
        Assert.Equal(("west", false), (button.Pad, button.Capturing));
        Directory.Delete(target, true);
    }

    /// <summary>A shown window on that page, its settings read from an empty home.</summary>
    static MainForm Open(string page)
    {
        var home = Launcher.TempFolder();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        var form = new MainForm(false, page);
        form.Show();
        typeof(MainForm).GetMethod("Show", BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(string)], null)!.Invoke(form, [page]);
        Application.DoEvents();
        return form;
    }

    static void Press(MainForm form, string handler, ushort pressed)
    {
        typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [pressed]);
        Application.DoEvents();
    }

    static Control? Focused(MainForm form) => (Control?)typeof(MainForm).GetMethod("PadFocus", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, []);

    static NavButton Nav(MainForm form, string page) => Get<Dictionary<string, (NavButton nav, Control page)>>(form, "pages")[page].nav;

    static T Get<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    static void Call(MainForm form, string name) => typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, []);
}
