/*
 * Declares the launcher's main window: the controls for every page as fields, plus the constructor
 * that assembles them and wires their events. The constructor adds the content area and sidebar
 * and registers each page through AddPage. It hooks the buttons to build, play, update and
 * settings actions, and keeps the upscaler, anti-aliasing and frame generation choices consistent
 * with each other. On Load it restores settings, picks the opening page and may start a rebuild.
 * The Home page's team strip is filled from team.json in the profile folder, with icons found
 * through the build's catalog.txt.
 */
using System.Text.Json;

namespace VelreVex;

partial class MainForm : Form
{
  ComboBox padLayout = Combo();
  FocusSlider deadzone = new FocusSlider { Minimum = 0, Maximum = 50, TickFrequency = 5, Width = 280, BackColor = Theme.Card };
  FocusSlider mouseSens = new FocusSlider { Minimum = 1, Maximum = 50, TickFrequency = 5, Width = 280, BackColor = Theme.Card };
  /// <summary>
  /// Rumble runs from 0 to 300, with arrow keys moving it by 10 and page keys by 25.
  /// </summary>
  FocusSlider rumble = new FocusSlider
  {
    Minimum = 0, Maximum = 300, TickFrequency = 25, SmallChange = 10, LargeChange = 25, Width = 280, BackColor = Theme.Card
  };
  Label deadzoneValue = Theme.Label("", 10f, false, FontStyle.Regular);
  Label mouseSensValue = Theme.Label("", 10f, false, FontStyle.Regular);
  Label rumbleValue = Theme.Label("", 10f, false, FontStyle.Regular);
  ChoiceBox motion = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Motion controls (gyro)", BackColor = Theme.Card };
  ChoiceBox stickSwap = new ChoiceBox
  {
    AutoSize = true, ForeColor = Theme.Text, Text = "Swap the sticks (move with the right, camera with the left)", BackColor = Theme.Card
  };
  ChoiceBox camInvX = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Invert the camera horizontally", BackColor = Theme.Card };
  ChoiceBox camInvY = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Invert the camera vertically", BackColor = Theme.Card };
  ChoiceBox rumbleTriggers = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Rumble in the triggers too", BackColor = Theme.Card };
  /// <summary>
  /// Holds one keyboard binding button per entry of Actions, and the next field holds one pad
  /// button per entry, so both arrays line up by index with Actions.
  /// </summary>
  KeyButton[] keyButtons = new KeyButton[Actions.Length];
  PadButton[] padButtons = new PadButton[Actions.Length];
  Button saveControls = Theme.Button("Save controls", true, "");
  Button defaultKeys = Theme.Button("Default keys", false, "");
  Label controlsNote = Theme.Label("", 9.5f, true, FontStyle.Regular);

  Hero hero = new Hero { Dock = DockStyle.Top, Height = 340 };
  Label heroText = Theme.Label("", 10.5f, true, FontStyle.Regular);
  FlowLayoutPanel heroChips = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, WrapContents = false };
  Button heroPlay = Theme.Button("Play", true, "\uE768");
  Button heroFolder = Theme.Button("Open game folder", false, "\uE8B7");
  Button heroSetup = Theme.Button("Go to Setup", true, "\uE896");
  FlowLayoutPanel teamRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Back, WrapContents = true };
  Label teamTitle = Theme.Label("YOUR TEAM", 8.5f, true, FontStyle.Bold);

  TextBox baseBox = Theme.TextBox();
  TextBox updateBox = Theme.TextBox();
  TextBox dlcBox = Theme.TextBox();
  TextBox keysBox = Theme.TextBox();
  TextBox targetBox = Theme.TextBox();
  TextBox firmwareBox = Theme.TextBox();
  Button buildButton = Theme.Button("Build", true, "\uE7B8");
  Button repairButton = Theme.Button("Repair", false, "\uE90F");
  Button cancelButton = Theme.Button("Cancel", false, "\uE71A");
  Button playButton = Theme.Button("Play", true, "\uE768");
  Bar progress = new Bar();
  Label status = Theme.Label("Choose your files and a target folder, then press Build.", 9.5f, true, FontStyle.Regular);
  ChoiceBox details = new ChoiceBox { Text = "Show details", AutoSize = true, ForeColor = Theme.Muted, BackColor = Theme.Card };
  TextBox log = new TextBox
  {
    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill,
    Visible = false, BackColor = Theme.Card, ForeColor = Theme.Muted, BorderStyle = BorderStyle.None,
    Font = new Font("Cascadia Mono", 8.5f)
  };

  ChoiceBox fullscreen = new ChoiceBox { AutoSize = true, ForeColor = Theme.Text, Text = "Start in fullscreen", BackColor = Theme.Card };
  Label windowSizeNote = Theme.Label(
    "Window size applies in windowed mode. Fullscreen uses the monitor; Render scale sets the game's image size.",
    9.5f, true, FontStyle.Regular);
  Label renderScaleNote = Theme.Label(
    "New game: keep 1920 x 1080 through character creation, then choose another Render scale and restart. " +
    "Other sizes can misplace the preview and ID photo.", 9.5f, true, FontStyle.Regular);
  ChoiceBox safeSubmit = new ChoiceBox
  {
    AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card,
    Text = "Compatibility mode (try it if the game crashes after the character creation)"
  };
  ChoiceBox keepHotMemory = new ChoiceBox
  {
    AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card,
    Text = "Keep hot memory active (try if compatibility mode does not help)"
  };
  ChoiceBox noExclusives = new ChoiceBox
  {
    AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card,
    Text = "No version exclusives (the other edition's wild Pokémon spawn here too)"
  };
  ChoiceBox noTradeEvo = new ChoiceBox
  {
    AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card,
    Text = "No trade evolutions (they evolve on a level, holding the item they needed if there was one)"
  };
  ComboBox windowSize = Combo();
  ComboBox renderScale = Combo();
  ComboBox fpsLimit = Combo();
  ComboBox present = Combo();
  ComboBox upscaler = Combo();
  ComboBox overlay = Combo();
  ComboBox population = Combo();
  ComboBox peopleShown = Combo();
  ComboBox peopleDetail = Combo();
  ComboBox pokemonDetail = Combo();
  ComboBox ao = Combo();
  ComboBox indirectLight = Combo();
  ComboBox colour = Combo();
  ComboBox antiAliasing = Combo();
  ComboBox dlssModel = Combo();
  ComboBox frameGen = Combo();
  ComboBox gpu = Combo();
  ComboBox opMode = Combo();
  ComboBox shadowRes = Combo();
  ComboBox stutter = Combo();
  Label gpuNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
  /// <summary>
  /// Maps a settings control to the label of its row, so that label can be looked up from the
  /// control.
  /// </summary>
  Dictionary<Control, Label> rowLabels = new Dictionary<Control, Label>();
  Button addStreamline = Theme.Button("Add Streamline files", false, "\uE8B7");
  Label fgNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
  Label stutterNote = Theme.Label(
    "Experimental timing changes that can smooth out the hitches when the game streams in Pokémon and objects. " +
    "Standard starts the next frame earlier; Aggressive also lets threads share the processor cores more freely, " +
    "which the console does not do. Leave this off if anything looks wrong.", 9.5f, true, FontStyle.Regular);
  Label modelDetailNote = Theme.Label(
    "Minimum full-detail distance. An active LOD mod may already use a larger distance. This does not change spawning.",
    9.5f, true, FontStyle.Regular);
  Label peopleShownNote = Theme.Label(
    "How many static town people can have models at once. Higher counts may need more memory.",
    9.5f, true, FontStyle.Regular);
  Label lightingNote = Theme.Label(
    "Screen-space effects on the GPU. They can cost frame time; the game's memory pools stay unchanged.",
    9.5f, true, FontStyle.Regular);
  Label compatibilityNote = Theme.Label(
    "Keep hot memory active sets hot_cool = 0; turning it off restores 300. It may reduce performance over longer play.",
    9.5f, true, FontStyle.Regular);
  Label resizableBarNote = Theme.Label(
    "Resizable BAR can improve ValteRen performance on supported PCs. In your motherboard's UEFI/BIOS, enable Above 4G " +
    "Decoding and Re-Size BAR (sometimes Smart Access Memory), then restart. Use UEFI boot; check NVIDIA Control Panel > " +
    "System Information > Resizable BAR: Yes. Menu names vary by motherboard.", 9.5f, true, FontStyle.Regular);
  Button addDlss = Theme.Button("Download DLSS from NVIDIA", false, "\uE896");
  Label dlssNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
  FocusSlider sharpness = new FocusSlider { Minimum = 0, Maximum = 100, TickFrequency = 10, Width = 280, BackColor = Theme.Card };
  /// <summary>
  /// Starts at "80" before any value is loaded; the ValueChanged handler in the constructor keeps
  /// it in step with the slider afterwards.
  /// </summary>
  Label sharpnessValue = Theme.Label("80", 10f, false, FontStyle.Regular);
  Label settingsNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
  Button saveSettings = Theme.Button("Save settings", true, "\uE74E");

  Label updateStatus = Theme.Label("", 10f, false, FontStyle.Regular);
  Button checkUpdate = Theme.Button("Check for updates", true, "\uE895");
  Button installUpdate = Theme.Button("Download and install", false, "\uE896");
  TextBox notes = new TextBox
  {
    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Theme.Card,
    ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Visible = false
  };

  LogoMark sidebarLogo = new LogoMark();
  Surface content = new Surface { Dock = DockStyle.Fill, BackColor = Theme.Back, Padding = new Padding(28, 24, 28, 24) };
  /// <summary>
  /// Maps a page name to its navigation button and its page control; AddPage fills in the control
  /// half of each entry.
  /// </summary>
  Dictionary<string, (NavButton, Control)> pages = new Dictionary<string, (NavButton, Control)>();
  /// <summary>
  /// Stays empty until the first page is shown.
  /// </summary>
  string currentPage = "";

  TextBox fbLauncher = Theme.TextBox();
  TextBox fbGpu = Theme.TextBox();
  TextBox fbCpu = Theme.TextBox();
  TextBox fbRam = Theme.TextBox();
  ComboBox fbGame = Combo();
  ComboBox fbUpdate = Combo();
  ComboBox fbDlc = Combo();
  ComboBox fbWindows = Combo();
  /// <summary>
  /// MaxLength caps the report at 5000 characters, the same limit shown by fbCount's starting "0 /
  /// 5000".
  /// </summary>
  TextBox fbReport = new TextBox
  {
    Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Theme.Field,
    ForeColor = Theme.Text, BorderStyle = BorderStyle.None, MaxLength = 5000, Font = new Font("Segoe UI", 10f),
    PlaceholderText = "How does it run? What went wrong? Where? Logs are welcome."
  };
  Label fbCount = Theme.Label("0 / 5000", 9f, true, FontStyle.Regular);
  Label fbNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
  Button fbSend = Theme.Button("Open on GitHub", true, "\uE8A7");
  Button fbCopy = Theme.Button("Copy report", false, "\uE8C8");
  Button fbLog = Theme.Button("Attach log", false, "\uE8E5");

  FlowLayoutPanel modList = new FlowLayoutPanel
  {
    Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Back
  };
  Label modNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
  Label modEmpty = Theme.Label("No mods yet. Add a mod folder or a .zip from NexusMods or another site.", 10f, true, FontStyle.Regular);
  Button addModFolder = Theme.Button("Add mod folder…", true, "\uE8B7");
  Button addModZip = Theme.Button("Add .zip…", false, "\uE8B5");
  Button openMods = Theme.Button("Open mods folder", false, "\uE8B7");
  ComboBox modMaxSize = Combo();
  ChoiceBox modBntxOnly = new ChoiceBox
  {
    AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Card, Text = "Only .bntx texture replacements"
  };
  List<ModEntry> mods = new List<ModEntry>();

  /// <summary>
  /// Ticks every 30 ms.
  /// </summary>
  System.Windows.Forms.Timer padTimer = new System.Windows.Forms.Timer { Interval = 30 };
  List<string> padTabs = new List<string>();
  BackHint padBack = new BackHint { Visible = false, Size = new Size(180, 36) };
  /// <summary>
  /// Remembers a control per tab name.
  /// </summary>
  Dictionary<string, Control> padLastFocus = new Dictionary<string, Control>();

  Label saveWhere = Theme.Label("", 9.5f, true, FontStyle.Regular);
  Label saveInfo = Theme.Label("", 11f, false, FontStyle.Bold);
  Label saveNote = Theme.Label("", 9.5f, true, FontStyle.Regular);
  Button exportSave = Theme.Button("Export…", true, "\uEDE1");
  Button importSave = Theme.Button("Import…", false, "\uE8B5");
  Button openSaves = Theme.Button("Open folder", false, "\uE8B7");
  Button restoreBackup = Theme.Button("Restore", false, "\uE81C");
  ComboBox backups = Combo();

  bool updated;
  string startTab;

  /// <summary>
  /// The updated flag and the requested tab are kept in fields, because the Load handler reads them
  /// after construction.
  /// </summary>
  public MainForm(bool updated, string tab = "Setup")
  {
    this.updated = updated;
    startTab = tab;
    Text = "ValteRen Launcher";
    Font = new Font("Segoe UI", 10f);
    BackColor = Theme.Back;
    ForeColor = Theme.Text;
    MinimumSize = new Size(1000, 680);
    Size = new Size(1260, 840);
    DoubleBuffered = true;
    StartPosition = FormStartPosition.CenterScreen;
    try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
    // WinForms docks later-added controls first, so the sidebar claims its edge before the
    // Fill-docked content takes the space that is left.
    Controls.Add(content);
    Controls.Add(Sidebar());
    AddPage("Home", HomePage());
    AddPage("Setup", SetupPage());
    AddPage("Settings", SettingsPage());
    AddPage("Controls", ControlsPage());
    AddPage("Saves", SavesPage());
    AddPage("Mods", ModsPage());
    AddPage("Update", UpdatePage());
    AddPage("Feedback", FeedbackPage());

    // Build(false) is a normal build and Build(true) is a repair; Cancel only signals the cancel
    // source of a running build and stays disabled until one starts.
    buildButton.Click += async (_, _) => await Build(false);
    repairButton.Click += async (_, _) => await Build(true);
    cancelButton.Click += (_, _) => cancel?.Cancel();
    cancelButton.Enabled = false;
    playButton.Click += (_, _) => Play();
    details.CheckedChanged += (_, _) => log.Visible = details.Checked;
    targetBox.TextChanged += (_, _) => RefreshState();
    sharpness.ValueChanged += (_, _) => sharpnessValue.Text = sharpness.Value.ToString();
    saveSettings.Click += (_, _) => SaveGameSettings();
    addDlss.Click += async (_, _) => await DownloadDlss();
    addStreamline.Click += (_, _) => AddStreamline();
    // Turning frame generation on moves the upscaler to DLSS and anti-aliasing to mode "1". The
    // other two handlers switch frame generation back to "0" whenever either stops being that
    // pair. The loadingGame guard stops these cross-changes while saved values are being loaded
    // into the combos.
    frameGen.SelectedIndexChanged += (_, _) =>
    {
      if (!loadingGame && Value(frameGen) != "0")
      {
        Select(upscaler, "dlss", "fsr");
        Select(antiAliasing, "1", "0");
      }
      FgStatus();
    };
    antiAliasing.SelectedIndexChanged += (_, _) =>
    {
      if (!loadingGame)
      {
        var mode = Value(antiAliasing);
        // DLSS needs anti-aliasing mode "1" and fsr2 needs mode "2". For example, picking mode "2"
        // while a DLSS upscaler is selected falls back to "fsr" and turns frame generation off.
        if (mode != "1" && Value(upscaler).StartsWith("dlss")) Select(upscaler, "fsr", "fsr");
        if (mode != "2" && Value(upscaler) == "fsr2") Select(upscaler, "fsr", "fsr");
        if (mode != "1") Select(frameGen, "0", "0");
      }
      DlssStatus();
      UpdateRows();
    };
    upscaler.SelectedIndexChanged += (_, _) =>
    {
      // This is the reverse of the anti-aliasing rule: choosing a DLSS upscaler forces mode "1",
      // choosing fsr2 forces mode "2", and any upscaler other than DLSS turns frame generation
      // off.
      if (!loadingGame && Value(upscaler).StartsWith("dlss")) Select(antiAliasing, "1", "0");
      if (!loadingGame && Value(upscaler) == "fsr2") Select(antiAliasing, "2", "0");
      if (!loadingGame && !Value(upscaler).StartsWith("dlss")) Select(frameGen, "0", "0");
      UpdateRows();
    };
    // The colour choice is applied at once, even while loading. It is saved only outside the
    // loading phase, which uses the loading flag rather than loadingGame.
    colour.SelectedIndexChanged += (_, _) =>
    {
      ApplyColour();
      if (!loading) SaveSettings();
    };
    gpu.SelectedIndexChanged += (_, _) =>
    {
      if (!loadingGame) UpdateGpuLock();
    };
    checkUpdate.Click += async (_, _) => await CheckUpdate();
    installUpdate.Click += async (_, _) => await InstallUpdate();
    installUpdate.Visible = false;
    // The dark title bar is applied once the window handle exists.
    HandleCreated += (_, _) => Theme.DarkTitleBar(this);
    StartPad();

    // Settings must load before RefreshState and the built check, because both read targetBox.
    Load += async (_, _) =>
    {
      LoadSettings();
      RefreshState();
      // A build counts as present only when a target folder is set and the game executable exists
      // inside it.
      var built = targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text));
      // A requested tab opens only if such a page exists and it is not Setup. Otherwise Home opens
      // when a build exists and Setup when none does. For example, "Mods" with a build opens Mods,
      // while "Setup" with a build opens Home.
      Show(pages.ContainsKey(startTab) && startTab != "Setup" ? startTab : built ? "Home" : "Setup");
      var builtWith = built ? Builder.BuiltWith(targetBox.Text) : "";
      // A rebuild starts on its own only for an existing build whose root is not a source root,
      // outside a design check, and only when the launcher was just updated or the build records a
      // version other than Program.Version.
      if (built && !Program.DesignCheck && !Builder.IsSourceRoot(Builder.Root(targetBox.Text))
          && (this.updated || builtWith != Program.Version))
      {
        status.Text = "Updated to version " + Program.Version + ". Rebuilding what changed …";
        await Build(false);
      }
    };
    FormClosing += (_, e) =>
    {
      // A non-null cancel means a build is running. Answering No keeps the window open; otherwise
      // the build is cancelled as the window closes.
      if (cancel != null && MessageBox.Show(this, "A build is running. Stop it and close?", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
      {
        e.Cancel = true;
        return;
      }
      cancel?.Cancel();
    };
  }

  /// <summary>
  /// Each page fills the content area, scrolls when it is scrollable, gets the dark scrollbars and
  /// starts hidden.
  /// </summary>
  void AddPage(string name, Control page)
  {
    page.Dock = DockStyle.Fill;
    if (page is ScrollableControl scroll) scroll.AutoScroll = true;
    DarkScroll.Apply(page);
    page.Visible = false;
    content.Controls.Add(page);
    // Keeps the navigation button already stored under this name and adds the page beside it. The
    // dictionary indexer throws KeyNotFoundException if no entry exists for the name, so the entry
    // must be present before this call.
    pages[name] = (pages[name].Item1, page);
  }

  // The team strip on Home.
  void RefreshTeam(bool built)
  {
    // Layout is suspended while the strip is emptied and refilled, and resumed once at the end.
    teamRow.SuspendLayout();
    while (teamRow.Controls.Count > 0) teamRow.Controls[0].Dispose();
    var cards = new List<TeamCard>();
    try
    {
      var profile = ProfileDir();
      var path = profile == null ? "" : Path.Combine(profile, "team.json");
      // The team is read only when a build exists. The file holds a "team" array of entries with
      // species, nickname and level, and optional form and shiny fields; a missing form means 0
      // and a missing shiny means not shiny.
      if (built && File.Exists(path))
      {
        var icons = IconCatalog();
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var pk in doc.RootElement.GetProperty("team").EnumerateArray())
        {
          var species = pk.GetProperty("species").GetInt32();
          var form = pk.TryGetProperty("form", out var formElement) ? formElement.GetInt32() : 0;
          cards.Add(new TeamCard
          {
            Nick = pk.GetProperty("nickname").GetString() ?? "",
            Level = pk.GetProperty("level").GetInt32() is var level && level > 0 ? $"Lv. {level}" : "",
            Shiny = pk.TryGetProperty("shiny", out var shiny) && shiny.GetBoolean(),
            Icon = LoadIcon(icons, species, form)
          });
        }
      }
    }
    catch
    {
      // Any error while reading or parsing disposes the cards made so far, so a half-read team
      // never shows.
      foreach (var old in cards) old.Dispose();
      cards.Clear(); // a torn file just hides the strip
    }
    // The title and the strip appear only when at least one card was made.
    teamTitle.Visible = teamRow.Visible = cards.Count > 0;
    teamRow.Controls.AddRange(cards.ToArray());
    LayoutTeam();
    teamRow.ResumeLayout(true);
  }

  // Species and form to icon file, from the build's icon catalog.
  Dictionary<(int, int), string> IconCatalog()
  {
    // Each line of catalog.txt must have exactly three space-separated parts: species, form and an
    // icon name. The name maps to that name plus ".png" in the icons folder. Lines that fail to
    // parse are skipped.
    var catalog = new Dictionary<(int, int), string>();
    try
    {
      var icons = Path.Combine(Builder.Root(targetBox.Text), "build", "game", "icons");
      foreach (var line in File.ReadAllLines(Path.Combine(icons, "catalog.txt")))
      {
        var parts = line.Split(' ');
        if (parts.Length == 3 && int.TryParse(parts[0], out var species)
                              && int.TryParse(parts[1], out var form))
          catalog.TryAdd((species, form), Path.Combine(icons, parts[2] + ".png"));
      }
    }
    catch { }
    // A read error returns whatever was collected before it, possibly nothing, so a missing
    // catalog just leaves cards without icons.
    return catalog;
  }

  static Image? LoadIcon(Dictionary<(int, int), string> icons, int species, int form)
  {
    // a form the catalog lacks falls back to the species's base form
    if (!icons.TryGetValue((species, form), out var path) && !icons.TryGetValue((species, 0), out path))
      return null;
    // A catalog entry whose file is gone, or an image that fails to load, gives a card with no
    // icon rather than an error.
    try
    {
      if (!File.Exists(path)) return null;
      using var sheet = Image.FromFile(path);
      return new Bitmap(sheet); // copy out so the file is not kept open
    }
    catch
    {
      return null;
    }
  }

  // This game folder's most recent start from this copy's launch log, or none.
  DateTime? LastPlayed()
  {
    try
    {
      // A matching log line ends with " exe=" plus this build's executable, then " cwd=" plus its
      // root, compared without regard to case. The text before " exe=" is read as the start time.
      var suffix = " exe=" + Builder.Exe(targetBox.Text) + " cwd=" + Builder.Root(targetBox.Text);
      // Lines whose time does not parse are dropped and the last remaining match wins. With no
      // matching line, or no log file at all, the result is null.
      return File.ReadLines(Path.Combine(AppContext.BaseDirectory, "launcher-start.log"))
        .Where(line => line.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        .Select(line => DateTime.TryParse(line[..line.IndexOf(" exe=", StringComparison.Ordinal)],
                                          out var at) ? (DateTime?)at : null)
        .Where(time => time.HasValue).LastOrDefault();
    }
    catch { return null; }
  }
}
