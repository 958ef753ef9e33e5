/*
 * Gamepad navigation, behind PollPad. The pad is either in the sidebar, where the directions move
 * between tabs and A or Right enters the shown page, or in a page (padInPage), where the directions
 * move the focus between the page's controls by where they sit, A acts on the focused one, Left and
 * Right change a list's or slider's value, and B goes back to the sidebar keeping the page's focus
 * in padLastFocus. A pad button's menu opens as padMenu, where the directions move and A chooses.
 */
namespace VelreVex;

internal partial class MainForm
{
    /// <summary>The program's front window. Mono sets Form.ActiveForm only through a window manager,
    /// which a bare Xvfb display lacks; there the window holding the focus is the front one.</summary>
    new static Form? ActiveForm => Form.ActiveForm ?? (Compat.Mono
        ? Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.ContainsFocus) : null);

    /// <summary>The control the focus sits on, inside any nested container: the one the pad works.</summary>
    Control? PadFocus()
    {
        Control? focus = ActiveControl;
        while (focus is ContainerControl { ActiveControl: { } inner })
            focus = inner;
        return focus;
    }

    /// <summary>Shows where the pad is: the cursor on the current tab while the sidebar has it, the
    /// back hint while a page has it.</summary>
    void PadMarkSidebar()
    {
        foreach (var (name, (nav, _)) in pages)
        {
            nav.PadCursor = !padInPage && name == currentPage;
            nav.Invalidate();
        }
        padBack.Visible = padInPage;
    }

    /// <summary>An open menu: Up and Down move between its items, A chooses one, B closes it.</summary>
    void PadInMenu(ushort pressed)
    {
        var menu = padMenu!;
        var items = menu.Items.OfType<ToolStripMenuItem>().Where(item => item.Enabled && item.Available).ToList();
        int at = items.FindIndex(item => item.Selected);
        if ((pressed & (Pad.Up | Pad.Down)) != 0 && items.Count > 0)
            items[Math.Clamp(at + ((pressed & Pad.Down) != 0 ? 1 : -1), 0, items.Count - 1)].Select();
        else if ((pressed & (Pad.A | Pad.B)) != 0)
        {
            var owner = menu.SourceControl;
            menu.Close();
            padMenu = null;
            // The choice runs once the menu is shut, as a click on it would; the focus returns to its button.
            if ((pressed & Pad.A) != 0 && at >= 0)
                items[at].PerformClick();
            owner?.Focus();
        }
    }

    /// <summary>A page has the pad: the focus moves, A acts on it, B leaves for the sidebar.</summary>
    void PadInPage(ushort pressed)
    {
        Control page = pages[currentPage].page;
        var controls = PadControls(page);
        Control? focus = PadFocus();
        if ((pressed & Pad.B) != 0)
        {
            // The page keeps its place for the next visit; the window's focus moves to its sidebar
            // button, which draws none, so no ring shows in the page.
            if (focus != null && controls.Contains(focus))
                padLastFocus[currentPage] = focus;
            padInPage = false;
            pages[currentPage].nav.Focus();
            PadMarkSidebar();
            return;
        }
        if (focus == null || !controls.Contains(focus))
        {
            // Nothing of this page has the focus (another tab was shown, or the control went away):
            // the press only puts it back where it was, or on the first control.
            PadFocusOn(page, padLastFocus.TryGetValue(currentPage, out var last) && controls.Contains(last) ? last : controls.FirstOrDefault());
            return;
        }
        if ((pressed & Pad.A) != 0)
        {
            if (focus is PadButton { ContextMenuStrip: { } menu })
            {
                padMenu = menu;
                menu.Show(focus, new Point(0, focus.Height));
                menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault()?.Select();
            }
            else if (focus is not (ComboBox or TrackBar or TextBox))
                InvokeOnClick(focus, EventArgs.Empty); // the click's own path: a button's handler, a box's or toggle's flip, a key capture
            return;
        }
        // Left and Right change a list's or slider's value; otherwise the directions move the focus.
        int step = (pressed & Pad.Right) != 0 ? 1 : (pressed & Pad.Left) != 0 ? -1 : 0;
        if (step != 0 && focus is ComboBox combo)
        {
            if (combo.Items.Count > 0)
                combo.SelectedIndex = Math.Clamp(combo.SelectedIndex + step, 0, combo.Items.Count - 1);
            return;
        }
        if (step != 0 && focus is TrackBar slider)
        {
            slider.Value = Math.Clamp(slider.Value + step * slider.SmallChange, slider.Minimum, slider.Maximum);
            return;
        }
        ushort direction = (ushort)(pressed & (Pad.Up | Pad.Down | Pad.Left | Pad.Right));
        if (direction != 0)
            PadFocusOn(page, PadNext(focus, controls, direction));
    }

    /// <summary>The sidebar has the pad: Up and Down show the tab above or below, A or Right enters the page.</summary>
    void PadInSidebar(ushort pressed)
    {
        if ((pressed & (Pad.Up | Pad.Down)) != 0)
        {
            int next = Math.Clamp(padIndex + ((pressed & Pad.Down) != 0 ? 1 : -1), 0, padTabs.Count - 1);
            if (next != padIndex)
                Show(padTabs[next]);
            PadMarkSidebar();
            return;
        }
        if ((pressed & (Pad.A | Pad.Right)) == 0)
            return;
        Control page = pages[currentPage].page;
        var controls = PadControls(page);
        // A page with nothing to focus is not entered.
        if (controls.Count == 0)
            return;
        padInPage = true;
        PadMarkSidebar();
        PadFocusOn(page, padLastFocus.TryGetValue(currentPage, out var last) && controls.Contains(last) ? last : controls[0]);
    }

    /// <summary>The page's controls the pad can reach, visible and enabled, top to bottom and left to right.</summary>
    static List<Control> PadControls(Control page)
    {
        var found = new List<Control>();
        void Walk(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (!child.Visible || !child.Enabled)
                    continue;
                if (child is Button or CheckBox or Toggle or ComboBox or TrackBar or TextBox or LinkLabel)
                    found.Add(child);
                else
                    Walk(child);
            }
        }
        Walk(page);
        return [.. found.OrderBy(c => PadBounds(c).Top + PadBounds(c).Height / 2).ThenBy(c => PadBounds(c).Left)];
    }

    static Rectangle PadBounds(Control control) => control.RectangleToScreen(control.ClientRectangle);

    /// <summary>The control the pressed direction leads to, among those lying wholly past the focused one:
    /// Up and Down go to the nearest row below or above, to the control in it most in line; Left and Right
    /// stay in the focused one's row and go to the nearest. Null when none lies that way.</summary>
    static Control? PadNext(Control focus, List<Control> controls, ushort direction)
    {
        Rectangle from = PadBounds(focus);
        bool vertical = (direction & (Pad.Up | Pad.Down)) != 0;
        // How far a control lies past the focused one in that direction; negative when it does not.
        int Gap(Rectangle to) => (direction & Pad.Up) != 0 ? from.Top - to.Bottom
            : (direction & Pad.Down) != 0 ? to.Top - from.Bottom
            : (direction & Pad.Left) != 0 ? from.Left - to.Right
            : to.Left - from.Right;
        var past = controls.Select(c => (control: c, bounds: PadBounds(c))).Where(c => c.control != focus && Gap(c.bounds) >= 0).ToList();
        if (past.Count == 0)
            return null;
        if (!vertical)
            return past.Where(c => c.bounds.Top < from.Bottom && c.bounds.Bottom > from.Top).OrderBy(c => Gap(c.bounds)).FirstOrDefault().control;
        // Controls of one row rarely line up to the pixel, so the row takes in those a few pixels further.
        int nearest = past.Min(c => Gap(c.bounds));
        int centre = from.Left + from.Width / 2;
        return past.Where(c => Gap(c.bounds) <= nearest + 12).OrderBy(c => Math.Abs(c.bounds.Left + c.bounds.Width / 2 - centre)).First().control;
    }

    /// <summary>Puts the focus (and with it the ring) on a control of the page, scrolled into sight.</summary>
    static void PadFocusOn(Control page, Control? control)
    {
        if (control == null)
            return;
        control.Focus();
        // The scroll is worked out here from where the control shows: under Mono, ScrollControlIntoView
        // leaves a control nested in the page's panels out of sight.
        if (page is not ScrollableControl scroll)
            return;
        Rectangle at = page.RectangleToClient(PadBounds(control));
        int by = at.Top < 0 ? at.Top : at.Bottom > page.ClientSize.Height ? Math.Min(at.Top, at.Bottom - page.ClientSize.Height) : 0;
        if (by != 0)
            scroll.AutoScrollPosition = new Point(-scroll.AutoScrollPosition.X, -scroll.AutoScrollPosition.Y + by);
    }
}
