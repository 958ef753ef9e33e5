// SKELETON (issue 3): to be replaced by the real frame and helpers.
namespace VelreVex;

partial class MainForm
{
    static ComboBox Combo() => new RoundCombo();
    static void Fill(ComboBox combo, (string, string)[] table) { combo.Tag = table; combo.Items.Clear(); foreach (var (_, label) in table) combo.Items.Add(label); }
    static void Select(ComboBox combo, string? value, string fallback)
    {
        var table = ((string, string)[]?)combo.Tag ?? [];
        var at = Array.FindIndex(table, t => t.Item1 == value);
        if (at < 0) at = Array.FindIndex(table, t => t.Item1 == fallback);
        combo.SelectedIndex = at;
    }
    static string Value(ComboBox combo) => combo.SelectedIndex >= 0 && combo.Tag is (string, string)[] table ? table[combo.SelectedIndex].Item1 : "";
    static TableLayoutPanel Grid(int columns) => new() { ColumnCount = columns, AutoSize = true, Dock = DockStyle.Top };
    void SettingRow(TableLayoutPanel grid, string label, Control control) { var l = Theme.Label(label, 10f); rowLabels[control] = l; grid.Controls.Add(l); grid.Controls.Add(control); }
    static Control Spacer(int height, Color? colour = null) => new Panel { Dock = DockStyle.Top, Height = height };
    static Control CardOf(params Control[] controls) { var card = new Card { Dock = DockStyle.Top, AutoSize = true }; foreach (var c in controls.Reverse()) { c.Dock = DockStyle.Top; card.Controls.Add(c); } return card; }
    static Control Header(string title, string text) => Theme.Label(title + " " + text, 12f);
    Control Sidebar() { var bar = new Panel { Dock = DockStyle.Left, Width = 200 }; foreach (var name in new[] { "Home", "Setup", "Settings", "Controls", "Saves", "Mods", "Tools", "Update", "Feedback" }) pages[name] = (new NavButton { Text = name }, new Panel()); return bar; }
    void AddPage(string name, Control page)
    {
        page.Dock = DockStyle.Fill;
        if (page is ScrollableControl scroll) scroll.AutoScroll = true;
        DarkScroll.Apply(page);
        page.Visible = false;
        content.Controls.Add(page);
        pages[name] = (pages[name].Item1, page);
    }
    void Show(string page) { foreach (var (name, (_, control)) in pages) control.Visible = name == page; currentPage = page; }
    Control ToolsPage() => new Panel();
}
