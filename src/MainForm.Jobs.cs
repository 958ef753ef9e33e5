/*
 * Builds the game from the chosen inputs, frees build-only space, starts the game, edits its
 * valteren.ini, fetches optional graphics runtimes, and checks for and installs launcher updates. A
 * non-null `cancel` is the busy marker: Build sets it for the length of a run, and SetBusy,
 * RefreshState and Cleanup read it to decide which actions are allowed. Every handler derives the
 * game's paths from targetBox.Text through Builder, so whether the built executable exists decides
 * if Play, Repair, cleanup and the settings editor are offered. LoadGameSettings fills the
 * controls from the ini and SaveGameSettings merges them back, testing each value against the same
 * defaults.
 */
using System.Diagnostics;
using System.Text.Json;

namespace VelreVex;

internal partial class MainForm : Form
{
    // ---------- Build ----------

    private async Task Build(bool repair)
    {
        // Inputs are checked before anything is saved or locked; on a problem the user is sent to
        // the Setup page with the message and nothing else changes.
        var issue = CheckInputs();
        if (issue != null)
        {
            Show("Setup");
            MessageBox.Show(this, issue, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Settings are saved before the build starts, so the chosen paths are kept even if the
        // build fails or the launcher closes during the run.
        SaveSettings();
        // The paths are copied out of the boxes once here, so the builder works from this snapshot
        // for the whole run.
        var inputs = new Inputs(baseBox.Text, updateBox.Text, dlcBox.Text, keysBox.Text, targetBox.Text, firmwareBox.Text);
        var elapsedWatch = Stopwatch.StartNew();
        // A one-second Windows Forms timer ticks on the UI thread, so the elapsed time keeps
        // updating even while the builder reports nothing.
        var elapsedTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // The elapsed time is measured here and printed next to the step's own progress.
        void Stamp() => status.Text = $"{status.Text.Split(" · elapsed ")[0]} · elapsed {FormatElapsed(elapsedWatch.Elapsed)}";
        // Stamp splits on the elapsed suffix and keeps only the step text in front of it, so
        // "Unpacking · elapsed 00:01:05" becomes "Unpacking · elapsed 00:01:06" instead of growing
        // a second suffix.
        elapsedTimer.Tick += (_, _) => Stamp();
        try
        {
            Stamp();
            elapsedTimer.Start();
            // Cancel stays non-null until the run ends, whether it succeeded, failed or was
            // stopped. RefreshState and Cleanup read it as the busy marker.
            cancel = new CancellationTokenSource();
            SetBusy(true);
            // Home's Play follows the same busy marker; at the end, RefreshState redraws Home again.
            RefreshHome();
            log.Clear();
            status.ForeColor = Theme.Muted;
            // The Status callback adds the elapsed suffix itself, so each status line carries
            // exactly one suffix for Stamp's split to find.
            var builder = new Builder
            {
                Status = text => { status.Text = $"{text} · elapsed {FormatElapsed(elapsedWatch.Elapsed)}"; },
                Percent = percent => progress.Value = percent,
                Log = line => { log.AppendText(line + Environment.NewLine); }
            };
            string? error;
            try
            {
                error = await builder.Run(inputs, repair, cancel.Token);
                // The builder's input message replaces the generic error only when Run also
                // returned an error, so a recorded input problem never turns a success into a
                // failure.
                if (error != null && builder.InputProblem != null)
                {
                    error = builder.InputProblem;
                }
            }
            catch (OperationCanceledException)
            {
                // A stop is handled as an error, so the success path below, which records the
                // build as done, is skipped.
                error = "Stopped. The next Build goes on where it stopped.";
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }
            finally
            {
                // The timer and stopwatch stop before the last Stamp, so the elapsed figure stays
                // frozen next to the outcome.
                elapsedTimer.Stop();
                elapsedWatch.Stop();
                Stamp();
            }
            // Cancel is cleared before SetBusy and RefreshState run, so both see the launcher as idle.
            cancel = null;
            SetBusy(false);
            // RefreshState checks again whether the executable exists, so a fresh build enables Play
            // and Repair and renames Build to Rebuild.
            RefreshState();
            if (error == null)
            {
                // Only a run with no error is recorded as built.
                Builder.NoteBuilt(targetBox.Text);
                status.Text = "Done! Press Play, or use the shortcut in your target folder.";
                status.ForeColor = Theme.Text;
            }
            else
            {
                status.Text = "Error: " + error;
                status.ForeColor = Theme.Error;
                // The log path comes from the snapshot's target, which is the folder the run
                // actually used.
                MessageBox.Show(this, "The build did not work:\n\n" + error + "\n\nThe full log is in " +
                    Path.Combine(Builder.Root(inputs.Target), "launcher.log"), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // The timer is disposed whether the build returned normally or threw.
            elapsedTimer.Dispose();
        }
    }

    /// <summary>
    /// Hours come from TotalHours, so runs longer than a day keep counting: 25 h 3 min 7 s gives
    /// 25:03:07, not 01:03:07.
    /// </summary>
    internal static string FormatElapsed(TimeSpan elapsed) =>
        $"{(long)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";

    private async Task Cleanup()
    {
        // Cleanup runs only when no build is running and a built executable exists in the target
        // folder.
        if (cancel != null || targetBox.Text == "" || !File.Exists(Builder.Exe(targetBox.Text)))
        {
            return;
        }
        if (MessageBox.Show(this,
                "This removes generated C, intermediate objects, copied compiler/tool files, and build source files.\n\n" +
                "The game executable, required game data, settings, saves, and shader caches are preserved.\n\n" +
                "A later rebuild will take longer because those files must be unpacked and generated again.",
                "Free disk space?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // The card stays disabled while the removal runs, so a second click cannot start another
        // cleanup.
        cleanupCard.Enabled = false;
        log.Clear();
        status.ForeColor = Theme.Muted;
        status.Text = "Cleaning up build-only files …";
        try
        {
            // The removal runs off the UI thread so the window keeps painting; an exception it
            // throws comes back at the await and is caught below.
            string target = targetBox.Text;
            await Task.Run(() => Builder.CleanupBuildFiles(target));
            status.Text = "Build-only files removed. The game, saves, and settings were kept.";
            status.ForeColor = Theme.Text;
        }
        catch (Exception exception)
        {
            status.Text = "Could not clean setup files: " + exception.Message;
            status.ForeColor = Theme.Error;
            MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            cleanupCard.Enabled = true;
            // Both outcomes leave the status in a colour other than muted, so RefreshState keeps the
            // result message instead of replacing it with its idle hint.
            RefreshState();
        }
    }

    private void SetBusy(bool busy)
    {
        // While busy, every action that could touch the target folder is locked and only Cancel
        // stays available.
        buildButton.Enabled = repairButton.Enabled = cleanupButton.Enabled = checkUpdate.Enabled = installUpdate.Enabled = !busy;
        cancelButton.Enabled = busy;
        // Play needs both an idle launcher and a built executable.
        playButton.Enabled = !busy && File.Exists(Builder.Exe(targetBox.Text));
        // The path boxes become read-only rather than disabled, so their text can still be
        // selected and copied during a run.
        foreach (var box in new[] { baseBox, updateBox, dlcBox, keysBox, targetBox })
        {
            box.ReadOnly = busy;
        }
    }

    private void RefreshState()
    {
        // An empty target counts as not built without asking Builder.Exe.
        var built = targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text));
        playButton.Enabled = cancel == null && built;
        repairButton.Enabled = cancel == null && built;
        buildButton.Enabled = cancel == null;
        // The cleanup card appears only once there is a build whose space can be freed.
        cleanupCard.Visible = built;
        cleanupButton.Enabled = cancel == null;
        buildButton.Text = built ? "Rebuild" : "Build";
        // The idle hint replaces the status only while the status is muted, so success and error
        // messages shown in other colours stay on screen.
        if (cancel == null && status.ForeColor == Theme.Muted)
        {
            status.Text = built ? "Ready to play. Rebuild or Repair only when something is missing or after a change."
                : "Choose your files and a target folder, then press Build.";
        }
        // Colour and the home view are refreshed last because both depend on the built state
        // worked out above.
        ApplyColour();
        RefreshHome();
    }

    /// <summary>Recolor the in-app panel to match the chosen edition ("auto" = from the target folder).</summary>
    private void ApplyColour()
    {
        // With nothing selected, the edition falls back to auto.
        var choice = colour.SelectedIndex >= 0 ? Value(colour) : "auto";
        // A preview colour set on Program overrides the user's choice.
        if (Program.PreviewColour != null)
        {
            choice = Program.PreviewColour;
        }
        // Auto asks Builder which game the target holds, or uses "unknown" when no target is set;
        // any explicit choice goes straight to PaletteFor.
        Theme.SetPalette(Theme.PaletteFor(choice == "auto" ? (targetBox.Text != "" ? Builder.Game(targetBox.Text) : "unknown") : choice), this);
        // "neutral" until there is something worth branding, so Setup stays generic.
        sidebarLogo.Edition = File.Exists(Builder.Exe(targetBox.Text)) ? Theme.Current.Name : "neutral";
        sidebarLogo.Invalidate();
        hero.Invalidate(true);
    }

    // ---------- Running ----------

    private void Play()
    {
        // Nothing is launched without a built executable.
        if (!File.Exists(Builder.Exe(targetBox.Text)))
        {
            return;
        }
        DisableOrphanedModList();
        var start = Builder.GameStartInfo(targetBox.Text);
        // Process.Start can return null when no new process was started; then no exit handler is
        // attached, but the team watch below still starts.
        var process = Process.Start(start);
        if (process != null)
        {
            try
            {
                // The start log is best-effort: a failed write to the launcher's folder is ignored
                // so it never stops the game from running.
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "launcher-start.log"),
                    $"{DateTime.Now:O} exe={start.FileName} cwd={start.WorkingDirectory}{Environment.NewLine}");
            }
            catch { }
            // Exited fires only when EnableRaisingEvents is set. The handler runs on a pool
            // thread, so BeginInvoke moves the refresh of home and saves onto the UI thread.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => BeginInvoke(() => { RefreshHome(); RefreshSaves(); });
        }
        WatchTeam();
    }

    /// <summary>
    /// Refresh the home screen when the game writes team.json while it is running; the folder is
    /// watched for changed, created and renamed files of that name.
    /// </summary>
    private void WatchTeam()
    {
        // With no profile folder there is nothing to watch yet; the next Play tries again.
        var folder = ProfileDir();
        if (folder == null || !Directory.Exists(folder))
        {
            return;
        }
        // A watcher already on the same folder is kept, so repeated Play presses do not stack
        // handlers.
        if (teamWatch is { Path: var watched } && watched == folder)
        {
            return;
        }
        // A watcher on a different folder is disposed before it is replaced.
        teamWatch?.Dispose();
        teamWatch = new FileSystemWatcher(folder, "team.json")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
        };
        // Watcher events arrive on another thread, so BeginInvoke queues the refresh on the UI
        // thread. One write can raise several events, and each of them triggers its own delayed
        // refresh.
        FileSystemEventHandler onChange = (_, _) => BeginInvoke(async () =>
        {
            await Task.Delay(300); // let the atomic rename settle
            RefreshHome();
        });
        teamWatch.Changed += onChange;
        teamWatch.Created += onChange;
        // RenamedEventArgs derives from FileSystemEventArgs, so renames go to the same handler;
        // this covers a file that is written elsewhere and then renamed to team.json.
        teamWatch.Renamed += (s, e) => onChange(s, e);
        // Events flow only after this is set, which is done last so every handler is attached
        // first.
        teamWatch.EnableRaisingEvents = true;
    }

    // ---------- Settings (target-folder valteren.ini) ----------

    /// <summary>Fill the editor from the built game's valteren.ini (defaults when nothing is built yet).</summary>
    private void LoadGameSettings()
    {
        // Every read below is gated on hasGame; when nothing is built, all lookups are skipped and
        // each control gets its default.
        var hasGame = targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text));
        var ini = new Ini(hasGame ? Builder.Ini(targetBox.Text) : "");
        // Fullscreen is checked only for an exact "1".
        fullscreen.Checked = (hasGame ? ini.Get("fullscreen") : null) == "1";
        Select(windowSize, hasGame ? ini.Get("window_size") : null, "1920x1080");
        Select(renderScale, hasGame ? ini.Get("output_res") : null, "1920x1080");
        Select(fpsLimit, hasGame ? ini.Get("fps_limit") : null, "60");
        Select(present, hasGame ? ini.Get("vk_present") : null, "mailbox");
        // The ini can switch on several modes at once. fsr3 wins over fsr2, and fsr2 counts only
        // when fsr3 is off, which is how SaveGameSettings writes them.
        var fsr3 = hasGame && ini.Get("fsr3") == "1";
        var fsr3Window = fsr3 && ini.Get("fsr3_out") == "window";
        var fsr2 = hasGame && !fsr3 && ini.Get("fsr2") == "1";
        // loadingGame stays set while the linked anti-aliasing, upscaler, model and
        // frame-generation choices are filled. It is cleared before UpdateRows runs once on the
        // final combination.
        loadingGame = true;
        // Anti-aliasing is rebuilt from several keys: fsr3 with game output shows 3, fsr2 shows 2,
        // and otherwise the stored dlaa value is used. For example, fsr3=1 with fsr3_out=game
        // selects 3, while fsr3_out=window shows it as an upscaler instead.
        Select(antiAliasing, fsr3 && !fsr3Window ? "3" : fsr2 ? "2" : hasGame ? ini.Get("dlaa") : null, "0");
        // A missing dlss_out counts as game, the value SaveGameSettings treats as default.
        var dlssOut = !hasGame ? "game" : (ini.Get("dlss_out") ?? "game");
        var upscalerValue = hasGame ? ini.Get("upscaler") : null;
        // The upscaler is rebuilt from the output keys in order fsr3, fsr2, dlss. For example,
        // fsr2=1 with fsr2_out=window selects fsr2 even when dlss_out is also set.
        if (fsr3Window)
        {
            upscalerValue = "fsr3";
        }
        else if (!fsr3)
        {
            if (fsr2 && ini.Get("fsr2_out") == "window")
            {
                upscalerValue = "fsr2";
            }
            else if (dlssOut == "window")
            {
                upscalerValue = "dlss";
            }
            else if (dlssOut == "3840x2160")
            {
                upscalerValue = "dlss4k";
            }
        }
        Select(upscaler, upscalerValue, "fsr");
        Select(opMode, hasGame ? ini.Get("operation_mode") : null, "docked");
        Select(dlssModel, hasGame ? ini.Get("dlaa_preset") : null, "5");
        // Frame generation is shown as off whenever fsr3 is on.
        Select(frameGen, hasGame && !fsr3 ? ini.Get("framegen") : null, "0");
        loadingGame = false;
        UpdateRows();
        Select(overlay, hasGame ? ini.Get("perf_overlay") : null, "off");
        Select(population, hasGame ? ini.Get("population") : null, "switch");
        // People and detail values pass through CapDetailSetting with a separate limit for each
        // list: 48, 10 and 8.
        Select(peopleShown, hasGame ? CapDetailSetting(ini.Get("people_shown"), 48) : null, "12");
        Select(peopleDetail, hasGame ? CapDetailSetting(ini.Get("people_detail"), 10) : null, "1");
        Select(pokemonDetail, hasGame ? CapDetailSetting(ini.Get("pokemon_detail"), 8) : null, "1");
        Select(ao, hasGame ? ini.Get("ao") : null, "0");
        Select(indirectLight, hasGame ? ini.Get("indirect_light") : null, "0");
        Select(shadowRes, hasGame ? ini.Get("shadow_res") : null, "0");
        // Stutter reduction is built from two keys, each defaulting to 1. If core_lazy is on, the
        // level is aggressive; otherwise acquire_ahead on gives standard, and both off give off.
        // For example, core_lazy=0 with acquire_ahead=1 gives standard.
        var ahead = hasGame ? ini.Get("acquire_ahead") ?? "1" : "1";
        var lazy = hasGame ? ini.Get("core_lazy") ?? "1" : "1";
        Select(stutter, lazy != "0" ? "aggressive" : ahead != "0" ? "standard" : "off", "aggressive");
        Select(runAhead, hasGame ? ini.Get("run_ahead") : null, "0");
        // replay_async is checked when the key is absent; only a value other than 1 clears it.
        replayAsync.Checked = ((hasGame ? ini.Get("replay_async") : null) ?? "1") == "1";
        // These two boxes are inverted: checking safe submit means submit_defer=0, and keeping hot
        // memory means hot_cool=0.
        safeSubmit.Checked = (hasGame ? ini.Get("submit_defer") : null) == "0";
        keepHotMemory.Checked = (hasGame ? ini.Get("hot_cool") : null) == "0";
        noExclusives.Checked = (hasGame ? ini.Get("no_exclusives") : null) == "1";
        noTradeEvo.Checked = (hasGame ? ini.Get("no_trade_evo") : null) == "1";
        // Sharpness outside 0 to 100 is clamped, so 150 becomes 100; a missing or unparsable value
        // gives 80.
        sharpness.Value = int.TryParse(hasGame ? ini.Get("sharpness") : null, out var sharp) ? Math.Clamp(sharp, 0, 100) : 80;
        // All editor controls follow hasGame first; a few are then narrowed further below.
        foreach (Control control in new Control[] { fullscreen, windowSize, fpsLimit, present, opMode,
            upscaler, antiAliasing, addDlss, dlssModel, frameGen, addStreamline, overlay,
            population, peopleShown, peopleDetail, pokemonDetail,
            ao, indirectLight, noExclusives, noTradeEvo,
            shadowRes, stutter, runAhead, replayAsync, safeSubmit, keepHotMemory,
            sharpness, performancePreset, applyPerformancePreset,
            nvidiaPerformancePreset, applyNvidiaPerformancePreset, saveSettings })
        {
            control.Enabled = hasGame;
        }
        // Window size matters only when fullscreen is off.
        windowSize.Enabled = hasGame && !fullscreen.Checked;
        // Render scale also needs Builder to report that this build supports it.
        renderScale.Enabled = hasGame && Builder.HasRenderScale(targetBox.Text);
        settingsNote.Text = !hasGame ? "Build the game first: the settings belong to its folder."
            : !renderScale.Enabled ? "Render scale needs a Violet 4.0.0 build with the resolution patch." : "";
        DlssStatus();
        FgStatus();
        // When nothing is built, GPU detection gets an empty executable path and no pinned name.
        DetectGpus(hasGame ? Builder.Exe(targetBox.Text) : "",
            hasGame ? ini.Get("gpu_name") : null);
        if (hasGame)
        {
            // Probe settings are applied only for a built game, after the rest of the form is
            // filled.
            ApplyProbeSettings(Builder.Exe(targetBox.Text));
        }
    }

    /// <summary>Frame generation needs Windows' hardware GPU scheduling (HAGS).</summary>
    private static bool HagsOn()
    {
        // Only an integer HwSchMode of 2 counts as on; a missing value, any other value or type,
        // or a registry error gives false.
        try
        {
            return Microsoft.Win32.Registry.GetValue(
                       @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", null) is int hwSchMode
                   && hwSchMode == 2;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Report what frame generation needs (Streamline loader next to the exe, HAGS).</summary>
    private void FgStatus()
    {
        if (targetBox.Text == "" || !File.Exists(Builder.Exe(targetBox.Text)))
        {
            fgNote.Text = "";
            return;
        }
        var dir = Path.GetDirectoryName(Builder.Exe(targetBox.Text))!;
        // Each required loader file is looked for next to the executable, and the names that are
        // missing go into the note.
        var missing = StreamlineFiles.Where(f => !File.Exists(Path.Combine(dir, f))).ToList();
        var problems = new List<string>();
        if (missing.Count > 0)
        {
            problems.Add("Missing next to valteren.exe: " + string.Join(", ", missing) +
                         ". Download them directly from NVIDIA with the button (about 320 MiB the first time).");
        }
        // Problems are collected so the note lists every unmet requirement at once, not just the
        // first one found.
        if (!File.Exists(DlssPath()))
        {
            problems.Add("Frame generation also needs nvngx_dlss.dll (Anti-aliasing above).");
        }
        if (!HagsOn())
        {
            problems.Add("Turn on Windows' hardware-accelerated GPU scheduling (Settings > System > Display > Graphics) and restart the PC.");
        }
        fgNote.Text = problems.Count > 0
            ? string.Join(" ", problems)
            : "Ready: frame generation shows 2 to 4 frames for each one the game renders (NVIDIA RTX 40/50; 3x and 4x: RTX 50). Needs V-Sync off (Frame sync).";
    }

    /// <summary>
    /// The runtime DLL is expected in the built executable's folder, the same folder the download
    /// writes into.
    /// </summary>
    private string DlssPath() => Path.Combine(Path.GetDirectoryName(Builder.Exe(targetBox.Text))!,
        "nvngx_dlss.dll");

    /// <summary>Report whether nvngx_dlss.dll (NVIDIA DLAA/DLSS) is in place.</summary>
    private void DlssStatus()
    {
        // While a download runs, its note shows progress from the installer callback, so this
        // method leaves the note alone.
        if (dlssDownloading || frameGenDownloading)
        {
            return;
        }
        if (targetBox.Text == "" || !File.Exists(Builder.Exe(targetBox.Text)))
        {
            dlssNote.Text = "";
            return;
        }
        // No DLL note is shown when fsr3 is chosen, either as upscaler or as anti-aliasing.
        if (Value(upscaler) == "fsr3" || Value(antiAliasing) == "3")
        {
            dlssNote.Text = "";
            return;
        }
        if (Value(antiAliasing) == "2")
        {
            dlssNote.Text = "AMD FSR 2 is included with PokiNative. Moving Pokémon, foliage and effects may leave trails until their motion is tracked separately.";
            return;
        }
        var dll = DlssPath();
        if (File.Exists(dll))
        {
            // File versions can use commas as separators, so they are shown with dots; for
            // example, 1,2,3,4 becomes 1.2.3.4.
            var version = FileVersionInfo.GetVersionInfo(dll).FileVersion?.Replace(',', '.');
            dlssNote.Text = $"nvngx_dlss.dll {version} is in place. DLAA smooths edges on NVIDIA RTX cards " +
                "(about 1 ms per frame); with a DLSS output above 1080p, DLSS also sharpens the 3D world " +
                "to that size (the HUD stays at 1080p).";
        }
        else
        {
            // The wording depends on whether the current anti-aliasing choice already asks for
            // this DLL.
            dlssNote.Text = Value(antiAliasing) == "1"
                ? "DLAA needs NVIDIA's nvngx_dlss.dll. Download it with the button above. Without it the " +
                  "game starts with its own anti-aliasing."
                : "NVIDIA DLAA needs an RTX card and NVIDIA's nvngx_dlss.dll. Download it directly from NVIDIA above.";
        }
    }

    private async Task DownloadDlss()
    {
        // Either download blocks both, since both write into the executable's folder and both
        // drive UpdateGpuLock.
        if (dlssDownloading || frameGenDownloading || targetBox.Text == "" || !File.Exists(Builder.Exe(targetBox.Text)))
        {
            return;
        }
        // Nothing is fetched unless the licence dialog returns consent.
        if (!NvidiaLicenseDialog.ShowFor(this, "NVIDIA DLSS", DlssLicenses))
        {
            return;
        }
        // The flag is set before UpdateGpuLock so the lock reflects the running download; finally
        // clears it on every outcome.
        dlssDownloading = true;
        UpdateGpuLock();
        try
        {
            var result = await NvidiaRuntimeInstaller.InstallDlssAsync(
                Path.GetDirectoryName(Builder.Exe(targetBox.Text))!,
                message => dlssNote.Text = message);
            // Both notes are refreshed because FgStatus also checks for nvngx_dlss.dll.
            dlssDownloading = false;
            DlssStatus();
            FgStatus();
            settingsNote.Text = result + " Choose DLAA or DLSS above and save settings to use it.";
        }
        catch (Exception exception)
        {
            dlssNote.Text = "NVIDIA DLSS operation failed: " + exception.Message;
        }
        finally
        {
            dlssDownloading = false;
            UpdateGpuLock();
        }
    }

    private async Task DownloadFrameGeneration()
    {
        if (dlssDownloading || frameGenDownloading || targetBox.Text == "" || !File.Exists(Builder.Exe(targetBox.Text)))
        {
            return;
        }
        if (!NvidiaLicenseDialog.ShowFor(this, "NVIDIA DLSS Frame Generation", FrameGenerationLicenses))
        {
            return;
        }
        frameGenDownloading = true;
        UpdateGpuLock();
        try
        {
            var result = await NvidiaRuntimeInstaller.InstallFrameGenerationAsync(
                Path.GetDirectoryName(Builder.Exe(targetBox.Text))!,
                message => fgNote.Text = message);
            // Both notes are refreshed so the DLL note leaves its download state and the
            // requirements list reflects the new files.
            FgStatus();
            DlssStatus();
            settingsNote.Text = result + " Choose a frame-generation mode and save settings to use it.";
        }
        catch (Exception exception)
        {
            fgNote.Text = "NVIDIA Frame Generation setup failed: " + exception.Message;
        }
        finally
        {
            frameGenDownloading = false;
            UpdateGpuLock();
        }
    }

    /// <summary>
    /// Write the editor back into the target folder's valteren.ini: merged, so every other line
    /// survives, and only values the user changed become lines.
    /// </summary>
    private void SaveGameSettings()
    {
        try
        {
            // Each SetDefault pairs a value with a test against the same default LoadGameSettings
            // assumes, such as fps_limit 60 or vk_present mailbox. When a default changes, both
            // methods must change together.
            var ini = new Ini(Builder.Ini(targetBox.Text));
            ini.SetDefault("display", "fullscreen", fullscreen.Checked ? "1" : "0", fullscreen.Checked);
            ini.SetDefault("display", "window_size", Value(windowSize), Value(windowSize) != "1920x1080");
            if (Builder.HasRenderScale(targetBox.Text))
            {
                var scale = Value(renderScale);
                ini.SetDefault("display", "output_res", scale, scale != "1920x1080");
                // svhost_test is set unconditionally whenever render scale is supported.
                ini.Set("display", "svhost_test", "1");
            }
            ini.SetDefault("frame rate", "fps_limit", Value(fpsLimit), Value(fpsLimit) != "60");
            ini.SetDefault("display", "vk_present", Value(present), Value(present) != "mailbox");
            // "" means no pinned GPU.
            ini.SetDefault("display", "gpu_name", Value(gpu), Value(gpu) != "");
            // gpu_index is always cleared here, so gpu_name is the only GPU choice this editor
            // stores.
            ini.Set("display", "gpu_index", "");
            var upscalerValue = Value(upscaler);
            var selectedAa = Value(antiAliasing);
            var fsr3Selected = selectedAa == "3" || upscalerValue == "fsr3";
            // The upscaler key stores only the base choice: dlss, dlss4k, fsr2 and any fsr3
            // selection are written as fsr, and the real output goes into dlss_out, fsr2_out or
            // fsr3_out. For example, dlss4k writes upscaler=fsr and dlss_out=3840x2160, which the
            // loader turns back into dlss4k.
            var upscalerSetting = upscalerValue.StartsWith("dlss") || upscalerValue == "fsr2" || fsr3Selected ? "fsr" : upscalerValue;
            ini.SetDefault("display", "upscaler", upscalerSetting, upscalerValue != "fsr");
            ini.SetDefault("display", "operation_mode", Value(opMode), Value(opMode) != "docked");
            // An fsr3 selection overrides the anti-aliasing choice, so dlaa and fsr2 are forced to
            // 0 when it is active.
            var dlaa = !fsr3Selected && selectedAa == "1" ? "1" : "0";
            ini.SetDefault("display", "dlaa", dlaa, dlaa != "0");
            var fsr2Aa = !fsr3Selected && selectedAa == "2" ? "1" : "0";
            ini.SetDefault("display", "fsr2", fsr2Aa, fsr2Aa != "0");
            var fsr2Out = upscalerValue == "fsr2" ? "window" : "game";
            ini.SetDefault("display", "fsr2_out", fsr2Out, fsr2Out != "game");
            ini.SetDefault("display", "fsr3", fsr3Selected ? "1" : "0", fsr3Selected);
            var fsr3Out = upscalerValue == "fsr3" ? "window" : "game";
            ini.SetDefault("display", "fsr3_out", fsr3Out, fsr3Out != "game");
            var dlssOut = upscalerValue == "dlss" ? "window" : upscalerValue == "dlss4k" ? "3840x2160" : "game";
            ini.SetDefault("display", "dlss_out", dlssOut, dlssOut != "game");
            ini.SetDefault("display", "dlaa_preset", Value(dlssModel), Value(dlssModel) != "5");
            ini.SetDefault("display", "framegen", Value(frameGen), Value(frameGen) != "0");
            ini.SetDefault("display", "sharpness", sharpness.Value.ToString(), sharpness.Value != 80);
            ini.SetDefault("display", "perf_overlay", Value(overlay), Value(overlay) != "off");
            ini.SetDefault("display", "population", Value(population), Value(population) != "switch");
            ini.SetDefault("display", "people_shown", Value(peopleShown), Value(peopleShown) != "12");
            ini.SetDefault("display", "people_detail", Value(peopleDetail), Value(peopleDetail) != "1");
            ini.SetDefault("display", "pokemon_detail", Value(pokemonDetail), Value(pokemonDetail) != "1");
            ini.SetDefault("display", "ao", Value(ao), Value(ao) != "0");
            ini.SetDefault("display", "indirect_light", Value(indirectLight), Value(indirectLight) != "0");
            ini.SetDefault("display", "shadow_res", Value(shadowRes), Value(shadowRes) != "0");
            ini.SetDefault("display", "no_exclusives", noExclusives.Checked ? "1" : "0", noExclusives.Checked);
            ini.SetDefault("display", "no_trade_evo", noTradeEvo.Checked ? "1" : "0", noTradeEvo.Checked);
            var levelStutterReduction = Value(stutter);
            // Both stutter keys are written unless the level is aggressive, which is what a
            // missing key loads as. Standard writes acquire_ahead=1 and core_lazy=0; off writes
            // both as 0.
            ini.SetDefault("performance", "acquire_ahead", levelStutterReduction == "off" ? "0" : "1", levelStutterReduction != "aggressive");
            ini.SetDefault("performance", "core_lazy", levelStutterReduction == "aggressive" ? "1" : "0", levelStutterReduction != "aggressive");
            // readback_guard has no control here. Its current value is carried over, and only an
            // explicit 0 is written as a line.
            var readbackGuard = ini.Get("readback_guard") == "0" ? "0" : "1";
            ini.SetDefault("performance", "readback_guard", readbackGuard, readbackGuard == "0");
            ini.SetDefault("compatibility", "submit_defer", safeSubmit.Checked ? "0" : "1", safeSubmit.Checked);
            ini.SetDefault("compatibility", "hot_cool", keepHotMemory.Checked ? "0" : "300", keepHotMemory.Checked);
            ini.SetDefault("performance", "run_ahead", Value(runAhead), Value(runAhead) != "0");
            ini.SetDefault("performance", "replay_async", replayAsync.Checked ? "1" : "0", !replayAsync.Checked);
            // Any failure while reading, building or saving the ini is shown in the note instead
            // of being thrown.
            ini.Save();
            settingsNote.Text = "Saved. They apply the next time the game starts.";
        }
        catch (Exception exception)
        {
            settingsNote.Text = "Could not save: " + exception.Message;
        }
    }

    // ---------- Launcher updates ----------

    private async Task CheckUpdate()
    {
        // The update check is skipped entirely when Program.FromRecompLauncher is set.
        if (Program.FromRecompLauncher)
        {
            return;
        }
        checkUpdate.Enabled = false;
        updateStatus.Text = "Checking …";
        try
        {
            // The result is kept in release so InstallUpdate can install what this check found.
            release = await Updater.Latest(CancellationToken.None);
            if (release == null)
            {
                updateStatus.Text = "No releases published yet.";
            }
            else if (Updater.Newer(release))
            {
                updateStatus.Text = "Version " + release.Version.ToString(3) + " is available.";
                installUpdate.Visible = true;
                // Line breaks in the notes are converted for the multi-line box, and blank notes
                // hide the box.
                notes.Text = release.Notes.Replace("\n", Environment.NewLine);
                notes.Visible = release.Notes.Trim() != "";
            }
            else
            {
                updateStatus.Text = "You have the newest version (" + Program.DisplayVersion + ").";
            }
        }
        catch (Exception exception)
        {
            updateStatus.Text = "Could not check for updates: " + exception.Message;
        }
        // The check button is re-enabled after both success and failure.
        checkUpdate.Enabled = true;
    }

    private async Task InstallUpdate()
    {
        // Installing needs a release found by an earlier check.
        if (release == null || Program.FromRecompLauncher)
        {
            return;
        }
        installUpdate.Enabled = checkUpdate.Enabled = false;
        updateStatus.Text = "Downloading …";
        try
        {
            // Settings are saved first because the form closes right after a successful install.
            SaveSettings();
            await Updater.Install(release, CancellationToken.None);
            // The form closes only after Install completes; on failure both buttons are enabled
            // again.
            Close();
        }
        catch (Exception exception)
        {
            updateStatus.Text = "The update failed: " + exception.Message;
            installUpdate.Enabled = checkUpdate.Enabled = true;
        }
    }

    // ---------- Settings ----------

    private void LoadSettings()
    {
        // The running executable's path, or a default name in the base directory, identifies this
        // launcher's own settings profile.
        var launcher = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory,
            "ValteRen-Launcher.exe");
        var profile = LauncherSettingsProfile.Create(launcher, LegacySettingsDirectory);
        // The user is asked only when the profile needs a choice and this is not a design check;
        // No, a fresh per-launcher file, is the default button.
        if (profile.NeedsChoice && !Program.DesignCheck)
        {
            var question = "Existing launcher settings were found at:\n" + profile.LegacyFile +
                           "\n\nYes: use those shared settings.\n" +
                           "No: start fresh with per-launcher settings at:\n" + profile.LocalSettingsFile +
                           "\n\nFor a separate game build, choose a separate target folder.";
            var result = MessageBox.Show(this, question, "Use existing launcher settings?",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // Select maps the answer to the settings file that will be used.
            settingsFile = profile.Select(result == DialogResult.Yes);
        }
        else
        {
            settingsFile = profile.Resolve();
        }
        // freshSettingsProfile decides below whether the launcher's own folder may become the
        // target.
        freshSettingsProfile = profile.IsFreshSelected;
        // loading is set while the controls are filled from the file, and cleared once the read
        // has finished or failed.
        loading = true;
        // Colour is set to auto first, so a missing or unreadable file still leaves a selection.
        Select(colour, "auto", "auto");
        try
        {
            // Any read or parse error falls through to the empty catch, leaving the boxes as they
            // were.
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(settingsFile));
            if (saved != null)
            {
                (baseBox.Text, updateBox.Text, dlcBox.Text, keysBox.Text, targetBox.Text) =
                    (saved.Base, saved.Update, saved.Dlc, saved.Keys, saved.Target);
                // A missing firmware value becomes an empty box.
                firmwareBox.Text = saved.Firmware ?? "";
                Select(colour, saved.Colour, "auto");
            }
        }
        catch
        {
            // First run, or a settings file written by an incompatible version: start empty.
        }
        loading = false;
        // A launcher inside a repository, or next to a built game, uses that folder as the target.
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";
        var repository = Program.FindRepository(AppContext.BaseDirectory);
        // A repository found from the base directory wins over the saved target. Otherwise a built
        // game beside the launcher is used, but never for a freshly chosen profile.
        if (repository != null)
        {
            targetBox.Text = repository;
        }
        else if (!freshSettingsProfile && exeDir != "" && File.Exists(Builder.Exe(exeDir)))
        {
            targetBox.Text = exeDir;
        }
    }
}
