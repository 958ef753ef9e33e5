using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The Feedback page: the detected machine, the report box and what the buttons hand on.</summary>
public class FeedbackTests
{
    [Fact]
    public void DetectFillsTheMachinesMemory()
    {
        using var form = new MainForm(false, "Feedback");
        // DetectFeedback returns a Task, so the loop pumps the window's queue every 5 ms for up to
        // 30 s to let its continuations run, and GetResult rethrows any failure.
        var detect = (Task)typeof(MainForm).GetMethod("DetectFeedback", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [])!;
        for (var waited = 0; !detect.IsCompleted && waited < 30_000; waited += 5, Thread.Sleep(5))
            Application.DoEvents();
        detect.GetAwaiter().GetResult();
        // The first line of /proc/meminfo is the total in kB, its second token the number, so for
        // example 32768000 kB divided by 1048576 gives 31.25, shown as "31 GB".
        var kib = long.Parse(File.ReadLines("/proc/meminfo").First().Split([' '], StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal($"{Math.Round(kib / (1024 * 1024.0))} GB", Field<TextBox>(form, "fbRam").Text);
    }

    [Fact]
    public void TypingUpdatesTheCounter()
    {
        using var form = new MainForm(false, "Feedback");
        Field<TextBox>(form, "fbReport").Text = "It stutters.";
        // "It stutters." has 12 characters.
        Assert.Equal("12 / 5000", Field<Label>(form, "fbCount").Text);
    }

    /// <summary>The log's last lines join the report, and never past the report's limit.</summary>
    [Theory]
    [InlineData(0)]
    [InlineData(4000)]
    public void AttachLogAddsTheLogsTail(int written)
    {
        var target = Launcher.TempFolder();
        var logs = Directory.CreateDirectory(Path.Combine(target, "ValteRen", "build", "game", "logs")).FullName;
        File.WriteAllLines(Path.Combine(logs, "valteren.log"), Enumerable.Range(1, 300).Select(i => $"line {i}: the renderer drew a frame"));
        using var form = new MainForm(false, "Feedback");
        Field<TextBox>(form, "targetBox").Text = target;
        var report = Field<TextBox>(form, "fbReport");
        report.Text = new string('x', written);
        Click(Field<Button>(form, "fbLog"));
        // A report with text is kept and separated from the fenced log by a blank line, while an
        // empty one starts with the fence itself.
        Assert.StartsWith(new string('x', written) + (written > 0 ? "\n\n```\n" : "```\n"), report.Text);
        Assert.EndsWith("line 300: the renderer drew a frame\n```", report.Text);
        // The tail adds at least 800 characters and the whole never passes the report's limit,
        // even after 4000 characters already written.
        Assert.InRange(report.TextLength, written + 800, Feedback.ReportLimit);
    }

    [Fact]
    public void CopyReportPutsTheWholeReportOnTheClipboard()
    {
        using var form = new MainForm(false, "Feedback");
        Field<TextBox>(form, "fbGpu").Text = "Radeon RX 7800 XT";
        Field<TextBox>(form, "fbCpu").Text = "Ryzen 7 7700";
        Field<TextBox>(form, "fbRam").Text = "DDR5, 32 GB";
        // The chosen indices come out in the copy as Scarlet, Yes, No and Windows 11.
        Field<ComboBox>(form, "fbGame").SelectedIndex = 1;
        Field<ComboBox>(form, "fbUpdate").SelectedIndex = 0;
        Field<ComboBox>(form, "fbDlc").SelectedIndex = 1;
        Field<ComboBox>(form, "fbWindows").SelectedIndex = 0;
        Field<TextBox>(form, "fbReport").Text = "Stutters in towns.";
        Click(Field<Button>(form, "fbCopy"));
        Assert.Equal($"Launcher version: {Program.DisplayVersion}\nGame version: Scarlet\nLatest game update (4.0.0): Yes\nDLC: No\n" +
            "GPU: Radeon RX 7800 XT\nCPU: Ryzen 7 7700\nRAM: DDR5, 32 GB\nWindows version: Windows 11\n\nStutters in towns.", Clipboard.GetText());
    }

    /// <summary>The stand-in browser gets the issue form with the fields; a report too long for an address rides the clipboard.</summary>
    [Theory]
    [InlineData(100, true)]
    [InlineData(3000, false)]
    public void OpenOnGitHubHandsTheBrowserTheIssue(int length, bool fits)
    {
        var opened = Path.Combine(Launcher.TempFolder(), "opened.txt");
        Environment.SetEnvironmentVariable("VELREVEX_OPENED", opened);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Mirror.Repository, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var form = new MainForm(false, "Feedback");
        Field<TextBox>(form, "fbReport").Text = new string('y', length);
        Click(Field<Button>(form, "fbSend"));
        // The browser runs as its own process, so the file is polled for up to 5 s.
        for (var waited = 0; !File.Exists(opened) && waited < 5000; waited += 50) Thread.Sleep(50);
        var url = File.ReadAllText(opened).Trim();
        Assert.StartsWith("https://github.com/example-owner/ValteRen/issues/new?template=feedback.yml&title=", url);
        Assert.Contains("&launcher=" + Uri.EscapeDataString(Program.DisplayVersion), url);
        // 100 characters fit in the address and end it, while 3000 do not and are found on the
        // clipboard instead.
        Assert.Equal(fits, url.EndsWith("&report=" + new string('y', length)));
        if (!fits) Assert.Equal(new string('y', length), Clipboard.GetText());
    }

    static void Click(Button button) => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(button, [EventArgs.Empty]);

    static T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
}
