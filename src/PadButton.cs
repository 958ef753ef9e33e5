/*
 * A WinForms button that lets the user pick a controller button atom, either from a right-click
 * menu or by clicking and then pressing a button on a connected XInput pad. A click stores the
 * pad's current buttons and triggers as a baseline, then a 25 ms timer polls until something new
 * is pressed. Set stores the atom, stops polling and raises PadChosen. Escape, losing focus, a
 * second click or assigning Pad cancels the wait.
 */
using System.Runtime.InteropServices;

namespace VelreVex;

// Button for picking a pad button atom: click captures the next press on the controller, right-click picks from a menu.
internal class PadButton : RoundButton
{
    /// <summary>
    /// Feeds both the context menu and Words. Capture in Poll can never yield a paddle, because no
    /// paddle has a bit there, so paddles come only from the menu.
    /// </summary>
    public static readonly (string Atom, string Name)[] Pads =
    {
        ("south", "Bottom face button"), ("east", "Right face button"), ("west", "Left face button"),
        ("north", "Top face button"), ("l", "L / LB"), ("r", "R / RB"), ("zl", "ZL / LT"), ("zr", "ZR / RT"),
        ("lstick", "Left stick press"), ("rstick", "Right stick press"), ("start", "+ / Start"), ("back", "- / Back"),
        ("dpad_up", "D-pad up"), ("dpad_down", "D-pad down"), ("dpad_left", "D-pad left"), ("dpad_right", "D-pad right"),
        ("lpaddle1", "Left paddle 1"), ("rpaddle1", "Right paddle 1"), ("lpaddle2", "Left paddle 2"), ("rpaddle2", "Right paddle 2"),
    };

    /// <summary>
    /// Assigning here cancels any capture in progress but does not raise PadChosen.
    /// </summary>
    public string Pad { get => pad; set { pad = value; Stop(); } }

    public bool Capturing => waiting;
    public event EventHandler? PadChosen;
    string pad = "default";
    bool waiting;
    ushort startButtons;
    byte startLt, startRt;
    readonly System.Windows.Forms.Timer poll = new() { Interval = 25 };

    public PadButton()
    {
        Width = 170; Height = 42;
        Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F);
        Margin = new System.Windows.Forms.Padding(8, 4, 0, 4);

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Renderer = new DarkMenuRenderer();
        menu.ShowImageMargin = false;
        menu.BackColor = Theme.Field; menu.ForeColor = Theme.Text;
        menu.Items.Add("Default", null, (_, _) => Set("default"));
        menu.Items.Add("None", null, (_, _) => Set("none"));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        foreach (var (name, label) in Pads)
            menu.Items.Add(label, null, (_, _) => Set(name));
        ContextMenuStrip = menu;
        poll.Tick += (_, _) => Poll();
        UpdateText();
    }

    void Set(string p) { pad = p; Stop(); PadChosen?.Invoke(this, EventArgs.Empty); }
    void Stop() { waiting = false; poll.Stop(); UpdateText(); }
    void UpdateText()
    {
        Primary = waiting;
        Text = waiting ? "Press a button ..."
            : pad == "default" ? "Default" : pad == "none" ? "-" : Words(pad);
        Width = 170; Invalidate();
    }
    /// <summary>
    /// An unknown atom gives the default tuple, whose Name is null, so the atom itself is shown;
    /// for example, "foo" shows as "foo".
    /// </summary>
    public static string Words(string p) => Pads.FirstOrDefault(x => x.Atom == p).Name ?? p;

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (waiting) { Stop(); return; }
        // Read fails with no connected pad or without xinput1_4.dll, so only a hint is shown and
        // no capture starts.
        if (!Read(out var s)) { Text = "No Xbox-type pad: right-click"; Invalidate(); return; }
        // Buttons and triggers already held at the click form the baseline, so they do not count
        // as the choice.
        startButtons = s.buttons; startLt = s.lt; startRt = s.rt;
        waiting = true; UpdateText();
        Focus();   // so Esc can cancel
        poll.Start();
    }

    protected override void OnLostFocus(EventArgs e) { if (waiting) Stop(); base.OnLostFocus(e); }
    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        if (waiting && (keyData & System.Windows.Forms.Keys.KeyCode) == System.Windows.Forms.Keys.Escape)
        { Stop(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void Poll()
    {
        if (!waiting || !Read(out var s)) return;
        var pressed = (ushort)(s.buttons & ~startButtons);   // bits that went 0 -> 1 since the click
        // Released bits leave the baseline so a re-press counts: with south held at the click
        // (0x1000), a poll reading 0 clears the baseline, and a later 0x1000 becomes pressed.
        startButtons &= s.buttons;
        // If several bits appear in one tick, the first match in this order wins.
        foreach (var (bit, atom) in new[] { ((ushort)0x1000, "south"), ((ushort)0x2000, "east"), ((ushort)0x4000, "west"), ((ushort)0x8000, "north"),
            ((ushort)0x0100, "l"), ((ushort)0x0200, "r"), ((ushort)0x0040, "lstick"), ((ushort)0x0080, "rstick"), ((ushort)0x0010, "start"),
            ((ushort)0x0020, "back"), ((ushort)0x0001, "dpad_up"), ((ushort)0x0002, "dpad_down"), ((ushort)0x0004, "dpad_left"), ((ushort)0x0008, "dpad_right") })
            if ((pressed & bit) != 0) { Set(atom); return; }
        // A trigger counts above 128 of 255, but only if it was not already past that at the
        // click.
        if (s.lt > 128 && startLt <= 128) { Set("zl"); return; }
        if (s.rt > 128 && startRt <= 128) { Set("zr"); return; }
        // Once a held trigger drops back, its baseline resets so that pulling it again registers.
        if (s.lt <= 128) startLt = 0; if (s.rt <= 128) startRt = 0;
    }

    /// <summary>
    /// Sequential layout matches the native state record: the packet number, then the gamepad
    /// fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct XState { public uint packet; public ushort buttons; public byte lt, rt; public short lx, ly, rx, ry; }
    [DllImport("xinput1_4.dll")] static extern int XInputGetState(int user, out XState s);
    static bool Read(out XState s)
    {
        s = default;
        // Tries user slots 0 to 3 and keeps the state of the first slot returning 0, which means
        // success.
        try { for (int i = 0; i < 4; i++) if (XInputGetState(i, out s) == 0) return true; }
        catch (DllNotFoundException) { }
        return false;
    }
}
