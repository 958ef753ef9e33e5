/*
 * Provides dark-styled Windows Forms controls for settings screens: a theme switch for native
 * scrollbars, a drop-down list whose closed face is painted by hand, a key-binding button, a menu
 * renderer and a slider with a focus ring. RoundCombo sends WM_PAINT and WM_PRINTCLIENT to a face
 * painter that draws into a bitmap first, while the open list's rows come through OnDrawItem.
 * KeyButton runs a small capture cycle: a click sets waiting, the next mapped key or mouse button
 * becomes a snake_case name, and Set stores it and raises KeyChosen. Esc or a loss of focus ends
 * capture and keeps the old binding. All colours come from Theme, and the accent focus styling
 * appears only while Pad.Active is true.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelreVex;

/// <summary>
/// Applies a visual theme to a control's native window, which covers the scrollbars the control
/// draws itself.
/// </summary>
static class DarkScroll
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(System.IntPtr hwnd, string app, string idList);

    // Swaps a control's native scrollbar(s) for the dark-palette variant so
    // they match the launcher's Theme instead of the system's bright default.
    public static void Apply(Control c)
    {
        // A control has no window handle until it is created, so the call is deferred to
        // HandleCreated until a handle exists. RoundCombo calls Apply from OnHandleCreated, so
        // every handle it gets is themed.
        if (c.IsHandleCreated) SetWindowTheme(c.Handle, "DarkMode_Explorer", null);
        else c.HandleCreated += (_, _) => SetWindowTheme(c.Handle, "DarkMode_Explorer", null);
    }
}

/// <summary>
/// A drop-down list with a rounded, hover- and focus-aware closed face and dark list rows.
/// </summary>
class RoundCombo : ComboBox
{
    /// <summary>
    /// True while the pointer is over the control; PaintFace uses it to pick the hover fill.
    /// </summary>
    private bool hover;

    public RoundCombo()
    {
        // OwnerDrawFixed makes the list rows come through OnDrawItem at the fixed ItemHeight of
        // 34. DropDownList removes the editable text box, so the whole closed face can be painted
        // by PaintFace.
        DrawMode = DrawMode.OwnerDrawFixed;
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        ItemHeight = 34;
        BackColor = Theme.Field;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10f);
        Cursor = Cursors.Hand;
        MaxDropDownItems = 14;
    }

    protected override void OnHandleCreated(System.EventArgs e)
    {
        base.OnHandleCreated(e);
        DarkScroll.Apply(this);
    }

    /// <summary>
    /// Each of these overrides only calls Invalidate, because PaintFace reads hover, focus,
    /// selection, Enabled and DroppedDown, and the face must be repainted whenever one of them
    /// changes.
    /// </summary>
    protected override void OnMouseEnter(System.EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }

    protected override void OnMouseLeave(System.EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnGotFocus(System.EventArgs e) { Invalidate(); base.OnGotFocus(e); }

    protected override void OnLostFocus(System.EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnSelectedIndexChanged(System.EventArgs e) { Invalidate(); base.OnSelectedIndexChanged(e); }

    protected override void OnEnabledChanged(System.EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnDropDownClosed(System.EventArgs e) { Invalidate(); base.OnDropDownClosed(e); }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // A negative index means there is no item to draw, for example when the list is empty.
        if (e.Index < 0) return;
        if ((e.State & DrawItemState.ComboBoxEdit) != 0) return; // closed face: drawn via WM_PAINT

        // Selected rows get a Theme.Mix of Accent and Field; all other rows get plain Field.
        using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Mix(Theme.Accent, Theme.Field, 0.35f) : Theme.Field))
            e.Graphics.FillRectangle(bg, e.Bounds);

        // The text is inset 8 pixels from the left, and long item text is cut with an ellipsis
        // rather than wrapping.
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font,
            new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height),
            Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    // The closed face is painted by us on WM_PAINT: built in a memory bitmap
    // and blitted in one go, so the native face never shows through.

    [DllImport("user32.dll")]
    private static extern System.IntPtr BeginPaint(System.IntPtr hwnd, out PAINTSTRUCT ps);

    [DllImport("user32.dll")]
    private static extern bool EndPaint(System.IntPtr hwnd, ref PAINTSTRUCT ps);

    /// <summary>
    /// The fields follow the Win32 PAINTSTRUCT layout in order, so the sequential layout and the 32
    /// reserved bytes must stay as they are. Only hdc is read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PAINTSTRUCT
    {
        public System.IntPtr hdc;
        public int fErase;
        public int l, t, r, b;
        public int fRestore;
        public int fIncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] reserved;
    }

    private const int WM_PAINT = 0x000F;
    private const int WM_ERASEBKGND = 0x0014;
    private const int WM_PRINTCLIENT = 0x0318;

    protected override void WndProc(ref Message m)
    {
        // Returning nonzero without erasing stops the background from being cleared before
        // PaintFace covers it, which would show as a flash.
        if (m.Msg == WM_ERASEBKGND)
        {
            m.Result = (System.IntPtr)1; // we paint the whole client ourselves
            return;
        }

        // When closed, BeginPaint and EndPaint mark the update region as painted, so the native
        // face is never drawn. EndPaint runs in finally so the region is validated even if
        // painting throws.
        // Mono gives no Win32 device context: there the face is painted by the paint-over path below.
        if (m.Msg == WM_PAINT && !DroppedDown && !Compat.Mono)
        {
            PAINTSTRUCT ps;
            BeginPaint(Handle, out ps);
            try { using (var gfx = Graphics.FromHdc(ps.hdc)) PaintBuffered(gfx); }
            finally { EndPaint(Handle, ref ps); }
            m.Result = System.IntPtr.Zero;
            return;
        }
        // For WM_PRINTCLIENT, WParam carries the device context to print into, so the same face is
        // drawn there.
        if (m.Msg == WM_PRINTCLIENT && !Compat.Mono)
        {
            using (var gfx = Graphics.FromHdc(m.WParam))
            { PaintBuffered(gfx); m.Result = System.IntPtr.Zero; }
            return;
        }

        // While the list is dropped down, the native painting runs first. The custom face is then
        // drawn over it through a window Graphics.
        base.WndProc(ref m);
        if (m.Msg == WM_PAINT)
        {
            using (var gfx = Graphics.FromHwnd(Handle))
                PaintBuffered(gfx);
        }
    }

    // Renders the face into an offscreen bitmap, then blits it in one go.
    private void PaintBuffered(Graphics target)
    {
        // A zero-sized control would make the Bitmap constructor throw, so painting is skipped.
        if (Width <= 0 || Height <= 0) return;
        using (var bmp = new Bitmap(Width, Height))
        {
            using (var gfx = Graphics.FromImage(bmp))
                PaintFace(gfx);
            target.DrawImageUnscaled(bmp, 0, 0);
        }
    }

    private void PaintFace(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The rectangle is one pixel smaller than the control, so the 1 px border fits inside the
        // bitmap on its right and bottom edges.
        var full = new RectangleF(0, 0, Width - 1, Height - 1);
        // Clearing to the parent's colour makes the corners outside the rounded path match the
        // container. Theme.Card is used when there is no parent.
        g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
        using (var path = Theme.Rounded(full, 8))
        {
            using (var fill = new SolidBrush(!Enabled ? Theme.Mix(Theme.Field, Theme.Back, 0.4f) : hover ? Theme.Mix(Theme.Field, Theme.Border, 0.5f) : Theme.Field))
                g.FillPath(fill, path);
            // The border is chosen in priority order. When focused and Pad.Active is true, it is
            // Accent2 at 2 px. When focused or dropped down, it is Accent at 1 px. Otherwise it is
            // Border at 1 px.
            var accent = Focused && Pad.Active ? Theme.Accent2 : Focused || DroppedDown ? Theme.Accent : Theme.Border;
            using (var border = new Pen(accent, Focused && Pad.Active ? 2 : 1))
                g.DrawPath(border, path);
        }

        // With no selection (SelectedIndex -1), the face shows no text.
        string text = SelectedIndex >= 0 ? GetItemText(Items[SelectedIndex]) ?? "" : "";
        // The text box runs from x=10 and is 40 px narrower than the control, which keeps it clear
        // of the chevron. For example, with Width 200 the text ends at x=170.
        TextRenderer.DrawText(g, text, Font,
            new Rectangle(10, 0, Width - 40, Height), Enabled ? Theme.Text : Theme.Muted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        // The chevron is a V 10 px wide and 5 px tall, centred 18 px from the right edge. With
        // Width 200 and Height 34, its points are (177,14.5), (182,19.5) and (187,14.5).
        float cx = Width - 18, cy = Height / 2f;
        using var chev = new Pen(Enabled ? Theme.Muted : Theme.Border, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLines(chev, new[] { new PointF(cx - 5, cy - 2.5f), new PointF(cx, cy + 2.5f), new PointF(cx + 5, cy - 2.5f) });
    }
}

// Button for one rebindable keyboard/mouse-side key
class KeyButton : RoundButton
{
    /// <summary>
    /// True from the click that starts a capture until a key is stored, Esc is pressed or focus is
    /// lost.
    /// </summary>
    private bool waiting;
    /// <summary>Set by a right press that a capture takes, so its release opens no menu.</summary>
    private bool skipMenu;
    /// <summary>
    /// This is the name that "default" resolves to. It is shown on the button and in the menu's
    /// Default item.
    /// </summary>
    private readonly string defaultKey;

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vk);
    /// <summary>
    /// GetKeyState sets the high bit of its result while the key is held. This reads the live state
    /// at the moment of the call.
    /// </summary>
    private static bool Down(int vk) => (GetKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Lets the owning window see that a capture is running.
    /// </summary>
    public bool Capturing => waiting;

    public void CancelCapture() { waiting = false; UpdateText(); }

    // Key names are kept in snake_case (e.g. "rshift") and shown friendly.
    // The button always records the SPECIFIC key pressed. A way back to the
    // default and to disabled sits in the right-click menu, since those are
    // per-key choices rather than part of the capture.
    private string key = "default";

    /// <summary>
    /// The context menu is built once per button. Its Default item shows the resolved default name,
    /// and both items go through Set, so KeyChosen fires for them just as it does for a capture.
    /// </summary>
    public KeyButton(string defaultKey)
    {
        this.defaultKey = defaultKey;
        Width = 150;
        Height = 42;
        Font = new Font("Segoe UI Semibold", 9.5f);
        Margin = new Padding(0, 4, 0, 4);
        var menu = new ContextMenuStrip
        {
            Renderer = new DarkMenuRenderer(),
            ShowImageMargin = false,
            BackColor = Theme.Field,
            ForeColor = Theme.Text,
        };
        menu.Items.Add("Default (" + Pretty(defaultKey) + ")", null, (_, _) => Set("default"));
        menu.Items.Add("None", null, (_, _) => Set("none"));
        menu.Opening += (_, e) => { e.Cancel = skipMenu; skipMenu = false; };
        ContextMenuStrip = menu;
        UpdateText();
    }

    /// <summary>
    /// Holds a snake_case name, or one of the special values "default" and "none".
    /// </summary>
    public string Key
    {
        get => key;
        // Assigning Key directly also ends any capture. Unlike Set, it does not raise KeyChosen,
        // so loading saved bindings does not trigger conflict checks.
        set { key = value; waiting = false; UpdateText(); }
    }

    // Fired on any change (capture, right-click default/none), so the main
    // window can detect rebinding conflicts as they happen
    public event System.EventHandler KeyChosen;

    /// <summary>
    /// Every user-made change goes through here, so the event always fires after the new key is
    /// stored and shown.
    /// </summary>
    private void Set(string k)
    {
        Key = k;
        KeyChosen?.Invoke(this, System.EventArgs.Empty);
    }

    private void UpdateText()
    {
        Primary = waiting; // highlighted while capturing, as a "we're listening" hint
        // Examples of the text shown: "default" with defaultKey "rshift" shows "Right Shift",
        // "none" shows "-", and "num_add" shows "Num add".
        Text = waiting ? "Press a key ..." : (key == "default" ? Pretty(defaultKey) : key == "none" ? "-" : Pretty(key));
        Width = 150; // room for the longest capture prompt without clipping
        Invalidate();
    }

    protected override void OnClick(System.EventArgs e)
    {
        base.OnClick(e);
        // A second click while capturing does not restart the capture. The OnMouseDown override
        // has already handled that button.
        if (waiting) return; // already capturing; the next key/click is captured as the binding
        waiting = true;
        UpdateText();
        // Focus is taken so that the following keystrokes reach ProcessCmdKey on this button.
        Focus();
    }

    protected override void OnLostFocus(System.EventArgs e)
    {
        // Moving focus away cancels the capture and keeps the previous binding.
        if (waiting) { waiting = false; UpdateText(); }
        base.OnLostFocus(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        skipMenu = waiting && e.Button == MouseButtons.Right;
        // While capturing, mouse buttons count as bindable keys too
        if (waiting)
        {
            // Only the five standard buttons map to names. Any other button gives null, and the
            // press falls through to normal handling.
            string k = e.Button switch
            {
                var b when b == MouseButtons.Left => "mouse_l",
                var b when b == MouseButtons.Right => "mouse_r",
                var b when b == MouseButtons.Middle => "mouse_m",
                var b when b == MouseButtons.XButton1 => "mouse_x1",
                var b when b == MouseButtons.XButton2 => "mouse_x2",
                _ => null,
            };
            // Returning before the base call stops a captured click from being handled as an
            // ordinary mouse press.
            if (k != null) { Set(k); return; }
        }
        base.OnMouseDown(e);
    }

    protected override bool IsInputKey(Keys keyData) => waiting || base.IsInputKey(keyData); // let Enter/Esc reach us

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Outside a capture, keys behave normally, so Tab and Enter keep their usual form
        // behaviour.
        if (!waiting) return base.ProcessCmdKey(ref msg, keyData);

        // Masking with KeyCode drops the modifier flags. Ctrl+G therefore records "g" and not a
        // combination.
        var k = keyData & Keys.KeyCode;
        if (k == Keys.Escape)
        {
            // Esc cancels the capture (previous binding kept). Default and
            // disabled are chosen from the right-click menu instead.
            waiting = false;
            UpdateText();
            return true;
        }

        string name = KeyName(k);
        if (name != null) Set(name);
        // Every key is consumed while capturing, even one with no name. An unnamed key leaves the
        // capture running, and the button keeps waiting for a key it can name.
        return true;
    }

    /// <summary>
    /// Maps a key code to its stored snake_case name, or null when the key has no name in the
    /// table.
    /// </summary>
    private static string KeyName(Keys k)
    {
        // Letters and digits are worked out from their offset: Keys.G is 6 past Keys.A, giving
        // "g", and Keys.D7 gives "7". NumPad3 becomes "num3", which Pretty shows as "Num 3".
        if (k >= Keys.A && k <= Keys.Z) return ((char)('a' + (k - Keys.A))).ToString();
        if (k >= Keys.D0 && k <= Keys.D9) return ((char)('0' + (k - Keys.D0))).ToString();
        if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "num" + (k - Keys.NumPad0);
        return k switch
        {
            Keys.Space => "space",
            Keys.Tab => "tab",
            Keys.Up => "up",
            Keys.Down => "down",
            Keys.Left => "left",
            Keys.Right => "right",
            // Modifiers: record which side is held, so a binding
            // distinguishes left from right.
            Keys.ShiftKey or Keys.LShiftKey or Keys.RShiftKey => Down(0xA1) ? "rshift" : "lshift",
            Keys.ControlKey or Keys.LControlKey or Keys.RControlKey => Down(0xA3) ? "rctrl" : "lctrl",
            Keys.Menu or Keys.LMenu => "lalt",
            Keys.Enter => "enter",
            Keys.Back => "backspace",
            Keys.CapsLock => "capslock",
            Keys.Insert => "insert",
            Keys.Delete => "delete",
            Keys.Home => "home",
            Keys.End => "end",
            Keys.PageUp => "pageup",
            Keys.PageDown => "pagedown",
            Keys.F2 => "f2",
            Keys.F3 => "f3",
            Keys.F4 => "f4",
            Keys.F5 => "f5",
            Keys.F6 => "f6",
            Keys.F7 => "f7",
            Keys.F9 => "f9",
            Keys.F12 => "f12",
            Keys.Add => "num_add",
            Keys.Subtract => "num_sub",
            Keys.Multiply => "num_mul",
            Keys.Divide => "num_div",
            Keys.Decimal => "num_decimal",
            Keys.OemMinus => "minus",
            Keys.Oemplus => "equals",
            Keys.OemOpenBrackets => "lbracket",
            Keys.OemCloseBrackets => "rbracket",
            Keys.OemSemicolon => "semicolon",
            Keys.OemQuotes => "apostrophe",
            Keys.Oemcomma => "comma",
            Keys.OemPeriod => "period",
            Keys.OemQuestion => "slash",
            Keys.OemPipe or Keys.OemBackslash => "backslash",
            Keys.Oemtilde => "grave",
            _ => null,
        };
    }

    // Snake_case key name -> the friendly label used in this app, so binding
    // buttons show "Right Shift" rather than "rshift".
    public static string Pretty(string k) => k switch
    {
        "mouse_l" => "Left mouse",
        "mouse_r" => "Right mouse",
        "mouse_m" => "Middle mouse",
        "mouse_x1" => "Mouse 4",
        "mouse_x2" => "Mouse 5",
        "capslock" => "Caps Lock",
        "pagedown" => "Page Down",
        "lshift" => "Left Shift",
        "rshift" => "Right Shift",
        "pageup" => "Page Up",
        "lctrl" => "Left Ctrl",
        "rctrl" => "Right Ctrl",
        "space" => "Space",
        "enter" => "Enter",
        "lalt" => "Alt",
        "tab" => "Tab",
        "backspace" => "Backspace",
        "up" => "Up",
        "down" => "Down",
        "left" => "Left",
        "right" => "Right",
        _ when k.StartsWith("num") && k.Length == 4 => "Num " + k[3],
        _ when k.StartsWith("num_") => "Num " + k[4..],
        _ when k.Length == 1 => k.ToUpperInvariant(),
        _ when k.StartsWith('f') && k.Length <= 3 => k.ToUpperInvariant(),
        _ => char.ToUpperInvariant(k[0]) + k[1..],
    };
}

// Dark dropdown-menu renderer (context menus/strips), usable anywhere in the launcher
class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// All menu colours come from the DarkColors table. RoundedEdges only sets how the base
    /// renderer draws corners.
    /// </summary>
    public DarkMenuRenderer() : base(new DarkColors()) { RoundedEdges = true; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // The text colour is forced to Theme.Text for every item, whatever its state, so the base
        // renderer's default text colours never show on the dark background.
        e.TextColor = Theme.Text;
        base.OnRenderItemText(e);
    }

    /// <summary>
    /// Supplies the overridden colours. Any colour not overridden here keeps the
    /// professional-renderer default.
    /// </summary>
    private class DarkColors : ProfessionalColorTable
    {
        public override Color MenuItemSelected => Theme.Mix(Theme.Accent, Theme.Field, 0.35f);
        public override Color MenuItemBorder => Theme.Accent;
        public override Color MenuBorder => Theme.Border;
        public override Color ToolStripDropDownBackground => Theme.Field;
        /// <summary>
        /// The image-margin gradient is flat Field in all three stops, so menus that show an image
        /// margin blend it into the background.
        /// </summary>
        public override Color ImageMarginGradientBegin => Theme.Field;
        public override Color ImageMarginGradientMiddle => Theme.Field;
        public override Color ImageMarginGradientEnd => Theme.Field;
    }
}

// Native TrackBar, traced with a rounded accent ring while keyboard-focused.
class FocusSlider : TrackBar
{
    /// <summary>
    /// Invalidate forces a new WM_PAINT so that the ring appears on focus and disappears when focus
    /// leaves.
    /// </summary>
    protected override void OnGotFocus(System.EventArgs e) { base.OnGotFocus(e); Invalidate(); }

    protected override void OnLostFocus(System.EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    // The ring is painted over the native surface after each paint
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // The ring is drawn only after a paint message, while focused, while Pad.Active is true
        // and when the control is at least 4 px in each direction. The size check keeps the ring's
        // inset rectangle from having a zero or negative size.
        if (m.Msg != 0xF || !Focused || !Pad.Active || Width < 4 || Height < 4) return; // WM_PAINT
        using (var gfx = Graphics.FromHwnd(Handle))
        {
            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            // The path is inset by 1 px and shrunk by 3 px, so the whole 2 px pen stays inside the
            // client area.
            using (var path = Theme.Rounded(new RectangleF(1, 1, Width - 3, Height - 3), 8))
            using (var ring = new Pen(Theme.Accent2, 2))
                gfx.DrawPath(ring, path);
        }
    }
}
