namespace VelreVex;

/// <summary>The files and folders one build takes.</summary>
record Inputs(string Base, string Update, string Dlc, string Keys, string Target, string Firmware);

partial class MainForm
{
    /// <summary>The user's files and the target folder, each with a Browse button, then the build's
    /// buttons, its progress and status, and the log behind "Show details".</summary>
    Control SetupPage()
    {
        var page = new Panel { BackColor = Theme.Back };
        var files = Grid(3);
        files.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        files.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        files.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // One row per path box: its name, the box and a Browse button that fills it.
        void Row(string name, TextBox box, string cue, Action<Button> browse)
        {
            var label = Theme.Label(name, 10f);
            // Anchored to the sides only, the label and the box sit in the middle of their row.
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(0, 0, 16, 0);
            box.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            box.Margin = new Padding(0, 0, 8, 0);
            box.PlaceholderText = cue;
            var button = Theme.Button("Browse…", false, "\uE8B7");
            button.Margin = new Padding(0, 4, 0, 4);
            button.Click += (_, _) => browse(button);
            files.Controls.AddRange([label, box, button]);
        }
        // The dialogs fill the box only when the user picked something.
        void PickFile(TextBox box, string filter)
        {
            using OpenFileDialog dialog = new() { Filter = filter };
            if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.FileName;
        }
        void PickFolder(TextBox box, string description)
        {
            using FolderBrowserDialog dialog = new() { Description = description, UseDescriptionForTitle = true };
            if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
        }
        // The firmware may be either, so its Browse button asks which.
        var firmwareMenu = new ContextMenuStrip();
        firmwareMenu.Items.Add("A folder of system NCA files…", null,
            (_, _) => PickFolder(firmwareBox, "The folder of your console's system NCA files"));
        firmwareMenu.Items.Add("A .zip of them…", null, (_, _) => PickFile(firmwareBox, "Firmware archive|*.zip"));

        Row("Base game", baseBox, "Scarlet or Violet: .xci, .nsp or .nup",
            _ => PickFile(baseBox, "Base game|*.xci;*.nsp;*.nup|All files|*.*"));
        Row("Update 4.0.0", updateBox, "The 4.0.0 update (.nsp); leave empty for a .nup",
            _ => PickFile(updateBox, "Update|*.nsp|All files|*.*"));
        Row("DLC (optional)", dlcBox, "The DLC (.nsp)", _ => PickFile(dlcBox, "DLC|*.nsp|All files|*.*"));
        Row("prod.keys", keysBox, "Your console's prod.keys (not needed for a .nup alone)",
            _ => PickFile(keysBox, "Keys|*.keys|All files|*.*"));
        Row("Firmware (optional)", firmwareBox, "A folder or .zip of system NCA files, for the console's fonts",
            button => firmwareMenu.Show(button, new Point(0, button.Height)));
        Row("Target folder", targetBox, "Where the PC version goes (about 30 GB)",
            _ => PickFolder(targetBox, "The folder the PC version is built in"));

        var buttons = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Card, WrapContents = true };
        buttons.Controls.AddRange([buildButton, repairButton, cancelButton, playButton]);
        // The elapsed label sits beside the status on one line.
        var statusLine = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Card, WrapContents = true };
        status.MaximumSize = new Size(760, 0);
        statusLine.Controls.AddRange([status, elapsedStatus]);
        // The log is docked above the page's bottom rather than filling it, so the page can scroll.
        log.Dock = DockStyle.Top;
        log.Height = 300;

        // Docked controls added later sit higher, so the header is added last.
        page.Controls.Add(log);
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(buttons, progress, statusLine, details));
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(files));
        page.Controls.Add(Header("Setup",
            "Build the PC version from your own game files. Your files are only read; the build goes into the target folder."));
        return page;
    }

    /// <summary>The Setup page's check before a build: Program.Prepare's own, giving the first problem or null.</summary>
    string? CheckInputs() => Program.FirstProblem(new Inputs(baseBox.Text, updateBox.Text, dlcBox.Text, keysBox.Text,
        targetBox.Text, firmwareBox.Text))?.Message;
}
