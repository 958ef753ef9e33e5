/*
 * Builds the Controls and Home pages of the main window and moves the input settings between the
 * Controls page and the built game's ini file. ControlsPage lays out the option rows and one
 * key/pad button pair per entry of Actions. LoadControls fills those controls from the ini, or
 * with defaults and disabled when no game is built, and SaveControls writes them back under the
 * "input" section. A binding is stored as one comma-separated string of "key:" and "pad:" parts,
 * which KeyOf and PadOf split apart. HomePage assembles the hero, team row and help card, and
 * LayoutTeam gives the team cards equal widths whenever the row resizes.
 */
using System.Diagnostics;

namespace VelreVex;

partial class MainForm : Form
{
    // Controls
    readonly ComboBox padLayout;
    readonly TrackBar deadzone, mouseSens, rumble;
    readonly Label deadzoneValue, mouseSensValue, rumbleValue;
    readonly CheckBox motion, stickSwap, camInvX, camInvY, rumbleTriggers;
    /// <summary>
    /// Indexed in step with Actions: slot i belongs to Actions[i]. Both arrays must already have
    /// Actions.Length slots before ControlsPage fills them.
    /// </summary>
    readonly KeyButton[] keyButtons;
    /// <summary>
    /// Slots for stick actions stay null, so every loop over this array checks for null.
    /// </summary>
    readonly PadButton[] padButtons; // the second button of each row: the controller's
    readonly Button saveControls, defaultKeys;
    readonly Label controlsNote;

    // Home
    readonly Hero hero;
    readonly Label heroText;
    readonly FlowLayoutPanel heroChips;
    readonly Button heroPlay, heroFolder, heroSetup;
    readonly FlowLayoutPanel teamRow;
    readonly Label teamTitle;

    // Setup
    readonly TextBox baseBox, updateBox, dlcBox, keysBox, targetBox, firmwareBox;
    readonly Button buildButton, repairButton, cancelButton, cleanupButton, playButton;
    readonly Bar progress;
    readonly Label status, elapsedStatus;
    readonly CheckBox details;
    readonly TextBox log;

    // Graphics
    readonly CheckBox fullscreen;
    readonly Label windowSizeNote, renderScaleNote;
    readonly CheckBox safeSubmit, keepHotMemory, noExclusives, noTradeEvo, replayAsync;
    readonly ComboBox windowSize, renderScale, fpsLimit, present, upscaler, overlay,
        population, peopleShown, peopleDetail, pokemonDetail, ao, indirectLight, colour, antiAliasing, dlssModel, frameGen,
        gpu, opMode, shadowRes, stutter, runAhead;
    readonly ComboBox performancePreset;
    readonly ComboBox nvidiaPerformancePreset;
    readonly Label gpuNote;
    readonly Dictionary<Control, Label> rowLabels;
    readonly Button addStreamline;
    readonly Label fgNote, stutterNote, modelDetailNote, peopleShownNote, lightingNote, compatibilityNote, resizableBarNote;

    readonly Button addDlss;
    readonly Label dlssNote, upscalerNote;
    readonly TrackBar sharpness;
    readonly Label sharpnessValue, settingsNote;
    readonly Button saveSettings, applyPerformancePreset, applyNvidiaPerformancePreset;

    // Updates and about
    readonly Label updateStatus;
    readonly Button checkUpdate, installUpdate;
    readonly TextBox notes;
    Updater.Release? release;
    readonly LogoMark sidebarLogo;

    // Pages
    readonly Panel content;
    readonly Dictionary<string, (NavButton nav, Control page)> pages;
    string currentPage;
    CancellationTokenSource? cancel;

    readonly bool updated;
    readonly Card cleanupCard;
    string settingsFile;
    bool freshSettingsProfile;
    readonly string startTab;
    (string id, string label)[] gpuCacheItems = Array.Empty<(string, string)>();
    string? gpuCacheExe;
    Dictionary<string, (string value, string range)>? settingsCache;
    string? settingsCacheExe, settingsCacheStamp;
    // Feedback
    readonly TextBox fbLauncher, fbGpu, fbCpu, fbRam;
    readonly ComboBox fbGame, fbUpdate, fbDlc, fbWindows;
    readonly TextBox fbReport;
    readonly Label fbCount, fbNote;
    readonly Button fbSend, fbCopy, fbLog;
    bool fbDetected;
    FileSystemWatcher? teamWatch;
    bool loadingGame;
    bool dlssDownloading;
    bool frameGenDownloading;
    bool loading;

    // Mods
    readonly FlowLayoutPanel modList;
    readonly Label modNote, modEmpty;
    readonly Button addModFolder, addModZip, openMods;
    readonly ComboBox modMaxSize;
    readonly CheckBox modBntxOnly;
    List<ModEntry>? mods;
    bool modsBusy;
    bool loadingModFilters;

    // Gamepad navigation
    readonly System.Windows.Forms.Timer padTimer;
    int padIndex;
    bool padInPage;
    ushort padHeld;
    bool padArmed;
    long padRepeatAt;
    readonly List<string> padTabs;
    readonly BackHint padBack;
    readonly Dictionary<string, Control> padLastFocus;
    ContextMenuStrip? padMenu;
    PadMouseFilter? padMouse;

    // Saves
    readonly Label saveWhere, saveInfo, saveNote;
    readonly Button exportSave, importSave, openSaves, restoreBackup;
    readonly ComboBox backups;

    /// <summary>
    /// Puts a track bar and its value label side by side in an auto-sized flow panel on the card
    /// colour. The label gets a 6-pixel left and top margin so it does not touch the bar.
    /// </summary>
    static Control Slider(TrackBar t, Label value)
    {
        var box = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Card, Margin = new Padding(0) };
        value.Margin = new Padding(6, 6, 0, 0);
        box.Controls.Add(t);
        box.Controls.Add(value);
        return box;
    }

    // Pages

    Control ControlsPage()
    {
        // Builds the Controls page. Controls only record a pending change in the note; nothing is
        // written until SaveControls runs.
        var page = new Panel { BackColor = Theme.Back };

        // Two columns: labels size to their text, and the setting controls take the remaining
        // width.
        var form = Grid(2);
        form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Fill(padLayout, PadLayouts);
        padLayout.Width = 360;
        SettingRow(form, "Controller layout", padLayout);
        SettingRow(form, "Stick deadzone", Slider(deadzone, deadzoneValue));
        SettingRow(form, "Sticks", stickSwap);
        // An empty label puts a check box on its own row under the previous heading, so both
        // camera-invert boxes appear under "Sticks".
        SettingRow(form, "", camInvX);
        SettingRow(form, "", camInvY);
        SettingRow(form, "Mouse sensitivity", Slider(mouseSens, mouseSensValue));
        SettingRow(form, "Rumble strength", Slider(rumble, rumbleValue));
        SettingRow(form, "", rumbleTriggers);
        SettingRow(form, "", motion);
        deadzone.ValueChanged += (_, _) => deadzoneValue.Text = $"{deadzone.Value} %";
        // The sensitivity slider counts tenths: value 15 shows "1.5". LoadControls and
        // SaveControls use the same factor of 10.
        mouseSens.ValueChanged += (_, _) => mouseSensValue.Text = (mouseSens.Value / 10.0).ToString("0.0");
        rumble.ValueChanged += (_, _) => rumbleValue.Text = $"{rumble.Value} %";

        var binds = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Theme.Card };
        binds.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        binds.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Each group lists the action file names it shows. An action whose file is in no group
        // still gets buttons, but no row on the page.
        var groups = new (string title, string[] files)[]
        {
            ("Move", new[] { "LSTICK_UP", "LSTICK_LEFT", "LSTICK_DOWN", "LSTICK_RIGHT" }),
            ("Camera", new[] { "RSTICK_UP", "RSTICK_LEFT", "RSTICK_DOWN", "RSTICK_RIGHT" }),
            ("Buttons", new[] { "A", "B", "X", "Y", "L", "R", "ZL", "ZR", "LCLICK", "RCLICK" }),
            ("D-pad and menu", new[] { "UP", "LEFT", "DOWN", "RIGHT", "PLUS", "MINUS" }),
        };
        // Every action gets a key button; a change only updates the note.
        for (var i = 0; i < Actions.Length; i++)
        {
            keyButtons[i] = new KeyButton(Actions[i].defaultKey);
            keyButtons[i].KeyChosen += (_, _) => controlsNote.Text = "Press Save controls to keep it.";
            // The sticks have only a keyboard side
            if (!Actions[i].file.Contains("STICK_"))
            {
                // Contains is case-sensitive, so only upper-case "STICK_" file names skip the pad
                // button.
                padButtons[i] = new PadButton();
                // The press that made the choice is not the window's: it waits for the buttons to be let go.
                padButtons[i].PadChosen += (_, _) => { controlsNote.Text = "Press Save controls to keep it."; padArmed = false; };
            }
        }
        // Scans Actions in order, so rows appear in Actions order rather than in the order of the
        // group's list. A group that matches no action returns a zero-height panel, so its table
        // cell is filled without taking space.
        // A label in a binding row, lowered to the middle of the buttons beside it.
        void addLabel(FlowLayoutPanel line, string text)
        {
            var label = Theme.Label(text, 10f, false, FontStyle.Regular);
            label.Margin = new Padding(0, 11, 8, 0);
            label.MinimumSize = new Size(text.Trim() == "/" ? 0 : 150, 0);
            line.Controls.Add(label);
        }
        Control group(int g)
        {
            var box = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Card, Margin = new Padding(0, 0, 0, 10) };
            box.Controls.Add(Theme.Label(groups[g].title, 10, false, FontStyle.Bold));
            var any = false;
            for (var i = 0; i < Actions.Length; i++)
                if (groups[g].files.Contains(Actions[i].file))
                {
                    any = true;
                    var line = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Theme.Card, Margin = new Padding(0) };
                    addLabel(line, Actions[i].label);
                    line.Controls.Add(keyButtons[i]);
                    if (padButtons[i] != null)
                    {
                        addLabel(line, "  /  ");
                        line.Controls.Add(padButtons[i]);
                    }
                    box.Controls.Add(line);
                }
            return any ? box : new Panel { Height = 0 };
        }
        // Move and Camera sit side by side on the first row. Buttons and D-pad each span both
        // columns on the rows below.
        binds.Controls.Add(group(0), 0, 0);
        binds.Controls.Add(group(1), 1, 0);
        var fixedBinds = group(2);
        var systemBinds = group(3);
        binds.Controls.Add(fixedBinds, 0, 1);
        binds.Controls.Add(systemBinds, 0, 2);
        binds.SetColumnSpan(fixedBinds, 2);
        binds.SetColumnSpan(systemBinds, 2);
        var heading = Theme.Label("Keyboard, mouse and controller", 12, false, FontStyle.Bold);
        heading.Dock = DockStyle.Top;
        heading.Padding = new Padding(0, 0, 0, 4);
        var help = Theme.Label("Click a key, then press the key or mouse button you want; the second button of a row is the controller's: click it and press a button (Xbox-type pads), or right-click it to pick one. Esc cancels; right-click for Default or None.", 9.5f, true);
        help.Dock = DockStyle.Top;
        help.Padding = new Padding(0, 0, 0, 10);

        // The note sits on the same row as the buttons, to their right
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Back };
        controlsNote.Margin = new Padding(6, 10, 0, 0);
        buttons.Controls.Add(saveControls);
        buttons.Controls.Add(defaultKeys);
        buttons.Controls.Add(controlsNote);
        saveControls.Click += (_, _) => SaveControls();
        defaultKeys.Click += (_, _) =>
        {
            // Sets the buttons to "default" only on screen. SaveControls later writes this as
            // "key:default, pad:default".
            foreach (var b in keyButtons) b.Key = "default";
            foreach (var p in padButtons) if (p != null) p.Pad = "default";
            controlsNote.Text = "Press Save controls to keep it.";
        };

        // With Dock Top, the control added last ends up highest, so the page is added bottom-up:
        // the header appears at the top and the save buttons at the bottom.
        page.Controls.Add(buttons);
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(binds));
        page.Controls.Add(help);
        page.Controls.Add(heading);
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(form));
        page.Controls.Add(Header("Controls", "Gamepad, keyboard and mouse. In the game, F1 or Esc opens the same settings."));
        return page;
    }

    // The keyboard part of a binding is stored as "key:<name>"
    static string KeyOf(string bind)
    {
        // A null or blank binding means nothing is stored and gives "default". A binding with no
        // "key:" part gives "none". The first "key:" part wins and is lower-cased, so "pad:a,
        // key:Space" gives "space".
        if (string.IsNullOrWhiteSpace(bind)) return "default";
        foreach (var t in bind.Split(','))
        {
            var v = t.Trim();
            if (v.StartsWith("key:", StringComparison.OrdinalIgnoreCase)) return v[4..].Trim().ToLowerInvariant();
        }
        return "none";
    }

    // ...and the gamepad one as "pad:<name>"
    static string PadOf(string bind)
    {
        // Works like KeyOf for the "pad:" part: "key:w" alone gives "none", so the pad button
        // shows no binding.
        if (string.IsNullOrWhiteSpace(bind)) return "default";
        foreach (var t in bind.Split(','))
        {
            var v = t.Trim();
            if (v.StartsWith("pad:", StringComparison.OrdinalIgnoreCase)) return v[4..].Trim().ToLowerInvariant();
        }
        return "none";
    }

    void LoadControls()
    {
        // A game counts as built only when the target box is non-empty and the game's exe exists
        // there. Otherwise every Get below is skipped and defaults apply: layout "auto", deadzone
        // 8, sensitivity 1.0, rumble 130, motion on, the other boxes off and every binding
        // "default".
        var ready = targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text));
        // Without a game, the Ini is made from an empty path, and the ready checks keep it from
        // ever being read.
        var ini = new Ini(ready ? Builder.Ini(targetBox.Text) : "");
        Select(padLayout, ready ? ini.Get("pad_layout") : null, "auto");
        // Values are clamped before being assigned because a TrackBar throws on a value outside
        // its range. A stored 75 becomes 50, and unparsable text falls back to 8.
        deadzone.Value = Math.Clamp(int.TryParse(ready ? ini.Get("stick_deadzone") : null, out var dz) ? dz : 8, 0, 50);
        // Parsed with the invariant culture, matching how SaveControls writes the value, so "1.5"
        // reads the same on systems that use a decimal comma.
        var sens = double.TryParse(ready ? ini.Get("mouse_sens") : null, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var ms) ? ms : 1.0;
        // Converted to tenths and clamped to 1–50: 1.54 rounds to 15 and shows 1.5, while 0
        // becomes 1 and shows 0.1.
        mouseSens.Value = Math.Clamp((int)Math.Round(sens * 10), 1, 50);
        rumble.Value = Math.Clamp(int.TryParse(ready ? ini.Get("rumble_strength") : null, out var rs) ? rs : 130, 0, 300);
        rumbleTriggers.Checked = (ready ? ini.Get("rumble_triggers") : null) == "1";
        // Motion is on unless the ini holds exactly "0", so a missing key enables it. The other
        // boxes below need exactly "1".
        motion.Checked = (ready ? ini.Get("motion") : null) != "0";
        stickSwap.Checked = (ready ? ini.Get("stick_swap") : null) == "1";
        camInvX.Checked = (ready ? ini.Get("camera_invert_x") : null) == "1";
        camInvY.Checked = (ready ? ini.Get("camera_invert_y") : null) == "1";
        // The labels are set directly because a TrackBar raises ValueChanged only when its value
        // actually changes.
        deadzoneValue.Text = $"{deadzone.Value} %";
        mouseSensValue.Text = (mouseSens.Value / 10.0).ToString("0.0");
        rumbleValue.Text = $"{rumble.Value} %";
        for (var i = 0; i < Actions.Length; i++)
        {
            // The ini key is "bind_" plus the lower-cased action file, for example "bind_zl". A
            // missing binding gives "default" on both buttons.
            var bind = ready ? ini.Get("bind_" + Actions[i].file.ToLowerInvariant()) : null;
            keyButtons[i].Key = KeyOf(bind);
            if (padButtons[i] != null) padButtons[i].Pad = PadOf(bind);
        }
        // Every input control is disabled when no game is built, so nothing can be saved to a
        // folder that has no game.
        foreach (var c in new Control[] { padLayout, deadzone, stickSwap, camInvX, camInvY, mouseSens, rumble, rumbleTriggers, motion, saveControls, defaultKeys })
            c.Enabled = ready;
        foreach (var k in keyButtons) k.Enabled = ready;
        foreach (var p in padButtons) if (p != null) p.Enabled = ready;
        controlsNote.Text = ready ? "" : "Build the game first: the settings belong to its folder.";
    }

    // Saves into the game folder's settings file
    void SaveControls()
    {
        // Writes every setting into the "input" section of the same ini that LoadControls reads.
        // Nothing reaches the file until ini.Save. Any exception from building, setting or saving
        // ends up in the note rather than propagating.
        try
        {
            var ini = new Ini(Builder.Ini(targetBox.Text));
            ini.Set("input", "pad_layout", Value(padLayout));
            ini.Set("input", "stick_deadzone", deadzone.Value.ToString());
            // Written with the invariant culture so a decimal comma never reaches the file: slider
            // value 15 becomes "1.5".
            ini.Set("input", "mouse_sens", (mouseSens.Value / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            ini.Set("input", "rumble_strength", rumble.Value.ToString());
            ini.Set("input", "rumble_triggers", rumbleTriggers.Checked ? "1" : "0");
            ini.Set("input", "motion", motion.Checked ? "1" : "0");
            ini.Set("input", "stick_swap", stickSwap.Checked ? "1" : "0");
            ini.Set("input", "camera_invert_x", camInvX.Checked ? "1" : "0");
            ini.Set("input", "camera_invert_y", camInvY.Checked ? "1" : "0");
            for (var i = 0; i < Actions.Length; i++)
            {
                var key = keyButtons[i].Key;
                // Stick actions have no pad button, so their pad side counts as "none".
                var pad = padButtons[i]?.Pad ?? "none";
                var parts = new List<string>();
                if (key != "none") parts.Add("key:" + key);
                if (pad != "none") parts.Add("pad:" + pad);
                // Key "w" with pad "a" gives "key:w, pad:a". When both sides are "none" the value
                // is just "none", which KeyOf and PadOf read back as "none".
                var bind = parts.Count > 0 ? string.Join(", ", parts) : "none";
                ini.Set("input", "bind_" + Actions[i].file.ToLowerInvariant(), bind);
            }
            ini.Save();
            controlsNote.Text = "Saved. The game takes them at its next start (or at once from its own Controls page).";
        }
        catch (Exception e) { controlsNote.Text = "Could not save: " + e.Message; }
    }

    /// <summary>
    /// Builds the help card: a bold title, a width-limited requirements note and a wrapping row of
    /// links.
    /// </summary>
    Control HelpCard()
    {
        LinkLabel MakeLink(string text, string url)
        {
            var link = new LinkLabel { Text = text, AutoSize = true, LinkColor = Theme.Accent2, BackColor = Color.Transparent, Margin = new Padding(0, 0, 16, 0) };
            // UseShellExecute lets the system's handler open the address instead of trying to
            // start it as a program.
            link.Click += (_, _) => Shell.Open(url);
            return link;
        }
        var title = Theme.Label("Quick help", 10.5f, false, FontStyle.Bold);
        var note = Theme.Label("Build from your own Scarlet or Violet files with update 4.0.0 and your console's prod.keys (.nup alone does not need keys). You also need Windows 10/11, a Vulkan 1.3 GPU with a current driver, and about 30 GB free; 16 GB RAM is recommended.", 9.5f, true);
        // A maximum width of 700 with height 0 lets the note wrap and grow only downward.
        note.MaximumSize = new Size(700, 0); note.Margin = new Padding(0, 6, 0, 10);
        var links = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, WrapContents = true, Margin = Padding.Empty };
        links.Controls.Add(MakeLink("Requirements", "https://github.com/example-owner/example-game#requirements"));
        links.Controls.Add(MakeLink("Troubleshooting", "https://github.com/example-owner/example-game#troubleshooting"));
        links.Controls.Add(MakeLink("Open GitHub issues", "https://github.com/example-owner/example-game/issues"));
        links.Controls.Add(MakeLink("Contribute on GitHub", "https://github.com/example-owner/example-game/pulls"));
        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = Color.Transparent, WrapContents = false };
        body.Controls.Add(title); body.Controls.Add(note); body.Controls.Add(links);
        return new Card { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16, 14, 16, 14), Controls = { body } };
    }

    // Home: the hero with its buttons, the team and quick help
    Control HomePage()
    {
        var page = new Surface { BackColor = Theme.Back };
        heroText.BackColor = Color.Transparent;
        hero.Height = 350;
        heroText.Location = new Point(30, 194);
        heroText.MaximumSize = new Size(560, 0);
        heroChips.AutoSize = false; heroChips.Height = 40; heroChips.WrapContents = false;
        heroPlay.Font = new Font("Segoe UI Semibold", 13f);
        heroPlay.Size = new Size(164, 50);
        heroSetup.Size = new Size(180, 50);
        heroFolder.Size = new Size(204, 50);
        // The cast requires the three hero buttons to be RoundButton instances; any other Button
        // type throws InvalidCastException here.
        foreach (var b in new[] { heroPlay, heroSetup, heroFolder }) { b.BackColor = Color.Transparent; ((RoundButton)b).Radius = 12; }
        hero.Controls.AddRange(new Control[] { heroText, heroChips, heroPlay, heroSetup, heroFolder });
        // AdaptHero runs again whenever the hero resizes, a chip is added or a hero button is shown or
        // hidden, so the hero layout follows each of these changes.
        hero.Resize += (_, _) => AdaptHero();
        heroChips.ControlAdded += (_, _) => AdaptHero();
        foreach (var b in new[] { heroPlay, heroSetup, heroFolder })
            b.VisibleChanged += (_, _) => AdaptHero();
        var below = new Surface { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(28, 24, 28, 20), BackColor = Theme.Back };
        teamTitle.Dock = DockStyle.Top; teamTitle.Padding = new Padding(2, 0, 0, 12);
        below.Controls.Add(teamRow);
        below.Controls.Add(teamTitle);
        below.Controls.Add(Spacer(16, Theme.Back));
        below.Controls.Add(HelpCard());
        page.Controls.Add(below);
        page.Controls.Add(hero);
        heroPlay.Click += (_, _) => Play();
        heroSetup.Click += (_, _) => Show("Setup");
        heroFolder.Click += (_, _) =>
        {
            var root = Builder.Root(targetBox.Text);
            // If the folder does not exist, the click does nothing and shows no message.
            if (Directory.Exists(root)) Shell.Open(root);
        };
        // Equal widths for the team cards whenever the row resizes
        teamRow.SizeChanged += (_, _) => LayoutTeam();
        return page;
    }

    void LayoutTeam()
    {
        // With no cards the method returns early, which also avoids dividing by zero.
        var n = teamRow.Controls.Count;
        if (n == 0) return;
        // The 12-pixel gaps are taken off the row's width before it is shared out: a 612-pixel row
        // with 3 cards gives (612 − 24) / 3 = 196 each. Cards never go below 100, so on a very
        // narrow row they overflow the row.
        var width = Math.Max(100, (teamRow.ClientSize.Width - 12 * (n - 1)) / n);
        for (var i = 0; i < n; i++)
        {
            teamRow.Controls[i].Width = width;
            // Every card except the last gets a 12-pixel right gap, and all of them get 12 pixels
            // below.
            teamRow.Controls[i].Margin = new Padding(0, 0, i == n - 1 ? 0 : 12, 12);
        }
    }
}
