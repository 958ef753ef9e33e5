/*
 * Builds the Update and Feedback pages. The update buttons are wired in the constructor and run
 * CheckUpdate and InstallUpdate; this page only places them. The Feedback page gathers what a bug
 * report needs, the machine's parts detected once when the page first opens, the choices the user
 * confirms and the report itself, and hands them to Feedback as one set of named fields.
 */
namespace VelreVex;

partial class MainForm
{
    Control UpdatePage()
    {
        var page = new Panel { BackColor = Theme.Back };
        var version = Theme.Label("Version " + Program.DisplayVersion, 11f, false, FontStyle.Bold);
        version.Padding = new Padding(0, 0, 0, 6);
        updateStatus.Padding = new Padding(0, 0, 0, 10);
        var buttons = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Card };
        buttons.Controls.AddRange([checkUpdate, installUpdate]);
        // The notes box fills the card's width; CheckUpdate shows it only for a newer release.
        notes.Height = 260;
        page.Controls.Add(CardOf(version, updateStatus, buttons, Spacer(10), notes));
        page.Controls.Add(Header("Update", "Get the newest launcher. Your settings, saves and game are kept."));
        return page;
    }

    Control FeedbackPage()
    {
        var page = new Panel { BackColor = Theme.Back };
        Fill(fbGame, Games);
        Fill(fbUpdate, YesNo);
        Fill(fbDlc, YesNo);
        Fill(fbWindows, Windows);
        fbLauncher.Text = Program.DisplayVersion;
        foreach (var box in new Control[] { fbLauncher, fbGpu, fbCpu, fbRam })
            box.Width = 420;
        foreach (var combo in new[] { fbGame, fbUpdate, fbDlc, fbWindows })
            combo.Width = 220;
        var form = Grid(2);
        form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        SettingRow(form, "Launcher version", fbLauncher);
        SettingRow(form, "Game", fbGame);
        SettingRow(form, "Latest game update (4.0.0)", fbUpdate);
        SettingRow(form, "DLC", fbDlc);
        SettingRow(form, "GPU", fbGpu);
        SettingRow(form, "CPU", fbCpu);
        SettingRow(form, "RAM", fbRam);
        SettingRow(form, "Windows version", fbWindows);

        // The report box docks to the card's width, so its height is set here.
        fbReport.Height = 220;
        fbCount.Padding = new Padding(0, 4, 0, 8);
        var buttons = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Card };
        buttons.Controls.AddRange([fbSend, fbCopy, fbLog]);
        fbNote.MaximumSize = new Size(720, 0);
        fbNote.Padding = new Padding(0, 8, 0, 0);
        var reportTitle = Theme.Label("Your report", 11f, false, FontStyle.Bold);
        reportTitle.Padding = new Padding(0, 0, 0, 8);

        page.Controls.Add(CardOf(reportTitle, fbReport, fbCount, buttons, fbNote));
        page.Controls.Add(Spacer(14));
        page.Controls.Add(CardOf(form));
        page.Controls.Add(Header("Feedback", "How does it run? Report a problem or tell us what works; the details below go with it."));

        fbReport.TextChanged += (_, _) => fbCount.Text = $"{fbReport.TextLength} / {Feedback.ReportLimit}";
        fbLog.Click += (_, _) =>
        {
            var gap = fbReport.TextLength == 0 ? "" : Environment.NewLine + Environment.NewLine;
            var room = Feedback.ReportLimit - fbReport.TextLength - gap.Length;
            // The box wants Windows line ends, which can lengthen the tail; a second, shorter pick then fits.
            string Tail(int size) => Feedback.LogTail(targetBox.Text, size).Replace("\n", Environment.NewLine);
            var tail = Tail(room);
            if (tail.Length > room)
                tail = Tail(2 * room - tail.Length);
            if (tail == "")
            {
                fbNote.Text = "No game log to attach: start the game once, or make room in the report.";
                return;
            }
            fbReport.AppendText(gap + tail);
            fbNote.Text = "The end of the game's log was added to the report.";
        };
        fbCopy.Click += (_, _) =>
        {
            Clipboard.SetText(Feedback.Text(FeedbackFields()));
            fbNote.Text = "The report and the details are on the clipboard.";
        };
        fbSend.Click += (_, _) =>
        {
            var title = fbReport.Text.Split('\n')[0].Trim();
            fbNote.Text = Feedback.Open(FeedbackFields(), title.Length > 80 ? title[..80] : title)
                ? "GitHub opened with your report filled in. Check it there and submit it."
                : "GitHub opened; your report is on the clipboard: paste it into the report box with Ctrl+V.";
        };
        return page;
    }

    /// <summary>The report's fields by the names GitHub's issue form and Feedback.Text use.</summary>
    Dictionary<string, string> FeedbackFields() => new()
    {
        ["launcher"] = fbLauncher.Text,
        ["game"] = Value(fbGame),
        ["update"] = Value(fbUpdate),
        ["dlc"] = Value(fbDlc),
        ["gpu"] = fbGpu.Text,
        ["cpu"] = fbCpu.Text,
        ["ram"] = fbRam.Text,
        ["windows"] = Value(fbWindows),
        ["report"] = fbReport.Text,
    };

    /// <summary>Fills the detected fields of the Feedback page; Show calls it the first time the page opens.</summary>
    async Task DetectFeedback()
    {
        // What the build tells: the game, its DLC, and the 4.0.0 update that every build needs.
        if (targetBox.Text != "" && File.Exists(Builder.Exe(targetBox.Text)))
        {
            var game = Builder.Game(targetBox.Text);
            Select(fbGame, game == "" ? null : char.ToUpperInvariant(game[0]) + game[1..], "");
            Select(fbUpdate, "Yes", "Yes");
            Select(fbDlc, Builder.HasDlc(targetBox.Text) ? "Yes" : "No", "No");
        }
        var system = await Feedback.Detect();
        fbCpu.Text = system.Cpu;
        fbGpu.Text = system.Gpu;
        fbRam.Text = system.Ram;
        Select(fbWindows, system.Windows, "Windows 11");
    }
}
