/*
 * Builds the launcher's mods page and the gamepad input for the window. Mod folders are kept in
 * mods.json and large-pack filters in build/mod_filters.json, both under the game root. Adding,
 * switching, removing or filtering all lead to ApplyMods, which runs tools/mod_files.py with the
 * bundled Python: first once per unchecked mod to count its files, then over all enabled mods to
 * write game/mod_files.txt, and finally sets mod_files in the game's ini to 1 or 0. The modsBusy
 * flag stops ApplyMods from overlapping and, through RenderMods, disables the page's controls
 * while it runs. A timer polls the pad, turns raw button bits into new presses with repeat for
 * held directions, and gives control back to the mouse on a real click.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace VelreVex;

/// <summary>The launcher window: sidebar, its pages, and the run state.</summary>
internal partial class MainForm : Form
{
    /// <summary>
    /// Writes every path box and the colour choice as one Saved record in JSON, creating the folder
    /// first; any exception is swallowed, so the caller never sees a failed save.
    /// </summary>
    void SaveSettings()
    {
        // An empty settings path means there is nowhere to save, so nothing is written.
        if (settingsFile == "")
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
            File.WriteAllText(settingsFile, JsonSerializer.Serialize(new Saved(baseBox.Text, updateBox.Text,
                dlcBox.Text, keysBox.Text, targetBox.Text, Value(colour), firmwareBox.Text)));
        }
        catch { }
    }

    /// <summary>Mods: small-scale custom packs, experimentally, a few has been tried so far.</summary>
    Control ModsPage()
    {
        Panel page = new() { BackColor = Theme.Back };

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Card };
        // The same three buttons are enabled and disabled later by RenderMods, which holds them in
        // the same order.
        buttons.Controls.AddRange([addModFolder, addModZip, openMods]);

        Label note = Theme.Label("Experimental: only a few mods have been tried so far. A mod can make the game"
                                 + " crash or behave oddly; switch it off and tell us in Feedback which mod it was."
                                 + " Mods are used while the game loads its files: nothing of your game is"
                                 + " replaced, and a mod switched off is gone from the game at its next start."
                                 + " Code mods (exefs) are not supported yet; supported data files can be used."
                                 + " When two mods change the same file, the lower one in the list wins.",
            9.5f);
        // A width of 720 with a height of 0 caps only the width, so the long note wraps instead of
        // widening the page.
        note.MaximumSize = new(720, 0);
        note.Dock = DockStyle.Top;
        note.Padding = new(0, 0, 0, 10);
        modNote.Dock = DockStyle.Top;
        modNote.Padding = new(0, 10, 0, 0);
        modNote.MaximumSize = new(720, 0);
        modEmpty.Margin = new(4, 8, 0, 0);

        // Each pair is a stored value and its visible text; "0" is read as no limit, because
        // RunModFiles passes --max-size-mib only for values above zero.
        Fill(modMaxSize,
        [
            ("0", "No size limit"),
            ("1", "1 MiB"),
            ("2", "2 MiB"),
            ("4", "4 MiB"),
            ("8", "8 MiB"),
            ("16", "16 MiB"),
            ("32", "32 MiB"),
            ("64", "64 MiB"),
        ]);
        Select(modMaxSize, "0", "0");
        modMaxSize.Width = 220;

        TableLayoutPanel filtersGrid = Grid(2);
        SettingRow(filtersGrid, "Maximum file size", modMaxSize);
        SettingRow(filtersGrid, "File types", modBntxOnly);

        Label filterNote = Theme.Label(
            "Optional for large texture packs: the reporter of #74 tested 16 MiB together with BNTX-only."
            + " Excluded files stay in their original mod folders. This does not change the game's memory limits.",
            9.5f);
        filterNote.MaximumSize = new(720, 0);
        filterNote.Dock = DockStyle.Top;

        Label filtersTitle = Theme.Label("Large-pack filters", 11f, false, FontStyle.Bold);
        filtersTitle.Dock = DockStyle.Top;
        filtersTitle.Padding = new(0, 0, 0, 8);
        // Docked controls added later are laid out first, so the Header added last sits at the
        // very top and the mod list added first ends up below both cards.
        page.Controls.Add(modList);
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(filtersTitle, filtersGrid, filterNote));
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(note, buttons, modNote));
        page.Controls.Add(Header("Mods (experimental)",
            "Your own mods for the game, each switched on or off. Changes apply at the next start of the game."));
        buttons.BackColor = Theme.Card;

        // While LoadModFilters sets the controls, loadingModFilters suppresses this handler;
        // otherwise loading would save and reapply. Mods are reapplied only when the save
        // succeeded, which also requires a built game.
        modMaxSize.SelectedIndexChanged += async (_, _) => { if (!loadingModFilters && SaveModFilters()) await ApplyMods(); };
        modBntxOnly.CheckedChanged += async (_, _) => { if (!loadingModFilters && SaveModFilters()) await ApplyMods(); };

        addModFolder.Click += async (_, _) =>
        {
            using FolderBrowserDialog dialog = new() { Description = "The mod's folder (it holds a romfs folder)",
                UseDescriptionForTitle = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                await AddMod(dialog.SelectedPath);
        };

        addModZip.Click += async (_, _) =>
        {
            using OpenFileDialog dialog = new() { Filter = "Mod archive|*.zip" };
            // A cancelled dialog leaves the page unchanged.
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            try
            {
                // The archive unpacks into a new folder under root/mods named after the archive,
                // so Foo.zip becomes mods/Foo.
                string destination = Path.Combine(Builder.Root(targetBox.Text), "mods",
                    Path.GetFileNameWithoutExtension(dialog.FileName));
                // An existing folder of that name is never overwritten or merged into.
                if (Directory.Exists(destination))
                {
                    ModMessage("A mod of that name is already in the mods folder.", true);
                    return;
                }
                try { ZipFile.ExtractToDirectory(dialog.FileName, destination); }
                catch { if (Directory.Exists(destination)) Directory.Delete(destination, true); throw; }
                // Many archives hold one top-level folder with the mod: use it as the mod's folder then.
                string[] kids = Directory.GetDirectories(destination);
                // The single subfolder is used only when there is no romfs at the top and exactly
                // one subfolder: Foo.zip holding Foo/romfs/... gives mods/Foo/Foo as the mod path.
                string mod = !Directory.Exists(Path.Combine(destination, "romfs")) && kids.Length == 1 ? kids[0] : destination;
                await AddMod(mod);
            }
            catch (Exception exception)
            {
                // Extraction and file-system errors end up here (a half-unpacked folder is removed
                // first); the message names the cause.
                ModMessage("Could not unpack it: " + exception.Message, true);
            }
        };

        openMods.Click += (_, _) =>
        {
            // The folder is created first so the shell has something to open even before any mod
            // was added.
            string folder = Path.Combine(Builder.Root(targetBox.Text), "mods");
            Directory.CreateDirectory(folder);
            Shell.Open(folder);
        };
        return page;
    }

    /// <summary>
    /// Both paths are computed from targetBox.Text on every read, so they follow a change of the
    /// target folder.
    /// </summary>
    string ModsFile => Path.Combine(Builder.Root(targetBox.Text), "mods.json");

    string ModFiltersFile => Path.Combine(Builder.Root(targetBox.Text), "build", "mod_filters.json");

    /// <summary>Switches mod files off in the ini when it enables them but no listed mod is on and present.</summary>
    void DisableOrphanedModList()
    {
        // Reads mods.json directly rather than the mods field, so it works before LoadMods has
        // run.
        Ini ini = new(Builder.Ini(targetBox.Text));
        // Only an ini that currently turns mod files on is considered; "0" or a missing key leaves
        // it alone.
        if (ini.Get("mod_files") != "1")
            return;
        List<ModEntry> saved;
        try
        {
            // A missing, unreadable or malformed mods.json counts as an empty list, which then
            // switches mod files off.
            saved = JsonSerializer.Deserialize<List<ModEntry>>(File.ReadAllText(ModsFile)) ?? [];
        }
        catch
        {
            saved = [];
        }
        // One enabled entry whose folder still exists is enough to keep the ini as it is.
        if (saved.Any(m => m.Enabled && Directory.Exists(m.Path)))
            return;
        ini.Set("mods", "mod_files", "0");
        ini.Save();
    }

    /// <summary>
    /// Filters are loaded first so the controls show saved values before the list is drawn;
    /// FollowIni then lines the list up with the ini before RenderMods draws it.
    /// </summary>
    void LoadMods()
    {
        LoadModFilters();
        try
        {
            // As in DisableOrphanedModList, any read or parse failure gives an empty list instead
            // of an error.
            mods = JsonSerializer.Deserialize<List<ModEntry>>(File.ReadAllText(ModsFile)) ?? [];
        }
        catch
        {
            mods = [];
        }
        FollowIni();
        RenderMods();
    }

    /// <summary>When valteren.ini starts the game without mods, the list shows them off, so what is on screen
    ///     is what the game uses.</summary>
    void FollowIni()
    {
        // Without a target folder there is no ini to compare with.
        if (targetBox.Text == "")
            return;
        string? setting = new Ini(Builder.Ini(targetBox.Text)).Get("mod_files");
        // When the ini says "0" but the list shows mods on, every mod is switched off and saved,
        // so the list matches what the game will load; a null setting (no key) changes nothing.
        if (setting == "0" && mods.Any(m => m.Enabled))
        {
            foreach (ModEntry m in mods)
                m.Enabled = false;
            SaveMods();
            ModMessage("valteren.ini starts the game without mods. All mods are shown off; switch one on to use it again.");
        }
        else if (setting is not null && setting != "0" && mods.Count > 0 && !mods.Any(m => m.Enabled))
            ModMessage("valteren.ini enables mod files, but none is selected here. Select the mods you want to use.");
    }

    void LoadModFilters()
    {
        // Set before the controls change so the change handlers in ModsPage skip saving and
        // applying during the load.
        loadingModFilters = true;
        try
        {
            ModFilterSettings? saved = null;
            // Saved filters are read only once the game executable exists, matching
            // SaveModFilters, which writes only then.
            if (targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text)))
            {
                // Unsupported legacy keys are ignored; an unreadable file falls back to the visible defaults
                // rather than blocking the launcher.
                try
                {
                    saved = JsonSerializer.Deserialize<ModFilterSettings>(File.ReadAllText(ModFiltersFile));
                }
                catch (IOException) { }
                catch (JsonException) { }
            }
            // The saved size is turned back into the list's stored value, or null when nothing was
            // read, with "0" passed as the other choice.
            Select(modMaxSize, saved == null ? null : saved.MaxSizeMiB.ToString(), "0");
            modBntxOnly.Checked = saved?.BntxOnly ?? false;
        }
        finally
        {
            // Cleared in finally so an exception during loading cannot leave the handlers switched
            // off for good.
            loadingModFilters = false;
        }
    }

    /// <summary>
    /// Returns true only when the file was written; the change handlers use that to decide whether
    /// to reapply the mods.
    /// </summary>
    bool SaveModFilters()
    {
        // Without a built game the filters are neither saved nor applied.
        if (targetBox.Text == "" || !File.Exists(Builder.Exe(targetBox.Text)))
            return false;
        // An unparsable selection is stored as 0, the no-limit value.
        ModFilterSettings settings = new()
        {
            MaxSizeMiB = int.TryParse(Value(modMaxSize), out int parsed) ? parsed : 0,
            BntxOnly = modBntxOnly.Checked
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ModFiltersFile)!);
            // Writing to a .tmp file and then moving it over the target means the filters file is
            // replaced as a whole; a failed write leaves the previous file in place.
            string temp = ModFiltersFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, ModFiltersFile, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed or denied write is reported here, shown as an error on the page.
            ModMessage("Could not save the mod filters: " + exception.Message, true);
            return false;
        }
    }

    void SaveMods()
    {
        // A failure to write mods.json is shown in a message box (the page's note is rewritten by the
        // run that follows); the list on screen then differs from the file until the next successful save.
        try { File.WriteAllText(ModsFile, JsonSerializer.Serialize(mods, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception exception) { MessageBox.Show(this, "Could not save the mod list: " + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    void ModMessage(string text, bool error = false)
    {
        // Error messages use the error colour; all others use the muted colour. Passing an empty
        // text clears the note.
        modNote.ForeColor = error ? Theme.Error : Theme.Muted;
        modNote.Text = text;
    }

    /// <summary>A mod's display name and version from its info.toml, if present.</summary>
    static (string Name, string Version) ModInfo(string dir)
    {
        // The fallback name is the last folder name, with trailing slashes trimmed first so
        // "C:\mods\Foo\" still gives "Foo".
        string name = Path.GetFileName(dir.TrimEnd('\\', '/'));
        string version = "";
        try
        {
            // A missing info.toml throws and is swallowed below, leaving the folder name and an
            // empty version.
            foreach (string line in File.ReadAllLines(Path.Combine(dir, "info.toml")))
            {
                string t = line.Trim();
                // Both spellings with and without a space before '=' are accepted; a later
                // matching line overrides an earlier one.
                if (t.StartsWith("display_name=") || t.StartsWith("display_name ="))
                    name = t[(t.IndexOf('=') + 1)..].Trim().Trim('"');
                if (t.StartsWith("version=") || t.StartsWith("version ="))
                    version = t[(t.IndexOf('=') + 1)..].Trim().Trim('"');
            }
        }
        catch { }
        return (name, version);
    }

    void RenderMods()
    {
        // All rows are rebuilt on every call (the old ones disposed), and layout is suspended so
        // the list is not relaid once per added row.
        modList.SuspendLayout();
        foreach (Control old in modList.Controls.Cast<Control>().Where(c => c != modEmpty).ToList())
            old.Dispose();
        modList.Controls.Clear();
        // Mods live in the game folder, so every control on the page is disabled until the game
        // executable exists, and also while ApplyMods runs.
        bool built = targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text));
        foreach (Button b in new[] { addModFolder, addModZip, openMods })
            b.Enabled = built && !modsBusy;
        modMaxSize.Enabled = modBntxOnly.Enabled = built && !modsBusy;
        if (!built)
            ModMessage("Build the game first: mods belong to its folder.");
        if (mods.Count == 0)
            modList.Controls.Add(modEmpty);
        foreach (ModEntry entry in mods.ToList())
        {
            (string name, string version) = ModInfo(entry.Path);
            Card row = new() { Width = 760, Height = 92, Margin = new(0, 0, 0, 10) };
            Label title = Theme.Label(name + (version != "" ? "  " + version : ""), 11f, false, FontStyle.Bold);
            title.Location = new(18, 14);
            title.BackColor = Theme.Card;
            // For example, Replaces=1, Adds=3, Unpacked=0, Code=false gives "1 file used, 3 new
            // files not supported yet: the mod may not work fully".
            string description = entry.Analysed
                ? $"{entry.Replaces:N0} file{(entry.Replaces == 1 ? "" : "s")} used"
                    + (entry.Adds > 0 ? $", {entry.Adds:N0} new files not supported yet" : "")
                    + (entry.Unpacked > 0 ? $", {entry.Unpacked:N0} unsupported" : "")
                    + (entry.Code ? ", code (exefs) left out" : "")
                    + (entry.Adds > 0 || entry.Code ? ": the mod may not work fully" : "")
                : "Not checked yet.";
            Label status = Theme.Label(description, 9.5f);
            // Only analysed mods with new files or code get the warning colour; all others stay
            // muted.
            status.ForeColor = entry.Analysed && (entry.Adds > 0 || entry.Code) ? Theme.Mix(Theme.Accent2, Theme.Muted, 0.3f) : Theme.Muted;
            status.Location = new(18, 42);
            status.BackColor = Theme.Card;
            status.MaximumSize = new(522, 0);
            Label folder = Theme.Label(entry.Path, 8.5f);
            folder.BackColor = Theme.Card;
            folder.MaximumSize = new(522, 18);
            title.MaximumSize = new(522, 0);
            // The status height is measured with the same 522-pixel wrap width, so the folder line
            // starts 4 pixels below however many lines the status takes.
            int statusHeight = TextRenderer.MeasureText(status.Text, status.Font, new(522, 0), TextFormatFlags.WordBreak).Height;
            folder.Location = new(18, 44 + statusHeight + 4);
            // Rows never shrink below 92 pixels; a longer status makes the row taller to fit the
            // folder line and a 14-pixel bottom margin.
            row.Height = Math.Max(92, folder.Bottom + folder.Font.Height + 14);
            Toggle enable = new() { On = entry.Enabled, Location = new(row.Width - 200, 29), Enabled = built && !modsBusy,
                AccessibleName = "Enable " + name };
            Button remove = Theme.Button("Remove");
            remove.Location = new(row.Width - 116, 25);
            remove.Enabled = built && !modsBusy;
            remove.AccessibleName = "Remove " + name + " from the list";
            // The entry object is captured, so switching it on or off changes that list item
            // directly, saves the list and reapplies it.
            enable.Switched += async (_, _) => { entry.Enabled = enable.On; SaveMods(); await ApplyMods(); };
            // Removing only takes it off the list and out of what the game loads; the mod's folder
            // stays on disk.
            remove.Click += async (_, _) => { if (modsBusy) return; mods.Remove(entry); SaveMods(); await ApplyMods(); };
            row.Controls.AddRange([title, status, folder, enable, remove]);
            modList.Controls.Add(row);
        }
        modList.ResumeLayout();
    }

    async Task AddMod(string dir)
    {
        // A folder without a single file at any depth is refused.
        if (!Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any())
        {
            ModMessage("That folder is empty.", true);
            return;
        }
        // Paths are compared as strings ignoring case, so the same folder typed in another case is
        // caught as a duplicate.
        if (mods.Any(m => string.Equals(m.Path, dir, StringComparison.OrdinalIgnoreCase)))
        {
            ModMessage("That mod is already in the list.", true);
            return;
        }
        // A new mod starts switched on; ApplyMods then checks it because it has not been analysed
        // yet.
        mods.Add(new() { Path = dir, Enabled = true });
        SaveMods();
        await ApplyMods();
    }

    /// <summary>Applies the list: the checked mods are listed and analysed, the game follows at its next start.</summary>
    async Task ApplyMods()
    {
        // A call made while another is running returns at once, so two runs of the script never
        // overlap.
        if (modsBusy)
            return;
        modsBusy = true;
        // Drawn once with modsBusy set so every button and toggle is disabled during the run.
        RenderMods();
        try
        {
            string root = Builder.Root(targetBox.Text);
            string python = Path.Combine(root, "python", "python.exe");
            // A source checkout uses its virtual environment's Python instead of the bundled one.
            if (Builder.IsSourceRoot(root))
                python = Path.Combine(root, ".venv", "Scripts", "python.exe");
            if (!File.Exists(python))
            {
                ModMessage("Python is missing in the game folder: press Repair in Setup.", true);
                return;
            }
            // Mods not analysed yet are checked against the game first.
            foreach (ModEntry entry in mods.Where(m => !m.Analysed).ToList())
            {
                ModMessage("Checking " + ModInfo(entry.Path).Name + " against your game …");
                // Each unchecked mod is run alone so the summary holds exactly one result, which
                // is required below.
                ModRunResult? check = await RunModFiles(python, root,
                    [entry.Path], Path.Combine(root, "build", "mod_check.txt"));
                if (check is { Mods.Count: 1 })
                {
                    // ModEntry is a class (its members are assigned through a foreach variable in
                    // FollowIni), so these assignments update the entry in the mods list.
                    entry.Replaces = check.Mods[0].Replaces;
                    entry.Adds = check.Mods[0].Adds;
                    entry.Unpacked = check.Mods[0].Unpacked;
                    entry.Code = check.Mods[0].Code;
                    entry.Analysed = true;
                }
                // A check that matched no game file counts as analysed anyway and is only
                // reported, so it is not checked again.
                if (check is { Mods.Count: 1 } && check.Mods[0].Replaces == 0)
                    ModMessage(ModInfo(entry.Path).Name + ": none of its files is a file of your game (another game or version?).", true);
            }
            // Enabled mods whose folders have disappeared are left out instead of failing the run.
            string[] enabled = mods.Where(m => m.Enabled && Directory.Exists(m.Path)).Select(m => m.Path).ToArray();
            Ini ini = new(Builder.Ini(targetBox.Text));
            // With nothing to use, mod files are turned off in the ini and the script is not run.
            if (enabled.Length == 0)
            {
                ini.Set("mods", "mod_files", "0");
                ini.Save();
                ModMessage(mods.Count == 0 ? "" : "No mod is switched on: the game uses its own files.");
            }
            else
            {
                ModMessage("Preparing the mods for the game …");
                ModRunResult? done = await RunModFiles(python, root, enabled,
                    Path.Combine(root, "game", "mod_files.txt"),
                    maxSizeMiB: int.TryParse(Value(modMaxSize), out int parsed) ? parsed : 0,
                    bntxOnly: modBntxOnly.Checked);
                // Mod files are turned on only when the script succeeded; on failure the game
                // falls back to its own files.
                ini.Set("mods", "mod_files", done != null ? "1" : "0");
                ini.Save();
                ModMessage(done != null
                    ? $"{done.Listed:N0} replacement files selected from {enabled.Length} mod{(enabled.Length == 1 ? "" : "s")}; "
                        + $"{done.SizeSkipped:N0} over the size limit, {done.TypeSkipped:N0} non-BNTX excluded. Used at the next start."
                    : "Could not prepare the mods (see launcher.log); the game uses its own files.", error: done == null);
            }
            // Saves the analysis results gathered above even when the game-side run failed.
            SaveMods();
        }
        catch (Exception exception)
        {
            ModMessage("Could not apply the mods: " + exception.Message, true);
        }
        finally
        {
            // Cleared in finally and drawn again so the controls come back on after an error too.
            modsBusy = false;
            RenderMods();
        }
    }

    /// <summary>Runs tools/mod_files.py over the chosen mod folders; the per-mod results are read back from the
    ///     machine-readable summary line the script prints.</summary>
    static async Task<ModRunResult?> RunModFiles(string python, string root, string[] dirs, string outFile,
        int maxSizeMiB = 0, bool bntxOnly = false)
    {
        // Output is redirected so the summary lines can be read back; no console window opens.
        ProcessStartInfo start = new(python)
        {
            WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // The script receives the mod folders in list order, then the output file, then the
        // optional filter flags.
        start.ArgumentList.Add(Path.Combine(root, "tools", "mod_files.py"));
        foreach (string dir in dirs)
            start.ArgumentList.Add(dir);
        start.ArgumentList.Add("--out");
        start.ArgumentList.Add(outFile);
        start.ArgumentList.Add("--quiet-files");
        // A limit of 0 adds no size flag, which is how "No size limit" reaches the script.
        if (maxSizeMiB > 0)
        {
            start.ArgumentList.Add("--max-size-mib");
            start.ArgumentList.Add(maxSizeMiB.ToString());
        }
        if (bntxOnly)
            start.ArgumentList.Add("--bntx-only");
        using Process? process = Process.Start(start);
        // Process.Start can return null, which counts as a failed run.
        if (process == null) return null;
        // Both streams are read at once, before waiting for exit, so a full pipe on either cannot
        // block the script while the launcher waits.
        Task<string> outTask = process.StandardOutput.ReadToEndAsync();
        Task<string> errTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        string output = await outTask;
        string error = await errTask;
        // The full output is appended to launcher.log with a time stamp; a failed write to the log
        // is ignored.
        try { File.AppendAllText(Path.Combine(root, "launcher.log"),
            $"=== mods {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{output}{error}\n"); } catch { }
        // The script prints a SUMMARY line with the per-mod results and a FILTER line with the filter counts.
        string? summary = output.Split('\n').LastOrDefault(l => l.StartsWith("SUMMARY "));
        // The last line of each kind wins if the script prints more than one.
        string? textFilter = output.Split('\n').LastOrDefault(l => l.StartsWith("FILTER "));
        // A non-zero exit or a missing SUMMARY or FILTER line is a failure, even for a check run
        // that only needs the summary.
        if (process.ExitCode != 0 || summary == null || textFilter == null) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(summary[8..]);
            using JsonDocument filtered = JsonDocument.Parse(textFilter[7..]);
            // "SUMMARY " is 8 characters and "FILTER " is 7, so the slices above leave only the
            // JSON; a trailing carriage return is whitespace to the parser. Malformed JSON returns
            // null through the catch.
            return new(doc.RootElement.EnumerateArray().Select(e => new ModResult(
                    e.GetProperty("replaces").GetInt32(), e.GetProperty("adds").GetInt32(),
                    e.GetProperty("unpacked").GetInt32(), e.GetProperty("code").GetBoolean()))
                .ToList(), filtered.RootElement.GetProperty("listed").GetInt32(),
                filtered.RootElement.GetProperty("size_skipped").GetInt32(),
                filtered.RootElement.GetProperty("type_skipped").GetInt32());
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The mouse lets go of the control: highlights and the focus ring disappear. The keyboard taking
    /// over again needs no code: its first key moves the focus parked on the start button, which shows both.</summary>
    void UseMouse()
    {
        // Nothing to do when the mouse already has control.
        if (!Pad.Active)
            return;
        Pad.Active = false;
        // Clearing padArmed makes the next pad poll wait for all buttons to be released before
        // acting again.
        padHeld = 0;
        padArmed = false;
        foreach ((NavButton button, _) in pages.Values)
            button.PadCursor = false;
        padBack.Visible = false;
        Invalidate(true);
    }

    /// <summary>Starts polling the pad, whose shoulder buttons cycle the tabs of the side bar; a press of the
    /// mouse hands control back to the mouse.</summary>
    void StartPad()
    {
        // The tab order is taken from the pages once, in the order their keys are listed.
        padTabs.Clear();
        padTabs.AddRange(pages.Keys);
        padTimer.Tick += (_, _) => PollPad();
        padTimer.Start();
        // The cursor is the other input: not its clicks, not its movement, only a real press of its button.
        padMouse = new(this, UseMouse);
        Application.AddMessageFilter(padMouse);
        // On close the filter is removed and the timer stopped so neither keeps calling into the
        // closed form.
        FormClosed += (_, _) => { Application.RemoveMessageFilter(padMouse); padTimer.Dispose(); teamWatch?.Dispose(); Pad.Active = false; };
    }

    void PollPad()
    {
        // Only while this form is the program's front window.
        if (ActiveForm != this || !Pad.Read(out Pad.State state))
        {
            // Losing the front window resets the held state, so a button held meanwhile is not
            // taken as a new press on return.
            padHeld = 0;
            padArmed = false;
            return;
        }
        // & binds before |, so only the Start, L, R, A, B and X bits are kept and then combined with
        // the direction bits.
        ushort held = (ushort)(Pad.Directions(state) | state.buttons & (Pad.Start | Pad.L | Pad.R | Pad.A | Pad.B | Pad.X));
        if (!padArmed)
        {
            // Until everything is released once, input only updates the held state; the first poll
            // with nothing held arms the pad.
            padHeld = held;
            padArmed = held == 0;
            return;
        }
        // A press is a bit set now that was not set at the previous poll.
        ushort pressed = (ushort)(held & ~padHeld);
        long now = Environment.TickCount64;
        ushort directions = (ushort)(held & (Pad.Up | Pad.Down | Pad.Left | Pad.Right));
        // The low four bits are treated as directions: a held direction repeats every 130 ms after
        // a 400 ms first delay. A push at 1000 schedules 1400; still held, it fires again at or
        // after 1400, then at or after 1530.
        if (directions != 0 && (directions & padHeld) == directions && now >= padRepeatAt)
        {
            pressed |= directions;
            padRepeatAt = now + 130;
        }
        else if ((pressed & (Pad.Up | Pad.Down | Pad.Left | Pad.Right)) != 0)
            padRepeatAt = now + 400;
        // Stored after the press and repeat checks, since both compare against the previous poll.
        padHeld = held;
        Control? focused = PadFocus();
        if (focused is PadButton capturing && capturing.Capturing)
            return; // mid-capture: everything on the pad is about to be the new button
        if (focused is KeyButton binding && binding.Capturing)
        {
            if ((pressed & Pad.B) != 0)
                binding.CancelCapture();
            return; // keys can not be bound while the pad is in charge: B leaves the capture
        }
        if (pressed == 0)
            return; // only holds of directions: still the same push
        // The first press while the mouse had control switches the window to pad mode, marks the
        // sidebar and repaints; that same press is then handled as usual.
        if (!Pad.Active)
        {
            Pad.Active = true;
            PadMarkSidebar();
            Invalidate(true);
        }
        if (padMenu != null && padMenu.Visible)
        {
            PadInMenu(pressed);
            return;
        }
        // A menu that was closed some other way is dropped, so later presses are not sent to it.
        if (padMenu != null)
            padMenu = null;
        if ((pressed & (Pad.L | Pad.R)) != 0)
        {
            // R moves forward, otherwise backward; adding the count keeps the index
            // positive, so with five tabs going back from index 0 gives (0 - 1 + 5) % 5 = 4, the
            // last tab.
            Show(padTabs[(padIndex + ((pressed & Pad.R) != 0 ? 1 : -1) + padTabs.Count) % padTabs.Count]);
            return;
        }
        // Start starts the game only when the play button is enabled and nothing is running.
        if ((pressed & Pad.Start) != 0 && playButton.Enabled && cancel == null)
        {
            Play();
            return;
        }
        // Remaining presses go to the open page or to the sidebar, depending on padInPage.
        if (padInPage)
            PadInPage(pressed);
        else
            PadInSidebar(pressed);
    }
}
