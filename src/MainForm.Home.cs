/*
 * Builds and refreshes the launcher's main window. The constructor creates every control, adds the
 * pages and wires handlers that keep the graphics choices consistent with one another. The Load
 * handler restores settings, picks the first page and can start a rebuild. RefreshHome redraws the
 * home hero from the target folder: whether the game executable exists, whether a build is running
 * (cancel is set), the DLC state, the last launch or save time and the team strip. The team strip
 * reads team.json from the profile folder and matches each slot to an icon through the catalog
 * that IconCatalog parses, loaded by LoadIcon.
 */
using System.Text.Json;

namespace VelreVex;

partial class MainForm : Form
{
    /// <summary>
    /// Recomputes every hero element from scratch on each call, so it can run whenever the target
    /// folder or build state changes without leaving stale chips or cards behind.
    /// </summary>
    void RefreshHome()
    {
        string target = targetBox.Text;
        // The empty-text check means Builder.Exe is never asked about an empty target; with no
        // target chosen, the page shows the not-built state.
        bool built = target != "" && File.Exists(Builder.Exe(target));
        // The DLC check runs only after the build is found, so an unbuilt target always counts as
        // having no DLC.
        bool dlc = built && Builder.HasDlc(target);

        sidebarLogo.Edition = built ? Theme.Current.Name : "neutral";
        sidebarLogo.Invalidate();

        heroText.Visible = !built;
        // A non-null cancel means a build is in progress, the same test the closing handler uses
        // before it asks whether to stop the build.
        heroText.Text = cancel != null ? "Building your PC version…"
            : "Choose your game files in Setup to get started.";

        heroPlay.Visible = built;
        heroFolder.Visible = built;
        heroSetup.Visible = !built;
        // Play stays visible during a build but is disabled, so the game cannot start while its
        // files are being rewritten.
        heroPlay.Enabled = built && cancel == null;

        // Disposing a child control also removes it from the panel, so the loop always takes index
        // 0 until the collection is empty.
        while (heroChips.Controls.Count > 0)
            heroChips.Controls[0].Dispose();
        if (built)
        {
            heroChips.Controls.Add(new Chip
            {
                Glyph = "\uE73E",
                Text = "Game version 4.0.0",
                CompactText = "v4.0.0",
                Good = true,
            });
            heroChips.Controls.Add(new Chip
            {
                Glyph = "\uE7FC",
                Text = dlc ? "DLC installed" : "DLC not installed",
                CompactText = dlc ? "DLC installed" : "No DLC",
            });
            // Only one time chip is shown: the last launch wins, and the newest save is used only
            // when no launch is on record.
            DateTime? played = LastPlayed();
            DateTime? save = NewestSave();
            if (played is { } playedAt)
                heroChips.Controls.Add(new Chip
                {
                    Glyph = "\uE768",
                    Text = $"Last played {playedAt:yyyy-MM-dd, HH:mm}",
                    CompactText = $"Played {playedAt:dd MMM, HH:mm}",
                });
            else if (save is { } saveAt)
                heroChips.Controls.Add(new Chip
                {
                    Glyph = "\uE74E",
                    Text = $"Last save {saveAt:yyyy-MM-dd, HH:mm}",
                    CompactText = $"Save {saveAt:dd MMM, HH:mm}",
                });
        }

        // The team strip is refreshed with the same built flag, so an unbuilt target also hides
        // the team.
        RefreshTeam(built);

        // Passing true repaints the hero's child controls too, not only the hero itself.
        hero.Invalidate(true);
    }

    /// <summary>The save file's team (<c>team.json</c> in the profile folder) as a strip of cards:
    /// the icon, the nickname and the level.</summary>
    void RefreshTeam(bool built)
    {
        // Layout is suspended while the old cards are disposed and the new ones are added, so the
        // row lays out once at ResumeLayout instead of after every change.
        teamRow.SuspendLayout();
        while (teamRow.Controls.Count > 0)
            teamRow.Controls[0].Dispose();
        // Cards are collected in a local list first and are added to the row only after the whole
        // file has parsed.
        List<TeamCard> cards = [];
        try
        {
            string? profile = ProfileDir();
            // With no profile folder the path is empty, and File.Exists on an empty path is false,
            // so the team is skipped without a separate branch.
            string file = profile is null ? "" : Path.Combine(profile, "team.json");
            if (built && File.Exists(file))
            {
                // The catalog is read once per refresh and shared by every slot's icon lookup.
                Dictionary<(int, int), string> icons = IconCatalog();
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
                // A missing "team", "species", "level" or "nickname" property, or a value of the
                // wrong JSON type, throws and lands in the catch, which drops the whole team
                // rather than showing part of it.
                foreach (JsonElement slot in document.RootElement.GetProperty("team").EnumerateArray())
                {
                    int species = slot.GetProperty("species").GetInt32();
                    // An absent form counts as form 0, which is also the form that LoadIcon falls
                    // back to.
                    int form = slot.TryGetProperty("form", out JsonElement formElement) ? formElement.GetInt32() : 0;
                    // A level of zero or below shows no level text on the card.
                    int level = slot.GetProperty("level").GetInt32();
                    cards.Add(new TeamCard
                    {
                        Icon = LoadIcon(icons, species, form),
                        Nick = slot.GetProperty("nickname").GetString() ?? "",
                        Level = level > 0 ? $"Lv. {level}" : "",
                        Shiny = slot.TryGetProperty("shiny", out JsonElement shiny) && shiny.GetBoolean(),
                    });
                }
            }
        }
        catch
        {
            // Cards made before the failure were never added to the row, so they are disposed here
            // to free their bitmaps and handles.
            foreach (TeamCard card in cards)
                card.Dispose();
            cards.Clear();
        }
        // An empty team, whether from an unbuilt target, a missing file or a parse failure, hides
        // both the title and the row.
        bool any = cards.Count > 0;
        teamTitle.Visible = teamRow.Visible = any;
        // AddRange gets either every parsed card or none.
        teamRow.Controls.AddRange(cards.ToArray());
        LayoutTeam();
        teamRow.ResumeLayout(true);
    }

    /// <summary>The 3D icon catalog as (species, form) to file name; empty when the catalog is missing.</summary>
    Dictionary<(int, int), string> IconCatalog()
    {
        // The map is keyed by (species, form). The caller gets an empty map, not an exception,
        // when the catalog file or folder is missing.
        Dictionary<(int, int), string> result = [];
        try
        {
            // The icons live under the target's build output, so the catalog depends on the same
            // target folder as the rest of the home page.
            string icons = Path.Combine(Builder.Root(targetBox.Text), "build", "game", "icons");
            foreach (string line in File.ReadAllLines(Path.Combine(icons, "catalog.txt")))
            {
                // Each line must be exactly "species form name" split on single spaces; for
                // example "12 3 abc" maps (12, 3) to icons/abc.png. Lines with other part counts
                // or non-numeric fields are skipped.
                string[] parts = line.Split(' ');
                // TryAdd keeps the first line for a repeated (species, form) pair, so later
                // duplicates are ignored.
                if (parts.Length == 3
                    && int.TryParse(parts[0], out int species)
                    && int.TryParse(parts[1], out int form))
                    result.TryAdd((species, form), Path.Combine(icons, parts[2] + ".png"));
            }
        }
        catch { /* the catalog hasn't been built (yet) */ }
        // Lines read before a failure stay in the result, because the catch returns whatever was
        // already added.
        return result;
    }

    static Image? LoadIcon(Dictionary<(int, int), string> icons, int species, int form)
    {
        // Tries the exact form first, then form 0 of the same species; a slot with form 3 and no
        // (species, 3) entry uses the (species, 0) icon if there is one.
        if (!icons.TryGetValue((species, form), out string? file) && !icons.TryGetValue((species, 0), out file))
            return null;
        try
        {
            // A catalog entry can name a file that is not on disk; that case gives no icon instead
            // of an exception.
            if (!File.Exists(file))
                return null;
            using Image source = Image.FromFile(file);
            // The pixels are copied into a new Bitmap so the source can be disposed at once, which
            // releases the file that Image.FromFile keeps open while its image exists.
            return new Bitmap(source);
        }
        catch { return null; } // an unreadable image: the card goes without an icon
    }

    /// <summary>When the game was last started from the launcher, from its start log.</summary>
    DateTime? LastPlayed()
    {
        // Any read failure, including a missing log file, means no launch time at all.
        try
        {
            string exe = Builder.Exe(targetBox.Text);
            string cwd = Builder.Root(targetBox.Text);
            // The log is read from the launcher's own folder, not from the target folder.
            string log = Path.Combine(AppContext.BaseDirectory, "launcher-start.log");
            // Matching on the exact executable and working folder, ignoring case, counts only
            // launches of the current target; launches of another target folder in the same log
            // are skipped.
            string suffix = $" exe={exe} cwd={cwd}";
            // One "<time> exe=<exe> cwd=<cwd>" line per launch.
            return File.ReadLines(log)
                .Where(line => line.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Select(line =>
                {
                    // The text before the first " exe=" is the timestamp. Every line that reaches
                    // here ends with the suffix, which itself starts with " exe=", so IndexOf
                    // always finds it.
                    string value = line[..line.IndexOf(" exe=", StringComparison.Ordinal)];
                    // DateTime.TryParse uses the current culture. A line whose time does not parse
                    // becomes null, the next Where drops it, and later lines can still supply a
                    // time.
                    return DateTime.TryParse(value, out DateTime time) ? time : (DateTime?)null;
                })
                .Where(time => time != null)
                .LastOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Resolves to a "ValteRen" folder under the user's local application data.
    /// </summary>
    static string LegacySettingsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValteRen");
    /// <summary>
    /// Creates the controls, adds the pages, attaches handlers and schedules the Load and closing
    /// logic; updated and tab are only stored here and are read later by the Load handler.
    /// </summary>
    public MainForm(bool updated, string tab = "Setup")
    {
        padLayout = Combo();
        // Dead zone runs 0 to 50 with ticks every 5. Mouse sensitivity on the next line starts at
        // 1, so it can never be zero.
        deadzone = new FocusSlider { Minimum = 0, Maximum = 50, TickFrequency = 5, Width = 280, BackColor = Theme.Card };
        mouseSens = new FocusSlider { Minimum = 1, Maximum = 50, TickFrequency = 5, Width = 280, BackColor = Theme.Card };
        // Rumble runs 0 to 300; the arrow keys move it by 10 and the page keys by 25.
        rumble = new FocusSlider { Minimum = 0, Maximum = 300, TickFrequency = 25, SmallChange = 10, LargeChange = 25, Width = 280, BackColor = Theme.Card };
        deadzoneValue = Theme.Label("", 10f, false, FontStyle.Regular);
        mouseSensValue = Theme.Label("", 10f, false, FontStyle.Regular);
        rumbleValue = Theme.Label("", 10f, false, FontStyle.Regular);
        motion = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Motion controls (gyro)", BackColor = Theme.Card };
        stickSwap = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Swap the sticks (move with the right, camera with the left)", BackColor = Theme.Card };
        camInvX = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Invert the camera horizontally", BackColor = Theme.Card };
        camInvY = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Invert the camera vertically", BackColor = Theme.Card };
        rumbleTriggers = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Rumble in the triggers too", BackColor = Theme.Card };
        // One key button and one pad button per entry of Actions, so the two arrays line up by
        // action index.
        keyButtons = new KeyButton[Actions.Length];
        padButtons = new PadButton[Actions.Length];
        saveControls = Theme.Button("Save controls", true, "");
        defaultKeys = Theme.Button("Default keys", false, "");
        controlsNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
        // The hero has a fixed height of 340 and is docked to the top of the home page layout.
        hero = new Hero { Dock = DockStyle.Top, Height = 340 };
        heroText = Theme.Label("", 10.5f, true, FontStyle.Regular);
        heroChips = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, WrapContents = false };
        heroPlay = Theme.Button("Play", true, "\uE768");
        heroFolder = Theme.Button("Open game folder", false, "\uE8B7");
        heroSetup = Theme.Button("Go to Setup", true, "\uE896");
        // The team row wraps, so a long team flows onto more lines instead of scrolling sideways.
        teamRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Back, WrapContents = true };
        teamTitle = Theme.Label("YOUR TEAM", 8.5f, true, FontStyle.Bold);
        baseBox = Theme.TextBox();
        updateBox = Theme.TextBox();
        dlcBox = Theme.TextBox();
        keysBox = Theme.TextBox();
        targetBox = Theme.TextBox();
        firmwareBox = Theme.TextBox();
        buildButton = Theme.Button("Build", true, "\uE7B8");
        repairButton = Theme.Button("Repair", false, "\uE90F");
        cancelButton = Theme.Button("Cancel", false, "\uE71A");
        cleanupButton = Theme.Button("Clean setup files", false, "\uE896");
        playButton = Theme.Button("Play", true, "\uE768");
        progress = new Bar();
        status = Theme.Label("Choose your files and a target folder, then press Build.", 9.5f, true, FontStyle.Regular);
        elapsedStatus = Theme.Label("", 9.5f, true, FontStyle.Regular);
        details = new ChoiceBox { Text = "Show details", AutoSize = true, ForeColor = Theme.Muted, BackColor = Theme.Card };
        log = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Visible = false,
            BackColor = Theme.Card,
            ForeColor = Theme.Muted,
            BorderStyle = BorderStyle.None,
            Font = new Font("Cascadia Mono", 8.5f),
        };
        fullscreen = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Start in fullscreen", BackColor = Theme.Card };
        windowSizeNote = Theme.Label("Window size applies in windowed mode. Fullscreen uses the monitor; Render scale sets the game's image size.", 9.5f, true, FontStyle.Regular);
        renderScaleNote = Theme.Label("New game: keep 1920 x 1080 through character creation, then choose another Render scale and restart. Other sizes can misplace the preview and ID photo.", 9.5f, true, FontStyle.Regular);
        safeSubmit = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card, Text = "Compatibility mode (try it if the game crashes after the character creation)" };
        keepHotMemory = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card, Text = "Keep hot memory active (try if compatibility mode does not help)" };
        noExclusives = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card, Text = "No version exclusives (the other edition's wild Pokémon spawn here too)" };
        noTradeEvo = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card, Text = "No trade evolutions (they evolve on a level, holding the item they needed if there was one)" };
        replayAsync = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card, Text = "Replay command buffers on a second thread (on by default on Windows)" };
        windowSize = Combo();
        renderScale = Combo();
        fpsLimit = Combo();
        present = Combo();
        upscaler = Combo();
        overlay = Combo();
        population = Combo();
        peopleShown = Combo();
        peopleDetail = Combo();
        pokemonDetail = Combo();
        ao = Combo();
        indirectLight = Combo();
        colour = Combo();
        antiAliasing = Combo();
        dlssModel = Combo();
        frameGen = Combo();
        gpu = Combo();
        opMode = Combo();
        shadowRes = Combo();
        stutter = Combo();
        runAhead = Combo();
        performancePreset = Combo();
        nvidiaPerformancePreset = Combo();
        gpuNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
        rowLabels = [];
        addStreamline = Theme.Button("Download NVIDIA FG files", false, "\uE896");
        fgNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
        stutterNote = Theme.Label("Timing changes that can smooth out hitches when the game streams in Pokémon and objects. Standard starts the next frame earlier; Aggressive also lets threads share processor cores more freely than the console. Aggressive is the default; switch to Off if anything looks wrong.", 9.5f, true, FontStyle.Regular);
        modelDetailNote = Theme.Label("Minimum full-detail distance. An active LOD mod may already use a larger distance. This does not change spawning.", 9.5f, true, FontStyle.Regular);
        peopleShownNote = Theme.Label("How many static town people can have models at once. Higher counts may need more memory.", 9.5f, true, FontStyle.Regular);
        lightingNote = Theme.Label("Screen-space effects on the GPU. They can cost frame time; the game's memory pools stay unchanged.", 9.5f, true, FontStyle.Regular);
        compatibilityNote = Theme.Label("Keep hot memory active sets hot_cool = 0; turning it off restores 300. It may reduce performance over longer play.", 9.5f, true, FontStyle.Regular);
        resizableBarNote = Theme.Label("Resizable BAR can improve PokiNative performance on supported PCs. In your motherboard's UEFI/BIOS, enable Above 4G Decoding and Re-Size BAR (sometimes Smart Access Memory), then restart. Use UEFI boot; check NVIDIA Control Panel > System Information > Resizable BAR: Yes. Menu names vary by motherboard.", 9.5f, true, FontStyle.Regular);
        addDlss = Theme.Button("Download DLSS from NVIDIA", false, "\uE896");
        dlssNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
        upscalerNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
        sharpness = new FocusSlider { Minimum = 0, Maximum = 100, TickFrequency = 10, Width = 280, BackColor = Theme.Card };
        // The label starts at "80". The ValueChanged handler below rewrites it from the slider
        // only once the slider's value changes.
        sharpnessValue = Theme.Label("80", 10f, false, FontStyle.Regular);
        settingsNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
        saveSettings = Theme.Button("Save settings", true, "\uE74E");
        applyPerformancePreset = Theme.Button("Apply preset", false, "");
        applyNvidiaPerformancePreset = Theme.Button("Apply NVIDIA preset", false, "");
        updateStatus = Theme.Label("", 10f, false, FontStyle.Regular);
        checkUpdate = Theme.Button("Check for updates", true, "\uE895");
        installUpdate = Theme.Button("Download and install", false, "\uE896");
        notes = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Theme.Card,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.None,
            Visible = false,
        };
        sidebarLogo = new LogoMark();
        content = new Surface { Dock = DockStyle.Fill, BackColor = Theme.Back, Padding = new Padding(28, 24, 28, 24) };
        pages = [];
        currentPage = "";
        cleanupCard = new Card { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        settingsFile = "";
        fbLauncher = Theme.TextBox();
        fbGpu = Theme.TextBox();
        fbCpu = Theme.TextBox();
        fbRam = Theme.TextBox();
        fbGame = Combo();
        fbUpdate = Combo();
        fbDlc = Combo();
        fbWindows = Combo();
        // MaxLength caps the report at 5000 characters, the same limit the counter label shows.
        fbReport = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Theme.Field,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.None,
            MaxLength = Feedback.ReportLimit,
            Font = new Font("Segoe UI", 10f),
            PlaceholderText = "How does it run? What went wrong? Where? Logs are welcome.",
        };
        fbCount = Theme.Label("0 / 5000", 9f, true, FontStyle.Regular);
        fbNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
        fbSend = Theme.Button("Open on GitHub", true, "\uE8A7");
        fbCopy = Theme.Button("Copy report", false, "\uE8C8");
        fbLog = Theme.Button("Attach log", false, "\uE8E5");
        modList = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Back };
        modNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
        modEmpty = Theme.Label("No mods yet. Add a mod folder or a .zip from NexusMods or another site.", 10f, true, FontStyle.Regular);
        addModFolder = Theme.Button("Add mod folder…", true, "\uE8B7");
        addModZip = Theme.Button("Add .zip…", false, "\uE8B5");
        openMods = Theme.Button("Open mods folder", false, "\uE8B7");
        modMaxSize = Combo();
        modBntxOnly = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card, Text = "Only .bntx texture replacements" };
        mods = [];
        // The pad timer ticks every 30 ms; StartPad below is what uses it.
        padTimer = new System.Windows.Forms.Timer { Interval = 30 };
        padTabs = [];
        padBack = new BackHint { Visible = false, Size = new Size(180, 36) };
        padLastFocus = [];
        saveWhere = Theme.Label("", 9.5f, true, FontStyle.Regular);
        saveInfo = Theme.Label("", 11f, false, FontStyle.Bold);
        saveNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
        exportSave = Theme.Button("Export…", true, "\uEDE1");
        importSave = Theme.Button("Import…", false, "\uE8B5");
        openSaves = Theme.Button("Open folder", false, "\uE8B7");
        restoreBackup = Theme.Button("Restore", false, "\uE81C");
        backups = Combo();

        // Both arguments are only stored here; the Load handler reads them once the form is shown.
        this.updated = updated;
        startTab = tab;
        Text = "PokiNative Launcher";
        Font = new Font("Segoe UI", 10);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        MinimumSize = new Size(1000, 680);
        Size = new Size(1260, 840);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;
        // Uses the icon of the running executable. If that fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        Controls.Add(content); // added before the sidebar, so the sidebar is docked against it
        Controls.Add(Sidebar());
        AddPage("Home", HomePage());
        AddPage("Setup", SetupPage());
        AddPage("Settings", SettingsPage());
        AddPage("Controls", ControlsPage());
        AddPage("Saves", SavesPage());
        AddPage("Mods", ModsPage());
        AddPage("Tools", ToolsPage());
        AddPage("Update", UpdatePage());
        AddPage("Feedback", FeedbackPage());

        // Build and Repair share one method; the flag tells it whether this is a repair.
        buildButton.Click += async (_, _) => await Build(false);
        repairButton.Click += async (_, _) => await Build(true);
        cleanupButton.Click += async (_, _) => await Cleanup();
        // Cancel only signals a running build; when cancel is null, the click does nothing.
        cancelButton.Click += (_, _) => cancel?.Cancel();
        cancelButton.Enabled = false;
        playButton.Click += (_, _) => Play();
        details.CheckedChanged += (_, _) => log.Visible = details.Checked;
        // Every edit of the target path refreshes the window, so the home state follows the folder
        // as it is typed.
        targetBox.TextChanged += (_, _) => RefreshState();
        sharpness.ValueChanged += (_, _) => sharpnessValue.Text = sharpness.Value.ToString();
        saveSettings.Click += (_, _) => SaveGameSettings();
        applyPerformancePreset.Click += (_, _) => ApplyPerformancePreset();
        applyNvidiaPerformancePreset.Click += (_, _) => ApplyNvidiaPerformancePreset();
        addDlss.Click += async (_, _) => await DownloadDlss();
        addStreamline.Click += async (_, _) => await DownloadFrameGeneration();
        // Every graphics handler skips its cross-field changes while loadingGame is set, so stored
        // values are not rewritten while they are being put into the boxes.
        frameGen.SelectedIndexChanged += (_, _) =>
        {
            if (!loadingGame && Value(frameGen) != "0")
            {
                // Frame generation goes with DLSS: set the upscaler and anti-aliasing to match first,
                // the upscaler first, so that leaving fsr2 or fsr3 does not switch frame generation off.
                Select(upscaler, "dlss", "fsr");
                Select(antiAliasing, "1", "0");
            }
            FgStatus();
        };
        // Keeps the pairing rules: anti-aliasing 1 goes with the dlss upscalers, 2 with fsr2 and 0
        // with fsr3. Any other mix moves the upscaler to fsr, and any value other than 1 turns
        // frame generation off.
        antiAliasing.SelectedIndexChanged += (_, _) =>
        {
            if (!loadingGame)
            {
                string index = Value(antiAliasing);
                if (index != "1" && Value(upscaler).StartsWith("dlss"))
                    Select(upscaler, "fsr", "fsr");
                if (index != "2" && Value(upscaler) == "fsr2")
                    Select(upscaler, "fsr", "fsr");
                if (index != "0" && Value(upscaler) == "fsr3")
                    Select(upscaler, "fsr", "fsr");
                if (index != "1")
                    Select(frameGen, "0", "0");
            }
            // The status and row refresh run even during loading, so the DLSS note and row
            // visibility match the loaded values.
            DlssStatus();
            UpdateRows();
        };
        // The reverse direction of the pairing: picking an upscaler sets the anti-aliasing it
        // needs, and any non-dlss upscaler turns frame generation off.
        upscaler.SelectedIndexChanged += (_, _) =>
        {
            string index = Value(upscaler);
            if (!loadingGame && index.StartsWith("dlss"))
                Select(antiAliasing, "1", "0");
            if (!loadingGame && index == "fsr2")
                Select(antiAliasing, "2", "0");
            if (!loadingGame && index == "fsr3")
                Select(antiAliasing, "0", "0");
            if (!loadingGame && !index.StartsWith("dlss"))
                Select(frameGen, "0", "0");
            DlssStatus();
            UpdateRows();
        };
        // A colour change takes effect at once and is saved straight away, unless settings are
        // still loading, without waiting for the Save settings button.
        colour.SelectedIndexChanged += (_, _) =>
        {
            ApplyColour();
            if (!loading)
                SaveSettings();
        };
        gpu.SelectedIndexChanged += (_, _) =>
        {
            // The GPU lock is updated only for a user's choice, not while game settings load.
            if (!loadingGame) UpdateGpuLock();
        };
        checkUpdate.Click += async (_, _) => await CheckUpdate();
        installUpdate.Click += async (_, _) => await InstallUpdate();
        // The install button stays hidden until an update check shows it.
        installUpdate.Visible = false;
        // A dark title bar to match the theme
        HandleCreated += (_, _) => Theme.DarkTitleBar(this);

        StartPad();
        Load += async (_, _) =>
        {
            // Settings load before RefreshState, so the refresh sees the restored target folder.
            LoadSettings();
            RefreshState();
            bool built = targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text));
            // A known start tab other than Setup opens directly; otherwise the page follows the
            // build state. For example, tab "Mods" opens Mods, while "Setup" or an unknown tab
            // opens Home when the game is built and Setup when it is not.
            Show(pages.ContainsKey(startTab) && startTab != "Setup" ? startTab : built ? "Home" : "Setup");
            // The revision the target was built with is read only for a built target; otherwise it
            // stays empty.
            string lastBuilt = built ? Builder.BuiltWith(targetBox.Text) : "";
            // Rebuild automatically after an update or a new build revision, except in a source tree.
            if (built && !Program.DesignCheck && !Builder.IsSourceRoot(Builder.Root(targetBox.Text))
                && (this.updated || lastBuilt != Program.BuildRevision))
            {
                status.Text = $"Updated to version {Program.DisplayVersion}. Rebuilding what changed …";
                await Build(false);
            }
        };
        // Closing during a build asks first. Answering No keeps the window open; any other answer,
        // or no build at all, lets it close.
        FormClosing += (_, e) =>
        {
            if (cancel != null && MessageBox.Show(this, "A build is running. Stop it and close?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
            {
                e.Cancel = true;
                return;
            }
            // Cancelling the running build signals it to stop as the window closes.
            cancel?.Cancel();
        };
    }
}
