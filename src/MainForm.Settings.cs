/*
 * The Settings page: the graphics and performance editor of the built game's valteren.ini, the two
 * preset choosers, and what the built exe itself reports. DetectGpus asks the exe for its adapters
 * (--list-gpus) and ApplyProbeSettings for the values it runs with (--print-settings), so keys the
 * ini lacks show the game's own values. UpdateRows shows only the rows the chosen upscaler and
 * anti-aliasing use, and UpdateGpuLock locks what needs an NVIDIA card while it cannot be used.
 */
using System.Diagnostics;

namespace VelreVex;

/// <summary>What the built game reports of its settings: key to value and where it came from.</summary>
struct GameProfile
{
    public Dictionary<string, (string Value, string From)> map;
}

partial class MainForm
{
    Control SettingsPage()
    {
        var page = new Panel { BackColor = Theme.Back };
        Fill(windowSize, Sizes);
        Fill(renderScale, RenderScales);
        Fill(fpsLimit, Fps);
        Fill(present, Presents);
        Fill(gpu, GpuAuto);
        Fill(opMode, OperationModes);
        Fill(upscaler, Upscalers);
        Fill(antiAliasing, AntiAliasings);
        Fill(dlssModel, DlssModels);
        Fill(frameGen, FrameGens);
        Fill(overlay, Overlays);
        Fill(population, Populations);
        Fill(peopleShown, PeopleShown);
        Fill(peopleDetail, PeopleDetails);
        Fill(pokemonDetail, PokemonDetails);
        Fill(ao, LightingLevels);
        Fill(indirectLight, LightingLevels);
        Fill(shadowRes, ShadowResolutions);
        Fill(stutter, Stutters);
        Fill(runAhead, RunAheads);
        Fill(performancePreset, PerformancePresets.Names.Select(n => (n, n)).ToArray());
        Fill(nvidiaPerformancePreset, NvidiaPerformancePresets);
        Select(performancePreset, PerformancePresets.Names[0], "");
        Select(nvidiaPerformancePreset, NvidiaPerformancePresets[0].Item1, "");
        foreach (var combo in new[] { windowSize, renderScale, fpsLimit, present, gpu, opMode, upscaler, antiAliasing, dlssModel,
            frameGen, overlay, population, peopleShown, peopleDetail, pokemonDetail, ao, indirectLight, shadowRes, stutter,
            runAhead, performancePreset, nvidiaPerformancePreset })
            combo.Width = 360;
        foreach (var note in new[] { windowSizeNote, renderScaleNote, gpuNote, upscalerNote, dlssNote, fgNote, peopleShownNote,
            modelDetailNote, lightingNote, stutterNote, compatibilityNote, resizableBarNote })
            note.MaximumSize = new Size(620, 0);

        // Two columns as on the Controls page: labels size to their text, the controls take the rest.
        TableLayoutPanel rows()
        {
            var grid = Grid(2);
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return grid;
        }
        Control title(string text)
        {
            var label = Theme.Label(text, 11f, false, FontStyle.Bold);
            label.Padding = new Padding(0, 0, 0, 8);
            return label;
        }
        // A chooser with its Apply button on one line.
        Control pair(Control chooser, Control apply)
        {
            chooser.Margin = new Padding(0, 7, 8, 0);
            var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Card, Margin = new Padding(0) };
            line.Controls.Add(chooser);
            line.Controls.Add(apply);
            return line;
        }

        var presets = rows();
        SettingRow(presets, "Performance preset", pair(performancePreset, applyPerformancePreset));
        SettingRow(presets, "NVIDIA preset", pair(nvidiaPerformancePreset, applyNvidiaPerformancePreset));

        var display = rows();
        SettingRow(display, "Display", fullscreen);
        SettingRow(display, "Window size", windowSize);
        SettingRow(display, "", windowSizeNote);
        SettingRow(display, "Render scale", renderScale);
        SettingRow(display, "", renderScaleNote);
        SettingRow(display, "Frame rate limit", fpsLimit);
        SettingRow(display, "Frame sync", present);
        SettingRow(display, "Operation mode", opMode);
        SettingRow(display, "Graphics card", gpu);
        SettingRow(display, "", gpuNote);
        SettingRow(display, "Performance overlay", overlay);

        var image = rows();
        SettingRow(image, "Upscaler", upscaler);
        SettingRow(image, "", upscalerNote);
        SettingRow(image, "Anti-aliasing", antiAliasing);
        SettingRow(image, "", addDlss);
        SettingRow(image, "", dlssNote);
        SettingRow(image, "DLSS model", dlssModel);
        SettingRow(image, "Sharpness", Slider(sharpness, sharpnessValue));
        SettingRow(image, "Frame generation", frameGen);
        SettingRow(image, "", addStreamline);
        SettingRow(image, "", fgNote);

        var world = rows();
        SettingRow(world, "Wild Pokémon", population);
        SettingRow(world, "Town people shown", peopleShown);
        SettingRow(world, "", peopleShownNote);
        SettingRow(world, "People detail", peopleDetail);
        SettingRow(world, "Pokémon detail", pokemonDetail);
        SettingRow(world, "", modelDetailNote);
        SettingRow(world, "Ambient occlusion", ao);
        SettingRow(world, "Indirect light", indirectLight);
        SettingRow(world, "", lightingNote);
        SettingRow(world, "Sun shadows", shadowRes);
        SettingRow(world, "Gameplay", noExclusives);
        SettingRow(world, "", noTradeEvo);

        var performance = rows();
        SettingRow(performance, "Stutter reduction", stutter);
        SettingRow(performance, "", stutterNote);
        SettingRow(performance, "Run-ahead", runAhead);
        SettingRow(performance, "Rendering", replayAsync);
        SettingRow(performance, "Compatibility", safeSubmit);
        SettingRow(performance, "", keepHotMemory);
        SettingRow(performance, "", compatibilityNote);
        SettingRow(performance, "Resizable BAR", resizableBarNote);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Back };
        settingsNote.Margin = new Padding(6, 10, 0, 0);
        settingsNote.MaximumSize = new Size(620, 0);
        buttons.Controls.Add(saveSettings);
        buttons.Controls.Add(settingsNote);
        // Window size matters only in windowed mode, as LoadGameSettings sets it.
        fullscreen.CheckedChanged += (_, _) => windowSize.Enabled = fullscreen.Enabled && !fullscreen.Checked;

        // Docked to the top, so the control added last is highest: the page is added bottom-up.
        page.Controls.Add(buttons);
        foreach (var card in new[] { CardOf(title("Performance"), performance), CardOf(title("World and detail"), world),
            CardOf(title("Image quality"), image), CardOf(title("Display"), display), CardOf(title("Presets"), presets) })
        {
            page.Controls.Add(Spacer(14));
            page.Controls.Add(card);
        }
        page.Controls.Add(Header("Settings", "How the game looks and runs. They are kept in valteren.ini beside the game; in the game, F1 or Esc opens the same settings."));
        return page;
    }

    /// <summary>Shows only the rows the chosen upscaler and anti-aliasing use, each with its label.</summary>
    void UpdateRows()
    {
        var up = Value(upscaler);
        var aa = Value(antiAliasing);
        void show(Control control, bool on)
        {
            control.Visible = on;
            if (rowLabels.TryGetValue(control, out var label)) label.Visible = on;
        }
        // The DLSS model and the frame-generation files belong to DLAA/DLSS (anti-aliasing 1); the
        // DLSS download also offers DLAA when the game's own anti-aliasing is chosen.
        show(dlssModel, aa == "1");
        show(addDlss, aa is "0" or "1" && up != "fsr3");
        show(addStreamline, aa == "1");
        show(fgNote, aa == "1");
        // Sharpness is the AMD upscalers' sharpening pass.
        show(sharpness.Parent!, up.StartsWith("fsr") || aa is "2" or "3");
        upscalerNote.Text = up switch
        {
            "dlss" or "dlss4k" => "DLSS brings its own anti-aliasing: NVIDIA DLAA is chosen with it.",
            "fsr2" => "FSR 2 brings its own anti-aliasing: AMD FSR 2 is chosen with it.",
            "fsr3" => "Experimental: FSR 3.1.4 scales to the window and keeps the game's own anti-aliasing.",
            _ => "",
        };
        show(upscalerNote, upscalerNote.Text != "");
    }

    /// <summary>
    /// Locks what needs an NVIDIA card or a finished download while a download runs or while the
    /// chosen card cannot use it, and says why in gpuNote.
    /// </summary>
    void UpdateGpuLock()
    {
        var hasGame = targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text));
        var busy = dlssDownloading || frameGenDownloading;
        // Automatic takes the best card, so it counts as NVIDIA unless the game lists none; with no
        // list at all nothing is known, and nothing is locked.
        var chosen = Value(gpu);
        var names = chosen != "" ? new[] { chosen } : gpuCacheItems.Select(g => g.label).ToArray();
        var nvidia = names.Length == 0 || names.Any(n => n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
        foreach (var control in new Control[] { addDlss, dlssModel, frameGen, addStreamline, nvidiaPerformancePreset, applyNvidiaPerformancePreset })
            control.Enabled = hasGame && !busy && nvidia;
        gpuNote.Text = !hasGame ? ""
            : busy ? "The NVIDIA options are locked until the download has finished."
            : !nvidia ? (chosen != "" ? chosen : "The game found no NVIDIA card; this PC") + " cannot use DLAA, DLSS or frame generation: they need an NVIDIA RTX card."
            : "";
        gpuNote.Visible = rowLabels[gpuNote].Visible = gpuNote.Text != "";
    }

    /// <summary>
    /// Fills the card list from the game's own adapter list (asked once per exe), after Automatic;
    /// a pinned card that is not listed now stays, so saving does not drop it.
    /// </summary>
    void DetectGpus(string exe, string? pinned)
    {
        if (exe != gpuCacheExe)
        {
            gpuCacheItems = exe == "" ? [] : Probe(exe, "--list-gpus")
                .Select(line => line.Split('\t'))
                .Where(f => f.Length >= 2 && f[1].Trim() != "")
                .Select(f => (f[0].Trim(), f[1].Trim()))
                .ToArray();
            gpuCacheExe = exe;
        }
        var items = GpuAuto.Concat(gpuCacheItems.Select(g => (g.label, g.label))).ToList();
        if (!string.IsNullOrEmpty(pinned) && !items.Any(i => i.Item1 == pinned))
            items.Add((pinned!, pinned + " (not found now)"));
        Fill(gpu, items.ToArray());
        Select(gpu, pinned, "");
        UpdateGpuLock();
    }

    /// <summary>
    /// Shows the game's own values for the keys its ini lacks, as the exe reports them; the report
    /// is kept while neither the exe nor its ini changes.
    /// </summary>
    void ApplyProbeSettings(string exe)
    {
        var ini = Path.Combine(Path.GetDirectoryName(exe)!, "valteren.ini");
        var stamp = $"{File.GetLastWriteTimeUtc(exe).Ticks} {File.GetLastWriteTimeUtc(ini).Ticks}";
        if (settingsCache == null || settingsCacheExe != exe || settingsCacheStamp != stamp)
        {
            settingsCache = [];
            // Keys the game took from the ini were read from it already; what it took from its
            // profile or its defaults is kept, and applied alike as the game's profile.
            foreach (var f in Probe(exe, "--print-settings").Select(line => line.Split('\t')))
                if (f.Length >= 4 && f[2] is "profile" or "default")
                    settingsCache[f[0]] = (f[1], f[3]);
            settingsCacheExe = exe;
            settingsCacheStamp = stamp;
        }
        // A number is capped at the top of the range the game reports for it ("1-48").
        var profile = new GameProfile
        {
            map = settingsCache.ToDictionary(s => s.Key, s => (
                int.TryParse(s.Value.range[(s.Value.range.LastIndexOf('-') + 1)..], out var max) ? CapDetailSetting(s.Value.value, max)! : s.Value.value,
                "profile")),
        };
        loadingGame = true;
        foreach (var (box, key, fallback) in new (ComboBox, string, string)[]
        {
            (windowSize, "window_size", "1920x1080"), (renderScale, "output_res", "1920x1080"), (fpsLimit, "fps_limit", "60"),
            (present, "vk_present", "mailbox"), (opMode, "operation_mode", "docked"), (dlssModel, "dlaa_preset", "5"),
            (frameGen, "framegen", "0"), (overlay, "perf_overlay", "off"), (population, "population", "switch"),
            (peopleShown, "people_shown", "12"), (peopleDetail, "people_detail", "1"), (pokemonDetail, "pokemon_detail", "1"),
            (ao, "ao", "0"), (indirectLight, "indirect_light", "0"), (shadowRes, "shadow_res", "0"), (runAhead, "run_ahead", "0"),
        })
            Fill(box, key, fallback, ref profile);
        loadingGame = false;
        UpdateRows();
    }

    /// <summary>The lines the built exe prints for a probe flag; none when it cannot be run.</summary>
    static string[] Probe(string exe, string flag)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe, flag)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
            })!;
            var lines = process.StandardOutput.ReadToEnd().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            process.WaitForExit();
            return lines;
        }
        catch (Exception) { return []; }
    }

    /// <summary>The index of a stored value in a table, ignoring case and surrounding spaces.</summary>
    static int FindOptionIndex((string, string)[] values, string value) =>
        Array.FindIndex(values, v => string.Equals(v.Item1, value.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A number above the list's largest entry becomes that entry; anything else is kept.</summary>
    static string? CapDetailSetting(string? value, int max) =>
        int.TryParse(value, out var number) && number > max ? max.ToString() : value;

    /// <summary>Sets the boxes of the chosen performance preset; Save settings writes them.</summary>
    void ApplyPerformancePreset()
    {
        var preset = PerformancePresets.Get(Value(performancePreset));
        foreach (var (box, value) in new (ComboBox, string)[]
        {
            (shadowRes, preset.ShadowResolution), (ao, preset.AmbientOcclusion), (indirectLight, preset.IndirectLight),
            (population, preset.Population), (peopleShown, preset.PeopleShown), (peopleDetail, preset.PeopleDetail),
            (pokemonDetail, preset.PokemonDetail), (stutter, preset.StutterReduction), (runAhead, preset.RunAhead),
        })
            Select(box, value, Value(box));
        settingsNote.Text = Value(performancePreset) + " preset chosen. Press Save settings to keep it.";
    }

    /// <summary>
    /// Sets upscaler and anti-aliasing for the chosen NVIDIA preset through their own handlers:
    /// DLSS to the window, or DLAA at the game's resolution.
    /// </summary>
    void ApplyNvidiaPerformancePreset()
    {
        if (Value(nvidiaPerformancePreset) == "dlss")
            Select(upscaler, "dlss", "fsr");
        else
        {
            Select(upscaler, "fsr", "fsr");
            Select(antiAliasing, "1", "0");
        }
        settingsNote.Text = nvidiaPerformancePreset.Text + " chosen. Press Save settings to keep it.";
    }
}
