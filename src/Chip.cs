/*
 * Draws a rounded status pill whose width follows the text it shows. Fit measures that text, sets
 * Width and repaints, and both the Glyph setter and a text change call it again with the current
 * compact state. Painting skips the normal background and asks the nearest Hero ancestor to draw
 * first. It then lays on a translucent fill, a rim in Theme.Good when Good is set, the glyph when
 * one is given and the chip is not compact, and the text.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace VelreVex;

/// <summary>A pill showing a state, with a green rim when good. In compact mode it shows
/// its short text alone, without the glyph.</summary>
internal class Chip : Control
{
    private string glyph = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Glyph { get => glyph; set { glyph = value; Fit(Compact); } }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Good { get; set; }
    /// <summary>The shortened word the compact bar shows alone.</summary>
    public string CompactText = "";
    /// <summary>
    /// Assigning Compact directly neither resizes nor repaints; go through Fit so that Width
    /// matches the text actually shown.
    /// </summary>
    public bool Compact;

    /// <summary>
    /// Compact changes the text only when CompactText is non-empty; otherwise the full Text is
    /// still shown.
    /// </summary>
    private string DisplayText => Compact && CompactText != "" ? CompactText : Text;

    public void Fit(bool compact)
    {
        Compact = compact;
        // The extra 20 pixels with a glyph make room for the icon drawn before the text; for
        // example, 60-pixel text with a glyph gives Width 104, and without one gives 84.
        Width = TextRenderer.MeasureText(DisplayText, Font).Width + ((Compact || Glyph == "") ? 24 : 44);
        Invalidate();
    }

    public Chip()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Font = new Font("Segoe UI Semibold", 9.5f);
        Height = 32;
        Margin = new Padding(0, 0, 8, 0);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Fit(Compact);
    }

    /// <summary>
    /// Left empty so the transparent background is never filled; OnPaint has the Hero paint what
    /// lies behind instead.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    /// <summary>The nearest hero image among the parents, which paints what lies behind this chip.</summary>
    private Hero? FindHero()
    {
        Control? scan = Parent;
        while (scan != null)
        {
            if (scan is Hero hero)
                return hero;
            scan = scan.Parent;
        }
        return null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        FindHero()?.PaintBehind(graphics, this);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath pill = Theme.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f);
        using (SolidBrush fill = new(Theme.Alpha(Theme.Back, 170)))
            graphics.FillPath(fill, pill);
        using (Pen rim = new(Theme.Alpha(Good ? Theme.Good : Theme.Border, 200)))
            graphics.DrawPath(rim, pill);
        // Text starts 10 pixels in, or at 34 when the glyph takes its 20-pixel box plus a 4-pixel
        // gap.
        int x = 10;
        if (Glyph != "" && !Compact)
        {
            using Font icon = new(Theme.IconFont, 10f);
            TextRenderer.DrawText(graphics, Glyph, icon, new Rectangle(x, 0, 20, Height),
                Good ? Theme.Good : Theme.Accent2, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += 24;
        }
        TextRenderer.DrawText(graphics, DisplayText, Font,
            new Rectangle(x, 0, Width - x, Height), Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
