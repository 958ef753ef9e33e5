/*
 * The Saves page: where the save is and when it was last written, export to and import from a
 * .zip, the profile folder, and the backups to go back to. The save is the file main in the built
 * game's build/game/save, team.json lies beside it; backups are folders under
 * build/game/save_backups, each holding a main, and the launcher names its own with "-launcher".
 * Import and Restore first keep the current save as such a backup, so neither loses a save.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace VelreVex;

partial class MainForm
{
    Control SavesPage()
    {
        Panel page = new() { BackColor = Theme.Back };

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Card };
        buttons.Controls.AddRange([exportSave, importSave, openSaves]);
        saveInfo.Padding = new(0, 0, 0, 4);
        saveWhere.MaximumSize = new(720, 0);
        saveWhere.Padding = new(0, 0, 0, 10);
        saveNote.MaximumSize = new(720, 0);
        saveNote.Padding = new(0, 10, 0, 0);

        backups.Width = 360;
        FlowLayoutPanel restore = new() { AutoSize = true, BackColor = Theme.Card, WrapContents = false, Margin = new(0) };
        restore.Controls.AddRange([backups, restoreBackup]);
        TableLayoutPanel grid = Grid(2);
        SettingRow(grid, "Backups", restore);

        // Docked top, the control added last sits highest: the header on top, the backups below.
        page.Controls.Add(CardOf(grid));
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(saveInfo, saveWhere, buttons, saveNote));
        page.Controls.Add(Header("Saves",
            "Your save in the game's folder. Export it to keep a copy or move it to another PC; the game's backups, and the launcher's from before an import or restore, can be put back."));

        exportSave.Click += (_, _) =>
        {
            // The dialog asks before it replaces a file, so ExportSave may overwrite.
            using SaveFileDialog dialog = new() { Filter = "Save archive|*.zip", FileName = $"save {DateTime.Now:yyyy-MM-dd}.zip" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                ExportSave(dialog.FileName);
        };
        importSave.Click += (_, _) =>
        {
            using OpenFileDialog dialog = new() { Filter = "Save archive|*.zip" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                ImportSave(dialog.FileName);
        };
        openSaves.Click += (_, _) =>
        {
            // Before the game's first save the folder is not there yet: made, so there is something to open.
            if (ProfileDir() is not { } folder)
                return;
            Directory.CreateDirectory(folder);
            Shell.Open(folder);
        };
        restoreBackup.Click += (_, _) =>
        {
            if (backups.SelectedItem is BackupItem backup)
                RestoreSave(backup);
        };
        return page;
    }

    /// <summary>The built game's profile folder, which need not exist yet; null when nothing is built.</summary>
    string? ProfileDir() => targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text))
        ? Path.Combine(Builder.Root(targetBox.Text), "build", "game", "save")
        : null;

    /// <summary>When the save (the profile's main) was last written; null when there is none.</summary>
    DateTime? NewestSave()
    {
        string file = ProfileDir() is { } profile ? Path.Combine(profile, "main") : "";
        return File.Exists(file) ? File.GetLastWriteTime(file) : null;
    }

    /// <summary>Shows the save and its backups afresh; the buttons follow what there is to act on.</summary>
    void RefreshSaves()
    {
        string? profile = ProfileDir();
        DateTime? saved = NewestSave();
        saveWhere.Text = profile ?? "Build the game first: the save belongs to its folder.";
        saveInfo.Text = saved is { } at ? $"Last saved {at:yyyy-MM-dd, HH:mm}" : "No save yet";
        saveNote.Text = "";
        // Newest first, by the time of the save each one holds.
        string folder = profile is null ? "" : Path.Combine(Path.GetDirectoryName(profile)!, "save_backups");
        backups.Items.Clear();
        if (Directory.Exists(folder))
            backups.Items.AddRange(Directory.GetDirectories(folder)
                .Where(d => File.Exists(Path.Combine(d, "main")))
                .OrderByDescending(d => File.GetLastWriteTime(Path.Combine(d, "main")))
                .Select(d => new BackupItem(d)).ToArray());
        if (backups.Items.Count > 0)
            backups.SelectedIndex = 0;
        exportSave.Enabled = saved != null;
        importSave.Enabled = openSaves.Enabled = profile != null;
        restoreBackup.Enabled = backups.Items.Count > 0;
    }

    /// <summary>Writes the profile folder (the save and team.json) into a .zip.</summary>
    void ExportSave(string zip) => SaveJob("export the save", $"Exported to {zip}.", () =>
    {
        string profile = ProfileDir() ?? throw new InvalidOperationException("the game is not built");
        File.Delete(zip);
        ZipFile.CreateFromDirectory(profile, zip);
    });

    /// <summary>Puts an exported save back, after keeping the current one as a backup.</summary>
    void ImportSave(string zip) => SaveJob("import the save", "Imported. The save it replaced is kept as a backup.", () =>
    {
        string profile = ProfileDir() ?? throw new InvalidOperationException("the game is not built");
        using (ZipArchive archive = ZipFile.OpenRead(zip))
            if (archive.GetEntry("main") == null)
                throw new InvalidDataException("the .zip holds no save (main)");
        KeepSave(profile);
        ZipFile.ExtractToDirectory(zip, profile, overwriteFiles: true);
    });

    /// <summary>Puts a backup back, after keeping the current save as a backup.</summary>
    void RestoreSave(BackupItem backup) => SaveJob("restore the backup", "Restored. The save it replaced is kept as a backup.", () =>
    {
        string profile = ProfileDir() ?? throw new InvalidOperationException("the game is not built");
        KeepSave(profile);
        CopyFiles(backup.Dir, profile);
    });

    /// <summary>Copies the current save, when there is one, into a new "-launcher" backup folder; the
    /// milliseconds keep a backup taken right after another from landing in the same folder.</summary>
    static void KeepSave(string profile)
    {
        if (File.Exists(Path.Combine(profile, "main")))
            CopyFiles(profile, Path.Combine(Path.GetDirectoryName(profile)!, "save_backups", $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-launcher"));
    }

    /// <summary>The files of one folder into another; a copy keeps its write time, which the backups list shows.</summary>
    static void CopyFiles(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
    }

    /// <summary>Runs one change of the save and shows the page afresh, then how it went.</summary>
    void SaveJob(string what, string done, Action job)
    {
        string? fault = null;
        try { job(); }
        catch (Exception e) { fault = $"Could not {what}: {e.Message}"; }
        RefreshSaves();
        saveNote.ForeColor = fault == null ? Theme.Muted : Theme.Error;
        saveNote.Text = fault ?? done;
    }
}
