/*
 * Downloads a pinned NVIDIA DLSS DLL into the game folder, writes the game's ini from the settings
 * controls, checks for and installs launcher updates, keeps the launcher's own paths in a JSON
 * settings file, and builds and manages the Mods page. The mod list lives in mods.json under the
 * game root and the large-pack filters in build/mod_filters.json, both located through the current
 * target box. Every change to the mod list or its filters is saved first and then followed by
 * ApplyMods. The flags dlssDownloading, loading, loadingModFilters and modsBusy, plus the mods
 * list and the release field, are shared with the rest of the form.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelreVex;

partial class MainForm
{
    async Task DownloadDlss()
    {
        // Returns at once if a download is already running or no built game exists in the target
        // folder.
        if (dlssDownloading || targetBox.Text == "" || !File.Exists(Builder.Exe(targetBox.Text))) return;
        string destination = DlssPath();
        FileVersionInfo? existing = File.Exists(destination) ? FileVersionInfo.GetVersionInfo(destination) : null;
        // A DLL whose file version is above this fixed threshold is left in place and nothing is
        // downloaded.
        if (existing != null && new Version(existing.FileMajorPart, existing.FileMinorPart,
                existing.FileBuildPart, existing.FilePrivatePart) > new Version(310, 9, 16, 0))
        {
            dlssNote.Text = "A newer DLSS version is already installed. Kept that file.";
            return;
        }
        // Data goes to a uniquely named sibling file, so a failed or partial download never
        // touches the destination. CreateNew below fails rather than reuse an existing file.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".download";
        // The flag and the disabled button block a second download. The finally block resets the
        // flag.
        dlssDownloading = true;
        addDlss.Enabled = false;
        try
        {
            dlssNote.Text = $"Downloading NVIDIA DLSS {DlssVersion} …";
            using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ValteRen-Launcher/" + Program.Version);
            using HttpResponseMessage response = await http.GetAsync(DlssUrl,
                HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws here, and the catch below reports it.
            response.EnsureSuccessStatusCode();
            await using Stream source = await response.Content.ReadAsStreamAsync();
            await using FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1024 * 1024, useAsync: true);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[1024 * 1024];
            long received = 0;
            // Starting at -5 lets the first chunk show its percentage, even 0%. After that the
            // text only changes once the percentage has risen by at least 5 since the last shown
            // value.
            int shown = -5;
            int read;
            while ((read = await source.ReadAsync(buffer)) != 0)
            {
                received += read;
                // Stops as soon as the stream passes the pinned size, so an oversized response is
                // never written out in full.
                if (received > DlssSize)
                    throw new InvalidDataException("NVIDIA's download is larger than expected.");
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read));
                // For example, with a pinned size of 40,000,000 bytes and 8,000,000 received, this
                // gives 20. If the last shown value was 17, the text updates because 20 >= 22 is
                // false only below 22; here it waits until 22.
                int percent = (int)(received * 100 / DlssSize);
                if (percent >= shown + 5)
                {
                    dlssNote.Text = $"Downloading NVIDIA DLSS {DlssVersion}: {percent}%";
                    shown = percent;
                }
            }
            await output.FlushAsync();
            // The loop only caps the size from above, so a short response is caught by the exact
            // size check. The hex comparison ignores case.
            if (received != DlssSize || !Convert.ToHexString(hash.GetHashAndReset())
                    .Equals(DlssSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "NVIDIA's download did not match its pinned size and SHA-256. The existing DLL was kept.");
            // Closes the FileShare.None handle so the move below can take the file.
            output.Close();
            // Replaces any existing DLL only after size and hash both matched.
            File.Move(temporary, destination, overwrite: true);
            // Cleared before the status refresh, so those calls run with no download marked in
            // progress.
            dlssDownloading = false;
            DlssStatus();
            FgStatus();
            settingsNote.Text = $"NVIDIA DLSS {DlssVersion} is ready. Choose DLAA or DLSS above and save settings to use it.";
        }
        catch (Exception fault)
        {
            dlssNote.Text = "Could not download DLSS: " + fault.Message;
        }
        finally
        {
            // Removes the temporary file after any failure. After a successful move it no longer
            // exists, and any error while deleting is ignored.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception) { }
            dlssDownloading = false;
            UpdateGpuLock();
        }
    }
    void SaveGameSettings()
    {
        try
        {
            // Reads the existing ini, overwrites the listed keys and writes it back with Save.
            // Keys not set here keep their values, and any failure is reported in settingsNote.
            Ini ini = new(Builder.Ini(targetBox.Text));
            ini.Set("display", "fullscreen", fullscreen.Checked ? "1" : "0");
            ini.Set("display", "window_size", Value(windowSize));
            // The render-scale keys are written only when the build supports them. Otherwise they
            // are left untouched.
            if (Builder.HasRenderScale(targetBox.Text))
            {
                string res = Value(renderScale);
                ini.Set("display", "output_res", res);
                ini.Set("display", "svhost_test", "1");
            }
            ini.Set("frame rate", "fps_limit", Value(fpsLimit));
            ini.Set("display", "vk_present", Value(present));
            ini.Set("display", "gpu_name", Value(gpu));
            // gpu_index is emptied on every save, leaving gpu_name as the only GPU selection
            // written.
            ini.Set("display", "gpu_index", "");
            string up = Value(upscaler);
            ini.Set("display", "upscaler", up.StartsWith("dlss") || up == "fsr2" ? "fsr" : up);
            ini.Set("display", "operation_mode", Value(opMode));
            // The antiAliasing value "1" turns on dlaa only, "2" turns on fsr2 only, and any other
            // value turns both off.
            ini.Set("display", "dlaa", Value(antiAliasing) == "1" ? "1" : "0");
            ini.Set("display", "fsr2", Value(antiAliasing) == "2" ? "1" : "0");
            ini.Set("display", "fsr2_out", up == "fsr2" ? "window" : "game");
            ini.Set("display", "dlss_out", up switch { "dlss" => "window", "dlss4k" => "3840x2160", _ => "game" });
            ini.Set("display", "dlaa_preset", Value(dlssModel));
            ini.Set("display", "framegen", Value(frameGen));
            ini.Set("display", "sharpness", sharpness.Value.ToString());
            ini.Set("display", "perf_overlay", Value(overlay));
            ini.Set("display", "population", Value(population));
            ini.Set("display", "people_shown", Value(peopleShown));
            ini.Set("display", "people_detail", Value(peopleDetail));
            ini.Set("display", "pokemon_detail", Value(pokemonDetail));
            ini.Set("display", "ao", Value(ao));
            ini.Set("display", "indirect_light", Value(indirectLight));
            ini.Set("display", "shadow_res", Value(shadowRes));
            ini.Set("display", "no_exclusives", noExclusives.Checked ? "1" : "0");
            ini.Set("display", "no_trade_evo", noTradeEvo.Checked ? "1" : "0");
            string smooth = Value(stutter);
            // "off" writes 0/0, "aggressive" writes 1/1, and any other choice writes
            // acquire_ahead=1 and core_lazy=0.
            ini.Set("performance", "acquire_ahead", smooth == "off" ? "0" : "1");
            ini.Set("performance", "core_lazy", smooth == "aggressive" ? "1" : "0");
            // Both checkboxes are inverted. Checking safeSubmit writes submit_defer=0, and
            // checking keepHotMemory writes hot_cool=0 instead of 300.
            ini.Set("compatibility", "submit_defer", safeSubmit.Checked ? "0" : "1");
            ini.Set("compatibility", "hot_cool", keepHotMemory.Checked ? "0" : "300");
            ini.Save();
            settingsNote.Text = "Saved. They apply the next time the game starts.";
        }
        catch (Exception fault)
        {
            settingsNote.Text = "Could not save: " + fault.Message;
        }
    }

    async Task CheckUpdate()
    {
        // The button stays disabled while the request runs and is re-enabled in finally, whatever
        // the outcome.
        checkUpdate.Enabled = false;
        updateStatus.Text = "Checking …";
        try
        {
            // The result is kept in the field so InstallUpdate can use it later.
            release = await Updater.Latest(CancellationToken.None);
            if (release == null)
            {
                updateStatus.Text = "No releases published yet.";
                return;
            }
            if (Updater.Newer(release))
            {
                // ToString(3) shows major.minor.build.
                updateStatus.Text = $"Version {release.Version.ToString(3)} is available.";
                installUpdate.Visible = true;
                // Converts LF endings to the platform newline so the notes show on separate lines.
                // The box is hidden when the notes are blank.
                notes.Text = release.Notes.Replace("\n", Environment.NewLine);
                notes.Visible = release.Notes.Trim() != "";
            }
            else updateStatus.Text = "You have the newest version (" + Program.Version + ").";
        }
        catch (Exception fault)
        {
            updateStatus.Text = "Could not check for updates: " + fault.Message;
        }
        finally
        {
            checkUpdate.Enabled = true;
        }
    }
    async Task InstallUpdate()
    {
        // Does nothing until CheckUpdate has stored a release.
        if (release == null) return;
        installUpdate.Enabled = checkUpdate.Enabled = false;
        updateStatus.Text = "Downloading …";
        try
        {
            // The launcher settings are saved before installing because the form closes once
            // Install returns.
            SaveSettings();
            await Updater.Install(release, CancellationToken.None);
            Close();
        }
        catch (Exception fault)
        {
            updateStatus.Text = "The update failed: " + fault.Message;
            // Close happens only on success. On failure both buttons become usable again.
            installUpdate.Enabled = checkUpdate.Enabled = true;
        }
    }

    void LoadSettings()
    {
        loading = true;
        // Colour is set to "auto" first, so a missing or unreadable settings file leaves it there.
        Select(colour, "auto", "auto");
        try
        {
            string json = File.ReadAllText(SettingsFile);
            Saved? saved = JsonSerializer.Deserialize<Saved>(json);
            if (saved != null)
            {
                baseBox.Text = saved.Base;
                updateBox.Text = saved.Update;
                dlcBox.Text = saved.Dlc;
                keysBox.Text = saved.Keys;
                targetBox.Text = saved.Target;
                // Firmware can be absent from the JSON, and an absent value becomes an empty box.
                firmwareBox.Text = saved.Firmware ?? "";
                Select(colour, saved.Colour, "auto");
            }
        }
        catch (Exception) { }
        // Everything below runs after the flag is cleared.
        loading = false;
        string launcherFolder = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";
        // Overrides the saved target. A repository found from the launcher's base directory wins;
        // otherwise the launcher's own folder is used if it holds the built executable. If neither
        // applies, the saved target stays.
        string? found = Program.FindRepository(AppContext.BaseDirectory);
        if (found != null) targetBox.Text = found;
        else if (launcherFolder != "" && File.Exists(Builder.Exe(launcherFolder)))
            targetBox.Text = launcherFolder;
    }

    void SaveSettings()
    {
        try
        {
            // Creates the settings folder if needed. Any write failure is ignored without a
            // message.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            Saved saved = new(baseBox.Text, updateBox.Text, dlcBox.Text, keysBox.Text,
                targetBox.Text, Value(colour), firmwareBox.Text);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(saved));
        }
        catch (Exception) { }
    }

    Control ModsPage()
    {
        // Top-docked controls are laid out from the last one added, so the header appears first,
        // then the explanation card, a spacer, the filter card, another spacer, and the mod list.
        Panel page = new() { BackColor = Theme.Back };
        FlowLayoutPanel adding = new() { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Card };
        adding.Controls.AddRange(new Control[] { addModFolder, addModZip, openMods });
        Label explain = Theme.Label("Experimental: only a few mods have been tried so far. A mod can make the game " +
            "crash or behave oddly; switch it off and tell us in Feedback which mod it was. Mods are used " +
            "while the game loads its files: nothing of your game is replaced, and a mod switched off is gone " +
            "from the game at its next start. Code mods (exefs) are not supported yet; supported data files can " +
            "be used. When two mods change the same file, the lower one in the list wins.", 9.5f, true);
        explain.MaximumSize = new Size(720, 0);
        explain.Dock = DockStyle.Top;
        explain.Padding = new Padding(0, 0, 0, 10);
        modNote.Dock = DockStyle.Top;
        modNote.Padding = new Padding(0, 10, 0, 0);
        modNote.MaximumSize = new Size(720, 0);
        modEmpty.Margin = new Padding(4, 8, 0, 0);
        // Each pair is (stored value, shown text). "0" means no size limit.
        Fill(modMaxSize, ("0", "No size limit"), ("1", "1 MiB"), ("2", "2 MiB"), ("4", "4 MiB"),
            ("8", "8 MiB"), ("16", "16 MiB"), ("32", "32 MiB"), ("64", "64 MiB"));
        Select(modMaxSize, "0", "0");
        modMaxSize.Width = 220;
        TableLayoutPanel filterGrid = Grid(2);
        SettingRow(filterGrid, "Maximum file size", modMaxSize);
        SettingRow(filterGrid, "File types", modBntxOnly);
        Label filterNote = Theme.Label("Optional for large texture packs: the reporter of #74 tested 16 MiB " +
            "together with BNTX-only. Excluded files stay in their original mod folders. This does not change " +
            "the game's memory limits.", 9.5f, true);
        filterNote.MaximumSize = new Size(720, 0);
        filterNote.Dock = DockStyle.Top;
        Label filterHeading = Theme.Label("Large-pack filters", 11.0f, false, FontStyle.Bold);
        filterHeading.Dock = DockStyle.Top;
        filterHeading.Padding = new Padding(0, 0, 0, 8);

        page.Controls.Add(modList);
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(filterHeading, filterGrid, filterNote));
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(explain, adding, modNote));
        page.Controls.Add(Header("Mods (experimental)", "Your own mods for the game, each switched on or off. Changes apply at the next start of the game."));
        adding.BackColor = Theme.Card;

        // The flag suppresses these handlers while LoadModFilters fills the controls. ApplyMods
        // runs only if the filters were actually saved.
        modMaxSize.SelectedIndexChanged += async (_, _) => { if (!loadingModFilters && SaveModFilters()) await ApplyMods(); };
        modBntxOnly.CheckedChanged += async (_, _) => { if (!loadingModFilters && SaveModFilters()) await ApplyMods(); };
        addModFolder.Click += async (_, _) =>
        {
            using FolderBrowserDialog dialog = new()
            {
                Description = "The mod's folder (it holds a romfs folder)",
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog(this) == DialogResult.OK) await AddMod(dialog.SelectedPath);
        };
        addModZip.Click += async (_, _) =>
        {
            using OpenFileDialog dialog = new() { Filter = "Mod archive|*.zip" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // The archive's file name becomes the folder name under the game's mods folder. An
                // existing folder of that name is refused, so nothing is overwritten.
                string folder = Path.Combine(Builder.Root(targetBox.Text), "mods",
                    Path.GetFileNameWithoutExtension(dialog.FileName));
                if (Directory.Exists(folder))
                {
                    ModMessage("A mod of that name is already in the mods folder.", error: true);
                    return;
                }
                // If extraction fails, the partly filled folder is removed and the error goes on
                // to the outer catch.
                try { ZipFile.ExtractToDirectory(dialog.FileName, folder); }
                catch { if (Directory.Exists(folder)) Directory.Delete(folder, true); throw; }
                // Many archives wrap everything in one folder - take the level that holds romfs.
                string[] children = Directory.GetDirectories(folder);
                // If the extracted folder has no romfs and exactly one subfolder, that subfolder
                // becomes the mod. With a romfs folder, or with several subfolders, the extracted
                // folder itself is used.
                string modRoot = !Directory.Exists(Path.Combine(folder, "romfs")) && children.Length == 1
                    ? children[0] : folder;
                await AddMod(modRoot);
            }
            catch (Exception fault)
            {
                ModMessage("Could not unpack it: " + fault.Message, error: true);
            }
        };
        openMods.Click += (_, _) =>
        {
            string folder = Path.Combine(Builder.Root(targetBox.Text), "mods");
            Directory.CreateDirectory(folder);
            // Shell execution opens the folder in the system file browser.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        };
        return page;
    }

    /// <summary>
    /// Both paths follow the current target box, so they change when the target changes.
    /// </summary>
    string ModsFile => Path.Combine(Builder.Root(targetBox.Text), "mods.json");
    string ModFiltersFile => Path.Combine(Builder.Root(targetBox.Text), "build", "mod_filters.json");
    /// <summary>
    /// When the ini has mod_files=1 but no enabled mod whose folder still exists, sets it to 0. An
    /// unreadable mods.json counts as an empty list and also turns it off. The value is written in
    /// the "mods" section.
    /// </summary>
    void DisableOrphanedModList()
    {
        Ini ini = new(Builder.Ini(targetBox.Text));
        if (ini.Get("mod_files") != "1") return;
        List<ModEntry> list;
        try
        {
            list = JsonSerializer.Deserialize<List<ModEntry>>(File.ReadAllText(ModsFile)) ?? [];
        }
        catch (Exception)
        {
            list = [];
        }
        if (list.Any(m => m.Enabled && Directory.Exists(m.Path))) return;
        ini.Set("mods", "mod_files", "0");
        ini.Save();
    }
    void LoadMods()
    {
        // Filters load first. FollowIni may then switch every mod off and save before the cards
        // are drawn.
        LoadModFilters();
        try
        {
            string json = File.ReadAllText(ModsFile);
            mods = JsonSerializer.Deserialize<List<ModEntry>>(json) ?? [];
        }
        catch (Exception) { mods = []; }
        FollowIni();
        RenderMods();
    }
    // valteren.ini can be edited directly; show when that changes it.
    void FollowIni()
    {
        if (targetBox.Text == "") return;
        string value = new Ini(Builder.Ini(targetBox.Text)).Get("mod_files");
        // A missing key returns null and changes nothing. Only an explicit "0" unchecks the mods.
        if (value == "0")
        {
            // Uncheck everything, so a single click can turn them back on later.
            if (mods.Any(m => m.Enabled))
            {
                foreach (ModEntry m in mods) m.Enabled = false;
                SaveMods();
                ModMessage("valteren.ini starts the game without mods. All mods are shown off; " +
                    "switch one on to use it again.", error: false);
            }
        }
        else if (value != null && value != "0" && mods.Count > 0 && !mods.Any(m => m.Enabled))
            ModMessage("valteren.ini enables mod files, but none is selected here. Select the mods you want to use.",
                error: false);
    }

    void LoadModFilters()
    {
        loadingModFilters = true;
        try
        {
            ModFilterSettings? settings = null;
            // The file is read only when a built game exists. A missing file or invalid JSON
            // leaves settings null, which selects "0" and clears BNTX-only.
            if (targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text)))
            {
                try
                {
                    settings = JsonSerializer.Deserialize<ModFilterSettings>(File.ReadAllText(ModFiltersFile));
                }
                catch (IOException) { }
                catch (JsonException) { }
            }
            Select(modMaxSize, settings?.MaxSizeMiB.ToString(), "0");
            modBntxOnly.Checked = settings?.BntxOnly == true;
        }
        finally { loadingModFilters = false; }
    }
    bool SaveModFilters()
    {
        // Returns false without a built game, so the change handlers skip ApplyMods.
        if (targetBox.Text == "" || !File.Exists(Builder.Exe(targetBox.Text))) return false;
        ModFilterSettings settings = new()
        {
            MaxSizeMiB = int.TryParse(Value(modMaxSize), out int size) ? size : 0,
            BntxOnly = modBntxOnly.Checked
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ModFiltersFile)!);
            // Writes to a .tmp file first, then moves it over the real file so it is replaced
            // whole.
            string temporary = ModFiltersFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, ModFiltersFile, overwrite: true);
            return true;
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
        {
            ModMessage("Could not save the mod filters: " + fault.Message, error: true);
            return false;
        }
    }
    void SaveMods()
    {
        try
        {
            File.WriteAllText(ModsFile, JsonSerializer.Serialize(mods, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception fault) { MessageBox.Show(this, "Could not save the mod list: " + fault.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    void ModMessage(string text, bool error = false)
    {
        modNote.ForeColor = error ? Theme.Error : Theme.Muted;
        modNote.Text = text;
    }
    static (string Name, string Version) ModInfo(string dir)
    {
        // Read info.toml by hand: two keys are all that is needed.
        string name = Path.GetFileName(dir.TrimEnd('\\', '/')), version = "";
        try
        {
            foreach (string raw in File.ReadAllLines(Path.Combine(dir, "info.toml")))
            {
                string line = raw.Trim();
                // Only "key=" or "key =" at the start of a trimmed line match. A line
                // `display_name = "Cool Mod"` gives Cool Mod, and a later match overrides an
                // earlier one. A missing file leaves the defaults.
                if (line.StartsWith("display_name=") || line.StartsWith("display_name ="))
                    name = line[(line.IndexOf('=') + 1)..].Trim().Trim('"');
                if (line.StartsWith("version=") || line.StartsWith("version ="))
                    version = line[(line.IndexOf('=') + 1)..].Trim().Trim('"');
            }
        }
        catch (Exception) { }
        return (name, version);
    }
    void RenderMods()
    {
        modList.SuspendLayout();
        // Old cards are disposed, but modEmpty is kept because it is added again whenever the list
        // is empty.
        foreach (Control old in modList.Controls.Cast<Control>().Where(c => c != modEmpty).ToList()) old.Dispose();
        modList.Controls.Clear();
        // "ready" means a built game exists. Every mod control is disabled without one, and also
        // while modsBusy is set.
        bool ready = targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text));
        foreach (Button button in new[] { addModFolder, addModZip, openMods }) button.Enabled = ready && !modsBusy;
        modMaxSize.Enabled = modBntxOnly.Enabled = ready && !modsBusy;
        if (!ready) ModMessage("Build the game first: mods belong to its folder.");
        if (mods.Count == 0) modList.Controls.Add(modEmpty);
        // Loops over a copy, so the list can change while the cards are being built.
        foreach (ModEntry mod in mods.ToList())
        {
            (string name, string version) = ModInfo(mod.Path);
            Card card = new() { Width = 760, Height = 92, Margin = new Padding(0, 0, 0, 10) };
            Label title = Theme.Label(name + (version != "" ? "  " + version : ""), 11.0f, false, FontStyle.Bold);
            title.Location = new Point(18, 14);
            title.BackColor = Theme.Card;
            // For example, Replaces=1 and Adds=2 give "1 file used, 2 new files not supported yet:
            // the mod may not work fully".
            string details = mod.Analysed
                ? $"{mod.Replaces:N0} file{(mod.Replaces == 1 ? "" : "s")} used" +
                  (mod.Adds > 0 ? $", {mod.Adds:N0} new files not supported yet" : "") +
                  (mod.Unpacked > 0 ? $", {mod.Unpacked:N0} unsupported" : "") +
                  (mod.Code ? ", code (exefs) left out" : "") +
                  (mod.Adds > 0 || mod.Code ? ": the mod may not work fully" : "")
                : "Not checked yet.";
            Label about = Theme.Label(details, 9.5f, true);
            about.ForeColor = mod.Analysed && (mod.Adds > 0 || mod.Code) ? Theme.Mix(Theme.Accent2, Theme.Muted, .3f) : Theme.Muted;
            about.Location = new Point(18, 42);
            about.BackColor = Theme.Card;
            about.MaximumSize = new Size(522, 0);
            Label where = Theme.Label(mod.Path, 8.5f, true);
            where.BackColor = Theme.Card;
            where.MaximumSize = new Size(522, 18);
            title.MaximumSize = new Size(522, 0);
            // The path label goes below the measured height of the wrapped details. Text 17 pixels
            // high gives 44+17+4=65. The card is never shorter than 92.
            int aboutBottom = 44 + TextRenderer.MeasureText(about.Text, about.Font,
                new Size(522, 0), TextFormatFlags.WordBreak).Height + 4;
            where.Location = new Point(18, aboutBottom);
            card.Height = Math.Max(92, where.Bottom + where.Font.Height + 14);
            Toggle toggle = new()
            {
                On = mod.Enabled,
                Location = new Point(card.Width - 200, 29),
                Enabled = ready && !modsBusy,
                AccessibleName = "Enable " + name
            };
            Button remove = Theme.Button("Remove", false);
            remove.Location = new Point(card.Width - 116, 25);
            remove.Enabled = ready && !modsBusy;
            remove.AccessibleName = "Remove " + name + " from the list";
            // Each handler captures its own ModEntry. A toggle changes that entry, then saves and
            // applies.
            toggle.Switched += async (_, _) =>
            {
                mod.Enabled = toggle.On;
                SaveMods();
                await ApplyMods();
            };
            remove.Click += async (_, _) =>
            {
                // A busy apply blocks removal. Otherwise the entry is removed by reference, saved
                // and applied.
                if (modsBusy) return;
                mods.Remove(mod);
                SaveMods();
                await ApplyMods();
            };
            card.Controls.AddRange([title, about, where, toggle, remove]);
            modList.Controls.Add(card);
        }
        modList.ResumeLayout();
    }
    async Task AddMod(string dir)
    {
        // The search is recursive, so a folder holding only empty subfolders also counts as empty.
        if (!Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any())
        {
            ModMessage("That folder is empty.", error: true);
            return;
        }
        // Path equality ignores case. New entries start enabled and are applied right away.
        if (mods.Any(m => string.Equals(m.Path, dir, StringComparison.OrdinalIgnoreCase)))
        {
            ModMessage("That mod is already in the list.", error: true);
            return;
        }
        mods.Add(new ModEntry { Path = dir, Enabled = true });
        SaveMods();
        await ApplyMods();
    }
}
