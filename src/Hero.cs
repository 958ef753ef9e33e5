using System.Drawing.Drawing2D;

namespace VelreVex;

/// The launcher's header backdrop: an edition's banner photograph, or a drawn scene of gradients, light, rings, waves and stars, at any size and in the theme's colours, under a fade that keeps body text readable, with the game's logos on top.
internal class Hero : Panel
{
	private static readonly Random Stars = new(7);

	/// The editions' banner photographs, loaded once each.
	private static readonly Dictionary<string, Image?> Banners = [];

	private static Image? Banner(string edition)
	{
		if (Banners.TryGetValue(edition, out var image))
			return image;
		try
		{
			using var stream = typeof(Hero).Assembly.GetManifestResourceStream("banner-" + edition + ".jpg");
			// A bitmap read from a stream needs that stream for its lifetime: the cache keeps a copy.
			using var decoded = stream is null ? null : new Bitmap(stream);
			image = decoded is null ? null : new Bitmap(decoded);
		}
		catch
		{
			image = null;
		}
		return Banners[edition] = image;
	}
	private readonly (float X, float Y, float Size, int Alpha)[] stars;

	/// One backdrop, kept until the control is resized or the palette changes.
	private Bitmap? scene;
	private Theme.Palette scenePalette;

	public Hero()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
		BackColor = Theme.Back;
		stars = Enumerable.Range(0, 70).Select(_ => ((float)Stars.NextDouble(), (float)Stars.NextDouble() * 0.6f, 0.6f + (float)Stars.NextDouble() * 1.4f, 60 + Stars.Next(160))).ToArray();
	}

	/// Always painted at the control's own size, top-left anchored, so it reads as one continuous scene split over whichever panels sit on it.
	private Bitmap? Scene()
	{
		if (Width < 2 || Height < 2)
			return null;
		if (scene is null || scene.Size != ClientSize || scenePalette != Theme.Current)
		{
			scene?.Dispose();
			scene = new(Width, Height);
			scenePalette = Theme.Current;
			using var g = Graphics.FromImage(scene);
			PaintScene(g);
		}
		return scene;
	}

	protected override void OnPaintBackground(PaintEventArgs e)
	{
		if (Scene() is { } image)
			e.Graphics.DrawImageUnscaled(image, 0, 0);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			scene?.Dispose();
			scene = null;
		}
		base.Dispose(disposing);
	}

	/// Draws the part of the backdrop behind a plain panel sat on it, so cards keep the header's own sky under their translucent fill.
	public void PaintBehind(Graphics g, Control child)
	{
		var offset = PointToClient(child.Parent!.PointToScreen(child.Location));
		if (Scene() is { } image)
			g.DrawImageUnscaled(image, -offset.X, -offset.Y);
	}

	private void PaintScene(Graphics g)
	{
		var backdrop = g.Save();
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.Clear(Parent?.BackColor ?? Theme.Back);
		if (Width < 40 || Height < 40)
		{
			g.Restore(backdrop);
			return;
		}
		var p = Theme.Current;
		var area = new RectangleF(0, 0, Width - 1, Height - 1);
		using var clip = new GraphicsPath();
		clip.AddRectangle(area);
		g.SetClip(clip, CombineMode.Intersect);
		// A chosen edition shows its banner photograph, cover-fit; without one, a gradient sky with a drawn scene.
		var banner = p.Name == "neutral" ? null : Banner(p.Name);
		if (banner is not null)
		{
			var cover = Math.Max(area.Width / banner.Width, area.Height / banner.Height);
			var width = banner.Width * cover;
			var height = banner.Height * cover;
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			var overflow = area.Height - height;
			// Violet keeps most of the picture's top; the others crop evenly.
			var offset = p.Name == "violet" ? overflow * 0.08f : overflow * 0.5f;
			g.DrawImage(banner, (area.Width - width) / 2, offset, width, height);
		}
		else
		{
			using (var sky = new LinearGradientBrush(area, p.Sky1, p.Sky2, 90))
				g.FillRectangle(sky, area);
			if (p.Name == "scarlet")
				PaintScarlet(g, area, p);
			else
				PaintViolet(g, area, p);
		}
		// A fade darkest on the left, where body text sits.
		using (var fade = new LinearGradientBrush(area, Theme.Alpha(p.Back, 125), Theme.Alpha(p.Back, 0), 0f))
		{
			fade.Blend = new Blend { Positions = [0f, 0.45f, 1f], Factors = [0f, 0.55f, 1f] };
			g.FillRectangle(fade, area);
		}
		g.Restore(backdrop);
		Logo(p.Name == "neutral" ? "scarlet" : p.Name, new(p.Name == "violet" ? Width - 312 : 28, 26, 284, 154));
		if (p.Name == "neutral")
			Logo("violet", new(332, 26, 284, 154));

		void Logo(string edition, Rectangle box)
		{
			if (Artwork.Get("logo-" + edition + ".png") is not { } logo)
				return;
			var scale = Math.Min((float)box.Width / logo.Width, (float)box.Height / logo.Height);
			g.DrawImage(logo, box.Left, box.Top, logo.Width * scale, logo.Height * scale);
		}
	}

	/// A starry sky over a ringed, glowing planet and a gridded sea.
	private void PaintViolet(Graphics g, RectangleF r, Theme.Palette p)
	{
		foreach (var (sx, sy, size, alpha) in stars)
			using (var brush = new SolidBrush(Color.FromArgb(alpha, 255, 255, 255)))
				g.FillEllipse(brush, sx * r.Width, sy * r.Height, size, size);
		var mx = r.Width * 0.78f;
		var my = r.Height * 0.3f;
		var rad = r.Height * 0.16f;
		using (var path = new GraphicsPath())
		{
			path.AddEllipse(mx - rad * 2.4f, my - rad * 2.4f, rad * 4.8f, rad * 4.8f);
			using var halo = new PathGradientBrush(path) { CenterColor = Theme.Alpha(p.Accent, 90), SurroundColors = [Theme.Alpha(p.Accent, 0)] };
			g.FillPath(halo, path);
		}
		using (var sun = new LinearGradientBrush(new RectangleF(mx - rad, my - rad, rad * 2, rad * 2), Theme.Mix(p.Accent, Color.White, 0.55f), p.Accent, 60f))
			g.FillEllipse(sun, mx - rad, my - rad, rad * 2, rad * 2);
		using (var ring = new Pen(Theme.Alpha(p.Accent2, 200), 2.2f))
			g.DrawEllipse(ring, mx - rad * 1.9f, my - rad * 0.45f, rad * 3.8f, rad * 0.9f);
		var horizon = r.Height * 0.68f;
		using (var dawn = new LinearGradientBrush(new RectangleF(0, horizon - 60, r.Width, 120), Theme.Alpha(p.Glow, 0), Theme.Alpha(p.Glow, 110), 90f)
		{ Blend = new Blend { Positions = [0f, 0.5f, 1f], Factors = [0f, 1f, 0f] } })
			g.FillRectangle(dawn, 0, horizon - 60, r.Width, 120);
		using (var seaFill = new LinearGradientBrush(new RectangleF(0, horizon, r.Width, r.Height - horizon + 1), Theme.Mix(p.Sky2, p.Back, 0.4f), p.Back, 90f))
			g.FillRectangle(seaFill, 0, horizon, r.Width, r.Height - horizon + 1);
		using var sea = new Pen(Theme.Alpha(p.Accent2, 120), 1.2f);
		var cx = r.Width * 0.62f;
		for (var i = -14; i <= 14; i++)
			g.DrawLine(sea, cx, horizon, cx + i * r.Width * 0.09f, r.Height + 4);
		for (var i = 1; i <= 7; i++)
		{
			var t = i / 7f;
			var yy = horizon + (r.Height - horizon) * t * t;
			using var lane = new Pen(Theme.Alpha(p.Accent2, (int)(40 + 120 * t)), 1.2f);
			g.DrawLine(lane, 0, yy, r.Width, yy);
		}
		using (var line = new Pen(Theme.Alpha(p.Accent2, 230), 2f))
			g.DrawLine(line, 0, horizon, r.Width, horizon);
		using var glide = new Pen(Theme.Alpha(p.Accent, 110), 1.4f);
		for (var i = 0; i < 4; i++)
		{
			var gy = r.Height * (0.14f + i * 0.11f);
			var gx = r.Width * (0.42f + i * 0.04f);
			g.DrawLines(glide, [new PointF(gx, gy), new PointF(gx + 60, gy), new PointF(gx + 80, gy + 20), new PointF(gx + 150, gy + 20)]);
			using var node = new SolidBrush(Theme.Alpha(p.Accent2, 220));
			g.FillEllipse(node, gx + 147, gy + 17, 6f, 6f);
		}
	}

	/// A sun flare: a ball of light and its rays over a sea of waves.
	private void PaintScarlet(Graphics g, RectangleF r, Theme.Palette p)
	{
		var sx = r.Width * 0.74f;
		var sy = r.Height * 0.62f;
		var rad = r.Height * 0.2f;
		var backdrop = g.Save();
		g.TranslateTransform(sx, sy);
		for (var i = 0; i < 18; i++)
		{
			using var ray = new GraphicsPath();
			ray.AddPolygon([new PointF(0, 0), new PointF(-14, -r.Width), new PointF(14, -r.Width)]);
			using var beam = new SolidBrush(Theme.Alpha(p.Accent2, 18));
			g.FillPath(beam, ray);
			g.RotateTransform(20);
		}
		g.Restore(backdrop);
		using (var path = new GraphicsPath())
		{
			path.AddEllipse(sx - rad * 2.6f, sy - rad * 2.6f, rad * 5.2f, rad * 5.2f);
			using var halo = new PathGradientBrush(path) { CenterColor = Theme.Alpha(p.Accent2, 150), SurroundColors = [Theme.Alpha(p.Accent2, 0)] };
			g.FillPath(halo, path);
		}
		using (var sun = new LinearGradientBrush(new RectangleF(sx - rad, sy - rad, rad * 2, rad * 2), Theme.Mix(p.Accent2, Color.White, 0.5f), p.Accent, 90f))
			g.FillEllipse(sun, sx - rad, sy - rad, rad * 2, rad * 2);
		for (var w = 0; w < 3; w++)
		{
			var wy = r.Height * (0.66f + w * 0.1f);
			var wave = new List<PointF> { new(0, r.Height + 2) };
			var wr = new Random(11 + w);
			for (var x = 0f; x <= r.Width + 40; x += 40 + w * 10)
				wave.Add(new(x, wy - (float)wr.NextDouble() * r.Height * (0.16f - w * 0.03f)));
			wave.Add(new(r.Width + 2, r.Height + 2));
			using var brush = new SolidBrush(Theme.Mix(Theme.Mix(p.Sky2, p.Back, 0.45f + w * 0.22f), p.Accent, 0.08f));
			g.FillPolygon(brush, wave.ToArray());
		}
		foreach (var (px, py, size, alpha) in stars.Take(40))
			using (var brush = new SolidBrush(Color.FromArgb(alpha / 2, p.Accent2)))
				g.FillEllipse(brush, px * r.Width, (0.15f + py) * r.Height, size * 1.4f, size * 1.4f);
	}
}
