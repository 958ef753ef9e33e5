/*
 * Runs the launcher's main window. Static tables pair a stored value with the text shown for it,
 * and combo boxes keep that array in their Tag for Fill to read back when a saved game profile is
 * applied. The graphics handlers keep upscaler, anti-aliasing and frame generation in allowed
 * pairings, but skip that while loadingGame is set so loaded values stay as stored. On load the
 * form reads its settings, picks a start page and may rebuild on its own. A non-null cancel source
 * marks a running build, which both the Stop button and the closing prompt cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VelreVex;

internal partial class MainForm : Form
{
    /// <summary>
    /// Each entry holds an action key, the text shown beside it, and a key name that always appears
    /// in KeyNames. KeyGroup finds an entry by key and uses the same index into keyButtons and
    /// padButtons, so this order must stay aligned with those arrays.
    /// </summary>
    static readonly (string file, string label, string defaultKey)[] Actions =
    {
        ("LSTICK_UP", "Move forward", "w"), ("LSTICK_LEFT", "Move left", "a"),
        ("LSTICK_DOWN", "Move back", "s"), ("LSTICK_RIGHT", "Move right", "d"),
        ("RSTICK_UP", "Camera up", "up"), ("RSTICK_LEFT", "Camera left", "left"),
        ("RSTICK_DOWN", "Camera down", "down"), ("RSTICK_RIGHT", "Camera right", "right"),
        ("A", "A (confirm, talk)", "e"), ("B", "B (back, run)", "lshift"),
        ("X", "X (menu)", "space"), ("Y", "Y", "mouse_l"),
        ("L", "L", "q"), ("R", "R", "r"), ("ZL", "ZL (aim)", "mouse_r"), ("ZR", "ZR (throw)", "f"),
        ("LCLICK", "Left stick press", "lctrl"), ("RCLICK", "Right stick press", "c"),
        ("LEFT", "D-pad left", "1"), ("UP", "D-pad up", "2"),
        ("RIGHT", "D-pad right", "3"), ("DOWN", "D-pad down", "4"),
        ("PLUS", "+ (start)", "tab"), ("MINUS", "- (select)", "m")
    };

    /// <summary>
    /// The third value of every Actions entry is spelled as in this list, so renaming a name here
    /// needs the same change there.
    /// </summary>
    static readonly string[] KeyNames =
    {
        "a","b","c","d","e","f","g","h","i","j","k","l","m","n","o","p","q","r","s","t","u","v","w","x","y","z",
        "0","1","2","3","4","5","6","7","8","9","space","tab","lshift","lctrl","up","down","left","right",
        "mouse_l","mouse_r","mouse_m","mouse_x1","mouse_x2","enter","backspace","rshift","rctrl","lalt",
        "capslock","insert","delete","home","end","pageup","pagedown","f2","f3","f4","f5","f6","f7","f9","f12",
        "num0","num1","num2","num3","num4","num5","num6","num7","num8","num9","num_add","num_sub","num_mul","num_div","num_decimal",
        "minus","equals","lbracket","rbracket","semicolon","apostrophe","comma","period","slash","backslash","grave"
    };

    /// <summary>
    /// In this and the tables below, the first item is the stored value and the second is the
    /// label. Fill matches saved profile values against the first item.
    /// </summary>
    static readonly (string, string)[] PadLayouts =
    {
        ("auto", "Automatic (from the controller)"), ("nintendo", "Nintendo (A on the right)"),
        ("xbox", "Xbox (A at the bottom)"), ("xbox_prompts", "Nintendo positions, Xbox button names")
    };

    /// <summary>
    /// Values use WIDTHxHEIGHT with a lowercase x. Fill relies on that form when it builds a label
    /// for an unlisted saved size, turning "2304x1296" into "2304 × 1296".
    /// </summary>
    static readonly (string, string)[] Sizes =
    {
        ("1280x720", "1280 × 720"), ("1600x900", "1600 × 900"), ("1920x1080", "1920 × 1080"),
        ("2560x1440", "2560 × 1440"), ("3840x2160", "3840 × 2160"),
        ("2560x1080", "2560 × 1080 (21:9)"), ("3440x1440", "3440 × 1440 (21:9)"), ("5120x1440", "5120 × 1440 (32:9)"),
        ("960x720", "960 × 720 (4:3)"), ("1440x1080", "1440 × 1080 (4:3)"),
        ("1200x800", "1200 × 800 (3:2)"), ("1620x1080", "1620 × 1080 (3:2)"),
        ("1280x800", "1280 × 800 (16:10)"), ("1920x1200", "1920 × 1200 (16:10)"),
        ("720x1280", "720 × 1280 (9:16)"), ("1080x1920", "1080 × 1920 (9:16)")
    };

    static readonly (string, string)[] RenderScales =
    {
        ("800x450", "450p (800 × 450)"), ("854x480", "480p (854 × 480)"), ("1280x720", "720p (1280 × 720)"),
        ("1920x1080", "1080p (original)"), ("2560x1440", "1440p (2560 × 1440)"), ("3840x2160", "2160p / 4K (3840 × 2160)"),
        ("2560x1080", "21:9 (2560 × 1080, experimental)"), ("3440x1440", "21:9 (3440 × 1440, experimental)"),
        ("5120x1440", "32:9 (5120 × 1440, experimental)"), ("1440x1080", "4:3 (1440 × 1080, experimental)"),
        ("1620x1080", "3:2 (1620 × 1080, experimental)"), ("1920x1200", "16:10 (1920 × 1200, experimental)"),
        ("1080x1920", "9:16 (1080 × 1920, experimental)")
    };

    /// <summary>
    /// Every value is a number except display, so code reading this choice cannot parse every value
    /// as an integer.
    /// </summary>
    static readonly (string, string)[] Fps =
    {
        ("30", "30"), ("40", "40"), ("45", "45"), ("60", "60 (recommended)"),
        ("90", "90 (experimental)"), ("120", "120 (experimental)"), ("144", "144 (experimental)"),
        ("display", "Display refresh rate (experimental)")
    };

    static readonly (string, string)[] Presents =
    {
        ("mailbox", "Smooth, no tearing (mailbox)"), ("fifo", "V-Sync (fifo)"), ("immediate", "Off, lowest latency (immediate)")
    };

    static readonly (string, string)[] Upscalers =
    {
        ("fsr", "AMD FSR 1"), ("bilinear", "Bilinear"), ("dlss", "NVIDIA DLSS (to the window size)"),
        ("dlss4k", "NVIDIA DLSS 4K (supersampling)"), ("fsr2", "AMD FSR 2 (to window)"),
        ("fsr3", "AMD FSR 3.1.4 (experimental, to window)")
    };

    /// <summary>
    /// These values pair with Upscalers. The dlss upscalers and any frame generation need 1, fsr2
    /// needs 2 and fsr3 needs 0, as AntiAliasingChanged and UpscalerChanged enforce.
    /// </summary>
    static readonly (string, string)[] AntiAliasings =
    {
        ("0", "Game's own"), ("1", "NVIDIA DLAA (RTX)"), ("2", "AMD FSR 2"), ("3", "AMD FSR 3.1.4 (game resolution, experimental)")
    };

    /// <summary>
    /// Choosing any value but 0 makes FgChanged move anti-aliasing to 1 and the upscaler to dlss.
    /// </summary>
    static readonly (string, string)[] FrameGens =
    {
        ("0", "Off"), ("2", "2x (DLSS Frame Generation)"), ("3", "3x (RTX 50)"), ("4", "4x (RTX 50)")
    };

    static readonly (string, string)[] GpuAuto = { ("", "Automatic (best card)") };

    static readonly (string, string)[] OperationModes =
    {
        ("docked", "Docked (1920x1080, full quality)"), ("handheld", "Handheld (1280x720, saves performance)")
    };

    static readonly (string, string)[] DlssModels =
    {
        ("5", "CNN (steady, recommended)"), ("11", "Transformer (sharper, can smear)")
    };

    static readonly (string, string)[] NvidiaPerformancePresets =
    {
        ("dlss", "DLSS (upscale to window)"), ("dlaa", "DLAA (game resolution)")
    };

    static readonly (string, string)[] Overlays = { ("off", "Off"), ("fps", "FPS only"), ("full", "Full") };

    static readonly (string, string)[] Populations =
    {
        ("switch", "Switch (15, default)"), ("switch2", "Switch 2 (40)"), ("enhanced", "Enhanced (80)"),
        ("extreme", "Extreme (120, can lower the frame rate)")
    };

    static readonly (string, string)[] PeopleShown = { ("12", "Game's own (12)"), ("24", "24"), ("36", "36"), ("48", "48") };

    static readonly (string, string)[] PeopleDetails =
    {
        ("1", "Game's own (8 m)"), ("2", "16 m"), ("4", "32 m"), ("6", "48 m"), ("8", "64 m"), ("10", "80 m")
    };

    static readonly (string, string)[] PokemonDetails =
    {
        ("1", "Game's own (10 m)"), ("2", "20 m"), ("4", "40 m"), ("6", "60 m"), ("8", "80 m")
    };

    static readonly (string, string)[] LightingLevels = { ("0", "Off (default)"), ("1", "Low"), ("2", "Medium"), ("3", "High") };

    static readonly (string, string)[] Colours =
    {
        ("auto", "Automatic (from your game)"), ("violet", "Violet"), ("scarlet", "Scarlet")
    };

    static readonly (string, string)[] Stutters =
    {
        ("off", "Off"), ("standard", "Standard (experimental)"), ("aggressive", "Aggressive (default)")
    };

    static readonly (string, string)[] RunAheads =
    {
        ("0", "Off (default)"), ("1", "1 submission in flight"), ("2", "2"), ("3", "3")
    };

    /// <summary>
    /// 0 keeps the original size while off turns sun shadows off, so this value is not purely
    /// numeric.
    /// </summary>
    static readonly (string, string)[] ShadowResolutions =
    {
        ("0", "Original (1024×1024)"), ("2048", "x2 (2048×2048)"), ("3072", "x3 (3072×3072)"),
        ("4096", "x4 (4096×4096)"), ("off", "Disabled (no sun shadows)")
    };

    static readonly (string, string)[] Games = { ("Violet", "Violet"), ("Scarlet", "Scarlet") };

    static readonly (string, string)[] YesNo = { ("Yes", "Yes"), ("No", "No") };

    static readonly (string, string)[] Windows = { ("Windows 11", "Windows 11"), ("Windows 10", "Windows 10") };

    /// <summary>
    /// Copied into an array once, when the class is first used.
    /// </summary>
    static readonly string[] StreamlineFiles = NvidiaRuntimeInstaller.StreamlineRuntimeNames.ToArray();

    static readonly (string, string)[] DlssLicenses =
    {
        ("NVIDIA DLSS SDK license", "https://github.com/NVIDIA/DLSS/blob/v310.9.16/LICENSE.txt")
    };

    static readonly (string, string)[] FrameGenerationLicenses =
    {
        ("NVIDIA Streamline SDK license", "https://github.com/NVIDIA-RTX/Streamline/blob/v2.14.16/license.txt"),
        ("NVIDIA DLSS SDK license", "https://github.com/NVIDIA/DLSS/blob/v310.9.16/LICENSE.txt"),
        ("NVIDIA NGX SDK license", "https://github.com/NVIDIA-RTX/Streamline/blob/v2.14.16/external/ngx-sdk/license.txt"),
        ("NVIDIA Reflex SDK license", "https://github.com/NVIDIA-RTX/Streamline/blob/v2.14.16/external/reflex-sdk-vk/reflex.license.txt")
    };

    /// <summary>
    /// Builds one card of bindings: a bold heading across three auto-sized columns, then one row
    /// per key with its label, its keyButtons entry and, when present, its padButtons entry.
    /// </summary>
    Control KeyGroup((string Heading, string[] Keys) group)
    {
        TableLayoutPanel table = new() { AutoSize = true, ColumnCount = 3, BackColor = Theme.Card, Dock = DockStyle.Top, Margin = new Padding(0, 0, 24, 12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Label heading = Theme.Label(group.Heading, 10.5f, false, FontStyle.Bold);
        heading.Margin = new Padding(0, 4, 0, 6);
        table.Controls.Add(heading, 0, 0);
        table.SetColumnSpan(heading, 3);
        int row = 1;
        foreach (string key in group.Keys)
        {
            // Every key passed in must exist in Actions. A missing key gives -1, and indexing
            // Actions with it throws.
            int index = Array.FindIndex(Actions, x => x.file == key);
            Label label = Theme.Label(Actions[index].label, 10f, false, FontStyle.Regular);
            label.Margin = new Padding(0, 11, 16, 0);
            label.MinimumSize = new Size(150, 0);
            table.Controls.Add(label, 0, row);
            table.Controls.Add(keyButtons[index], 1, row);
            // A null pad button leaves the third cell empty, so that row has only a keyboard
            // binding.
            if (padButtons[index] != null) { table.Controls.Add(padButtons[index], 2, row); }
            row++;
        }
        return table;
    }

    /// <summary>
    /// Lays out the hero's action buttons from the right edge and gives the chips the space left on
    /// the left. Below 950 pixels the Play and folder buttons shrink and every chip is told to fit
    /// compactly.
    /// </summary>
    void AdaptHero()
    {
        bool compact = hero.Width < 950;
        heroPlay.Width = compact ? 120 : 164;
        heroFolder.Width = compact ? 164 : 204;
        Button[] buttons = new[] { heroPlay, heroSetup, heroFolder }.Where(b => b.Visible).ToArray();
        // Total width of the visible buttons plus one 12-pixel gap between each pair. For example,
        // widths 164, 140 and 204 give 508 + 36 - 12 = 532.
        int width = buttons.Sum(b => b.Width + 12) - 12;
        // Right-aligns the row with a 28-pixel margin but never starts it left of 28. A 1200-pixel
        // hero with 532 pixels of buttons starts at 640.
        int x = Math.Max(28, hero.ClientSize.Width - width - 28);
        foreach (Button b in buttons) { b.Location = new Point(x, hero.Height - 74); x += b.Width + 12; }
        foreach (Chip chip in heroChips.Controls.OfType<Chip>()) { chip.Fit(compact); }
        // The chip strip takes what the buttons leave, 1200 - 532 - 68 = 600 in the example above,
        // and never less than 1 pixel wide.
        heroChips.SetBounds(24, hero.Height - 56, Math.Max(1, hero.Width - width - 68), 32);
    }

    /// <summary>
    /// Build and Continue both call Build and differ only in its flag, which is true for Continue.
    /// </summary>
    async void BuildClick(object sender, EventArgs e) { await Build(false); }

    async void ContinueClick(object sender, EventArgs e) { await Build(true); }

    async void CleanClick(object sender, EventArgs e) { await Cleanup(); }

    /// <summary>
    /// Cancels the running build's token. With no build running, cancel is null and nothing
    /// happens.
    /// </summary>
    void StopClick(object sender, EventArgs e) { cancel?.Cancel(); }

    void PlayClick(object sender, EventArgs e) { Play(); }

    void DetailsChanged(object sender, EventArgs e) { log.Visible = details.Checked; }

    void InputChanged(object sender, EventArgs e) { RefreshState(); }

    void SharpnessChanged(object sender, EventArgs e) { sharpnessValue.Text = sharpness.Value.ToString(); }

    void GameSettingChanged(object sender, EventArgs e) { SaveGameSettings(); }

    void PerformancePresetClick(object sender, EventArgs e) { ApplyPerformancePreset(); }

    void NvidiaPerformancePresetClick(object sender, EventArgs e) { ApplyNvidiaPerformancePreset(); }

    async void DownloadDlssClick(object sender, EventArgs e) { await DownloadDlss(); }

    async void DownloadFrameGenerationClick(object sender, EventArgs e) { await DownloadFrameGeneration(); }

    /// <summary>
    /// Frame generation only works with anti-aliasing 1 and a dlss upscaler, so turning it on
    /// selects both. While a game profile is loading, the stored pairing is kept.
    /// </summary>
    void FgChanged(object sender, EventArgs e)
    {
        if (!loadingGame && Value(frameGen) != "0")
        {
            // The upscaler first: leaving fsr2 or fsr3 through anti-aliasing would turn frame generation off.
            Select(upscaler, "dlss", "fsr");
            Select(antiAliasing, "1", "0");
        }
        FgStatus();
    }

    /// <summary>
    /// Each rule drops the upscaler back to fsr when it no longer matches the new anti-aliasing.
    /// Choosing 2 with fsr3 selected gives fsr, and any value but 1 also turns frame generation
    /// off.
    /// </summary>
    void AntiAliasingChanged(object sender, EventArgs e)
    {
        if (!loadingGame)
        {
            string aa = Value(antiAliasing);
            if (aa != "1" && Value(upscaler).StartsWith("dlss")) { Select(upscaler, "fsr", "fsr"); }
            if (aa != "2" && Value(upscaler) == "fsr2") { Select(upscaler, "fsr", "fsr"); }
            if (aa != "0" && Value(upscaler) == "fsr3") { Select(upscaler, "fsr", "fsr"); }
            if (aa != "1") { Select(frameGen, "0", "0"); }
        }
        DlssStatus();
        UpdateRows();
    }

    /// <summary>
    /// Mirrors AntiAliasingChanged from the upscaler side. fsr2 selects anti-aliasing 2, and since
    /// that is not 1 the frame generation rule there agrees with the reset here, so the two
    /// handlers settle rather than swap values back and forth.
    /// </summary>
    void UpscalerChanged(object sender, EventArgs e)
    {
        string up = Value(upscaler);
        if (!loadingGame && up.StartsWith("dlss")) { Select(antiAliasing, "1", "0"); }
        if (!loadingGame && up == "fsr2") { Select(antiAliasing, "2", "0"); }
        if (!loadingGame && up == "fsr3") { Select(antiAliasing, "0", "0"); }
        if (!loadingGame && !up.StartsWith("dlss")) { Select(frameGen, "0", "0"); }
        DlssStatus();
        UpdateRows();
    }

    /// <summary>
    /// The colour is applied at once, but saved only outside settings loading, so LoadSettings does
    /// not write back what it is reading.
    /// </summary>
    void ColourChanged(object sender, EventArgs e)
    {
        ApplyColour();
        if (!loading) { SaveSettings(); }
    }

    /// <summary>
    /// Skipped during a profile load, so a loaded GPU choice does not trigger the lock update.
    /// </summary>
    void GpuChanged(object sender, EventArgs e)
    {
        if (!loadingGame) { UpdateGpuLock(); }
    }

    async void CheckUpdateClick(object sender, EventArgs e) { await CheckUpdate(); }

    async void InstallUpdateClick(object sender, EventArgs e) { await InstallUpdate(); }

    void ApplyDarkTitleBar(object sender, EventArgs e) { Theme.DarkTitleBar(this); }

    /// <summary>
    /// Settings load first, so targetBox and startTab hold saved values before the start page is
    /// chosen.
    /// </summary>
    async void FormLoaded(object sender, EventArgs e)
    {
        LoadSettings();
        RefreshState();
        bool hasGame = targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text));
        // A saved tab is used when it names a known page other than Setup. Otherwise Home opens
        // when the built game executable exists, and Setup opens when it does not.
        Show(pages.ContainsKey(startTab) && startTab != "Setup" ? startTab : hasGame ? "Home" : "Setup");
        string builtWith = hasGame ? Builder.BuiltWith(targetBox.Text) : "";
        // The automatic rebuild runs only for a built game outside the source root and not in a
        // design check. It then needs either the updated flag or a stored build revision that
        // differs from this launcher's.
        if (hasGame && !Program.DesignCheck && !Builder.IsSourceRoot(Builder.Root(targetBox.Text)))
        {
            if (updated || builtWith != Program.BuildRevision)
            {
                status.Text = "Updated to version " + Program.DisplayVersion + ". Rebuilding what changed …";
                await Build(false);
            }
        }
    }

    /// <summary>
    /// A non-null cancel source means a build is running. Answering No keeps the window open, and
    /// any other path cancels the build before the form closes.
    /// </summary>
    void FormClosingAsk(object sender, FormClosingEventArgs e)
    {
        if (cancel != null && MessageBox.Show(this, "A build is running. Stop it and close?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
        {
            e.Cancel = true;
            return;
        }
        cancel?.Cancel();
    }

    /// <summary>
    /// Applies one saved profile entry to a combo box. It does nothing when the box is disabled,
    /// the key is absent, the value is empty, or the value came from a source other than profile or
    /// default.
    /// </summary>
    static void Fill(ComboBox combo, string key, string fallback, ref GameProfile profile)
    {
        if (!combo.Enabled || !profile.map.TryGetValue(key, out var entry) || entry.Value == "" || (entry.From != "profile" && entry.From != "default")) { return; }
        // The Tag must hold the box's value and label array, or the cast throws.
        var values = ((string, string)[])combo.Tag; int match = FindOptionIndex(values, entry.Value);
        // An unlisted value is added as a custom option with a label built from it, and the box is
        // refilled so the new last entry can be selected.
        if (match < 0) { string custom = entry.Value.Trim(); values = values.Append((custom, custom.Replace("x", " × "))).ToArray(); Fill(combo, values); match = values.Length - 1; }
        Select(combo, values[match].Item1, fallback);
    }

    private record Saved(string Base, string Update, string Dlc, string Keys, string Target, string Colour, string Firmware = null);
}
