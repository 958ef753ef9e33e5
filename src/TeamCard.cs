/*
 * Paints a fixed 142 by 164 card. A rounded body with a vertical gradient comes first. It is
 * followed by either the portrait over a soft accent glow or, with no portrait, a gradient circle
 * holding the nickname's first letter. A star glyph is added when Shiny, and the nickname and
 * level sit below. The card disposes its Icon and Font along with itself.
 */
using System.Drawing.Drawing2D;

namespace VelreVex;

/// <summary>One owned character: its portrait in a soft round glow above its nickname and
/// level, with a star when it is shiny.</summary>
internal class TeamCard : Control
{
    public string Nick = "";
    public string Level = "";
    public bool Shiny;
    /// <summary>
    /// Once assigned, the image belongs to the card: Dispose releases it, so it should not be
    /// disposed elsewhere or shared with another card.
    /// </summary>
    public Image? Icon;

    public TeamCard()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(142, 164);
        Margin = new Padding(0, 0, 12, 12);
        Font = new Font("Segoe UI Semibold", 10f);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Icon?.Dispose();
            Icon = null;
            Font.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's colour fills the corners outside the rounded body so that they
        // match the surroundings.
        graphics.Clear(Parent?.BackColor ?? Theme.Back);
        // The 90-degree gradient runs from the card-and-accent mix at the top to the plain card
        // colour at the bottom.
        using (GraphicsPath body = Theme.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), 12))
        {
            using LinearGradientBrush fill = new(
                ClientRectangle,
                Theme.Mix(Theme.Card, Theme.Accent, 0.09f),
                Theme.Card, 90f);
            graphics.FillPath(fill, body);
            using Pen rim = new(Shiny ? Theme.Mix(Theme.Accent2, Theme.Card, 0.2f) : Theme.Border);
            graphics.DrawPath(rim, body);
        }
        // A 60-pixel circle centred across the card; at width 142 its left edge is 71 - 30 = 41,
        // and it spans y 24 to 84.
        RectangleF round = new(Width / 2f - 30, 24, 60, 60);
        if (Icon != null)
        {
            using (GraphicsPath reach = new())
            {
                // The glow reaches 6 pixels past the circle, a 72-pixel ellipse at (35, 18) whose
                // centre colour fades to fully transparent at the rim.
                reach.AddEllipse(round.X - 6, round.Y - 6, round.Width + 12, round.Height + 12);
                using PathGradientBrush shade = new(reach)
                {
                    CenterColor = Theme.Alpha(Theme.Accent, 110),
                    SurroundColors = [Theme.Alpha(Theme.Accent2, 0)]
                };
                graphics.FillPath(shade, reach);
            }
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The portrait box is 112 pixels square from the top and larger than the glow; at
            // width 142 it spans x 15 to 127, ending just below where the nickname starts at y
            // 111.
            graphics.DrawImage(Icon, new RectangleF(Width / 2f - 56, 0, 112, 112));
        }
        else
        {
            using (LinearGradientBrush fill = new(round, Theme.Accent, Theme.Accent2, 45f))
                graphics.FillEllipse(fill, round);
            // An empty nickname shows a question mark instead of a letter.
            string letter = Nick.Length > 0 ? Nick[..1].ToUpperInvariant() : "?";
            using Font big = new("Segoe UI", 20f, FontStyle.Bold);
            TextRenderer.DrawText(graphics, letter, big, Rectangle.Round(round),
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        if (Shiny)
        {
            using Font star = new(Theme.IconFont, 11f);
            // The star sits in a 22-pixel box 6 pixels in from the top-right corner.
            TextRenderer.DrawText(graphics, "\uE735", star, new Rectangle(Width - 28, 6, 22, 22),
                Theme.Accent2, TextFormatFlags.NoPadding);
        }
        TextRenderer.DrawText(graphics, Nick, Font, new Rectangle(4, 111, Width - 8, 22),
            Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
        using Font small = new("Segoe UI", 9f);
        TextRenderer.DrawText(graphics, Level, small, new Rectangle(4, 135, Width - 8, 20),
            Theme.Accent2, TextFormatFlags.HorizontalCenter);
    }
}
