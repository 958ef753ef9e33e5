using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace VelreVex;

/// <summary>An on/off switch: a round pill with a white knob that sits to the right when on.
/// A click toggles it and raises Switched; changing On from code stays silent.</summary>
internal class Toggle : Control
{
    private bool on;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool On
    {
        get => on;
        set { on = value; Invalidate(); }
    }

    public event EventHandler? Switched;

    public Toggle()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(64, 36);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    /// <summary>Flips the toggle and reports it as the user did — the same path a click takes.</summary>
    public void PerformToggle()
    {
        if (!Enabled) return;
        On = !On;
        Switched?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnClick(EventArgs e)
    {
        PerformToggle();
        base.OnClick(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Parent?.BackColor ?? Theme.Card);
        using GraphicsPath track = Theme.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f);
        using (SolidBrush fill = new(!Enabled ? Theme.Mix(Theme.Field, Theme.Back, 0.4f)
            : on ? Theme.Accent : Theme.Field))
            graphics.FillPath(fill, track);
        using (Pen rim = new(on ? Theme.Mix(Theme.Accent, Color.White, 0.2f) : Theme.Border))
            graphics.DrawPath(rim, track);
        if (Focused && Pad.Active)
            using (Pen ring = new(Theme.Accent2, 2))
                graphics.DrawPath(ring, track);
        float d = Height - 8, x = on ? Width - d - 4 : 4;
        using SolidBrush knob = new(Color.White);
        graphics.FillEllipse(knob, x, 4, d, d);
    }
}
