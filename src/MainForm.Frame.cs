/*
 * The window's frame: the sidebar with one button per page, the pages beside it, and the small
 * builders every page is made of. A choice box keeps its table of (value, label) pairs in its Tag,
 * so the stored value of the shown label can always be read back. Show opens one page and loads
 * what it shows, so a page is filled when it is opened rather than when the window starts.
 */
namespace VelreVex;

partial class MainForm
{
    static ComboBox Combo() => new RoundCombo { Width = 320 };

    /// <summary>Fills a choice box with the labels of a table and keeps the table in its Tag.</summary>
    static void Fill(ComboBox combo, (string, string)[] table)
    {
        combo.Tag = table;
        combo.Items.Clear();
        foreach (var (_, label) in table)
            combo.Items.Add(label);
    }

    /// <summary>Shows the entry whose value is <paramref name="value"/>, else the fallback's; nothing
    /// when neither is in the table.</summary>
    static void Select(ComboBox combo, string? value, string fallback)
    {
        var table = combo.Tag as (string, string)[] ?? [];
        var at = Array.FindIndex(table, t => t.Item1 == value);
        if (at < 0)
            at = Array.FindIndex(table, t => t.Item1 == fallback);
        combo.SelectedIndex = at;
    }

    /// <summary>The stored value of the shown entry, "" when none is shown.</summary>
    static string Value(ComboBox combo) =>
        combo.SelectedIndex >= 0 && combo.Tag is (string, string)[] table ? table[combo.SelectedIndex].Item1 : "";

    /// <summary>A table for label and control rows, growing with its rows, on the card colour.</summary>
    static TableLayoutPanel Grid(int columns) => new()
    {
        ColumnCount = columns,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Dock = DockStyle.Top,
        BackColor = Theme.Card,
    };

    /// <summary>One row: the label on the left, the control beside it. The label is kept per control so
    /// that a row can be hidden as a whole.</summary>
    void SettingRow(TableLayoutPanel grid, string label, Control control)
    {
        var text = Theme.Label(label, 10f);
        // Anchored left only, the label sits at the middle of its row's height.
        text.Anchor = AnchorStyles.Left;
        text.Margin = new Padding(0, 6, 24, 6);
        rowLabels[control] = text;
        grid.Controls.Add(text);
        grid.Controls.Add(control);
    }

    /// <summary>Empty room between a page's blocks, in the colour behind it unless told.</summary>
    static Control Spacer(int height, Color? colour = null)
    {
        var spacer = new Panel { Dock = DockStyle.Top, Height = height };
        if (colour is { } c)
            spacer.BackColor = c;
        return spacer;
    }

    /// <summary>A card holding the controls from top to bottom in the order given.</summary>
    static Control CardOf(params Control[] controls)
    {
        var card = new Card { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // Docked controls added last sit highest, so they go in backwards.
        foreach (var c in controls.Reverse())
        {
            c.Dock = DockStyle.Top;
            // Mono draws a docked self-sizing label on one line: the wrapped note gets its height fixed.
            if (c is Label { AutoSize: true, MaximumSize.Width: > 0 } note)
            {
                note.Height = note.GetPreferredSize(new Size(note.MaximumSize.Width, 0)).Height;
                note.AutoSize = false;
            }
            card.Controls.Add(c);
        }
        return card;
    }

    /// <summary>A page's title with a line saying what the page is for.</summary>
    static Control Header(string title, string text)
    {
        var heading = Theme.Label(title, 20f, false, FontStyle.Bold);
        heading.Margin = Padding.Empty;
        var line = Theme.Label(text, 10.5f, true);
        line.MaximumSize = new Size(760, 0);
        line.Margin = new Padding(2, 4, 0, 18);
        var header = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        header.Controls.Add(heading);
        header.Controls.Add(line);
        return header;
    }

    /// <summary>The sidebar: the logo, one button per page in the order the pages are added, and the
    /// pad's back hint. Each page name is entered in pages with its button, and AddPage puts the page
    /// in beside it.</summary>
    Control Sidebar()
    {
        var bar = new Panel { Dock = DockStyle.Left, Width = 224, BackColor = Theme.Card, Padding = new Padding(16, 18, 16, 18) };
        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 14, 0, 0) };
        foreach (var (name, glyph) in new[]
                 {
                     ("Home", "\uE80F"), ("Setup", "\uE7B8"), ("Settings", "\uE713"), ("Controls", "\uE7FC"), ("Saves", "\uE74E"),
                     ("Mods", "\uEA86"), ("Tools", "\uE90F"), ("Update", "\uE895"), ("Feedback", "\uED15"),
                 })
        {
            var nav = new NavButton { Text = name, Glyph = glyph };
            nav.Click += (_, _) => Show(name);
            list.Controls.Add(nav);
            pages[name] = (nav, new Panel());
        }
        padBack.Margin = new Padding(4, 14, 0, 0);
        list.Controls.Add(padBack);
        sidebarLogo.Dock = DockStyle.Top;
        bar.Controls.Add(list);
        bar.Controls.Add(sidebarLogo);
        return bar;
    }

    void AddPage(string name, Control page)
    {
        page.Dock = DockStyle.Fill;
        if (page is ScrollableControl scroll) scroll.AutoScroll = true;
        DarkScroll.Apply(page);
        page.Visible = false;
        content.Controls.Add(page);
        pages[name] = (pages[name].Item1, page);
    }

    /// <summary>Shows that page alone, marks its button, and loads what the page shows.</summary>
    void Show(string page)
    {
        content.SuspendLayout();
        foreach (var (name, (nav, control)) in pages)
        {
            control.Visible = name == page;
            nav.Selected = name == page;
        }
        content.ResumeLayout(true);
        currentPage = page;
        padIndex = padTabs.IndexOf(page);
        // L and R change the page from the pad: its cursor follows.
        if (Pad.Active) PadMarkSidebar();
        switch (page)
        {
            case "Home": RefreshHome(); break;
            case "Settings": LoadGameSettings(); break;
            case "Controls": LoadControls(); break;
            case "Saves": RefreshSaves(); break;
            case "Mods": LoadMods(); break;
            // The detected fields (versions, GPU, memory) do not change while the launcher runs.
            case "Feedback" when !fbDetected:
                fbDetected = true;
                _ = DetectFeedback();
                break;
        }
    }

    /// <summary>Tools: freeing the build's disk space, and the launcher's colour.</summary>
    Control ToolsPage()
    {
        var page = new Panel { BackColor = Theme.Back };

        var cleanupTitle = Theme.Label("Free disk space", 11f, false, FontStyle.Bold);
        var cleanupNote = Theme.Label("Removes what only the build needs: generated C, intermediate objects, copied compiler and tool files, and build source files. "
            + "The game, its data, settings, saves and shader caches stay. A later Rebuild takes longer, since those files are made again.", 9.5f, true);
        // Not docked: a wrapping note sizes itself in a flow, as in the help card on Home.
        cleanupNote.MaximumSize = new Size(720, 0);
        cleanupNote.Margin = new Padding(0, 6, 0, 12);
        var cleanupBody = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Card };
        cleanupBody.Controls.AddRange([cleanupTitle, cleanupNote, cleanupButton]);
        cleanupCard.Controls.Add(cleanupBody);

        Fill(colour, Colours);
        var colours = Grid(2);
        SettingRow(colours, "Launcher colour", colour);
        var colourTitle = Theme.Label("Appearance", 11f, false, FontStyle.Bold);
        colourTitle.Padding = new Padding(0, 0, 0, 8);
        var colourNote = Theme.Label("Automatic takes the colours of the game you built.", 9.5f, true);
        colourNote.Padding = new Padding(0, 8, 0, 0);

        page.Controls.Add(cleanupCard);
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(colourTitle, colours, colourNote));
        page.Controls.Add(Header("Tools", "Upkeep of your game folder and the launcher's own look."));
        return page;
    }
}
