using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Jalmera.Presentation;

/// <summary>
/// Draws PanelMarks over a sheet. Hit-testing is off, so the layer never takes
/// input from the sheet beneath it.
///
/// A region gets a translucent yellow fill and a gold outline; arrows, circuit
/// ends and label leaders are red.
/// </summary>
public sealed class AnnotationLayer : FrameworkElement
{
	static readonly Brush Stroke  = new SolidColorBrush(Color.FromRgb(230, 20, 60));  // panel red      #E6143C
	public static readonly Brush Fill = new SolidColorBrush(Color.FromArgb(64, 255, 220, 0));
	public static readonly Brush Outline = new SolidColorBrush(Color.FromArgb(220, 235, 150, 0));
	// Orange for traced circuits and paths.
	static readonly Brush PathBrush = new SolidColorBrush(Color.FromArgb(200, 255, 140, 0));
	static readonly Brush LabelBack = new SolidColorBrush(Color.FromArgb(170, 230, 20, 60));
	static readonly Brush LabelPaper = new SolidColorBrush(Color.FromArgb(235, 255, 255, 250));
	static readonly Brush Ink        = new SolidColorBrush(Color.FromRgb(150, 0, 30));

	/// <summary>
	/// Frozen brushes are read-only and can be shared by every instance and thread without change
	/// tracking.
	/// </summary>
	static AnnotationLayer()
	{
		Stroke.Freeze();
		Fill.Freeze();
		Outline.Freeze();
		PathBrush.Freeze();
		LabelBack.Freeze();
		LabelPaper.Freeze();
		Ink.Freeze();
	}

	IReadOnlyList<PanelMark> _marks = Array.Empty<PanelMark>();

	public AnnotationLayer()
	{
		IsHitTestVisible = false;
		SnapsToDevicePixels = true;
	}

	public IReadOnlyList<PanelMark> Marks
	{
		get => _marks;
		set { _marks = value; InvalidateVisual(); }
	}

	protected override void OnRender(DrawingContext dc)
	{
		double w = ActualWidth, h = ActualHeight;
		if (w <= 0 || h <= 0) return;

		// Pens are built per render; only the shared brushes are frozen.
		var pen = new Pen(Stroke, 3);
		var pathPen = new Pen(PathBrush, 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };

		var index = 0;
		foreach (var m in _marks)
		{
			// Numbering counts every mark, notes included, so a badge number matches the mark's
			// position in Marks even when earlier marks draw nothing.
			index++;
			var rect = new Rect(m.Region.X * w, m.Region.Y * h, m.Region.Width * w, m.Region.Height * h);

			if (m.Kind == "note")
			{
				continue;                                        // text only, below
			}

			if (m.Kind == "circuit" && m.Paths is { Length: > 0 })
			{
				// The wire as the model traced it, every run over its full length.
				var g = new StreamGeometry();
				using (var c = g.Open())
				{
					// Runs with fewer than two points cannot form a line and are skipped.
					foreach (var run in m.Paths.Where(x => x.Length >= 2))
					{
						c.BeginFigure(new Point(run[0].X * w, run[0].Y * h), false, false);
						c.PolyLineTo(run.Skip(1).Select(p => new Point(p.X * w, p.Y * h)).ToList(), true, true);
					}
				}
				dc.DrawGeometry(null, pathPen, g);
				foreach (var j in m.Junctions ?? Array.Empty<Point>())
					dc.DrawEllipse(Stroke, null, new Point(j.X * w, j.Y * h), 5, 5);
				foreach (var pt in m.Ends ?? Array.Empty<Point>())
					dc.DrawEllipse(null, pen, new Point(pt.X * w, pt.Y * h), 8, 8);
				// The badge sits at the first point of the first run even if that run was skipped
				// as too short; Paths[0] must have at least one point.
				var at = m.Paths[0][0];
				Badge(dc, index, new Point(at.X * w - 24, at.Y * h - 24));
				continue;
			}

			if (m.Kind == "path" && m.Path is { Length: >= 2 } route)
			{
				// An open route: the Path array is continuous geometry, not a list of
				// independent waypoints.
				var g = new StreamGeometry();
				using (var c = g.Open())
				{
					c.BeginFigure(new Point(route[0].X * w, route[0].Y * h), false, false);
					c.PolyLineTo(route.Skip(1).Select(p => new Point(p.X * w, p.Y * h)).ToList(), true, true);
				}
				dc.DrawGeometry(null, pathPen, g);
				// Circles both ends of the route; a closed route draws both circles on the same
				// spot.
				foreach (var endpoint in new[] { route[0], route[^1] })
					dc.DrawEllipse(null, pen, new Point(endpoint.X * w, endpoint.Y * h), 7, 7);
				Badge(dc, index, new Point(route[0].X * w - 22, route[0].Y * h - 22));
				continue;
			}

			// Several parts are unioned into one outline, so overlapping boxes share a border
			// rather than drawing crossing edges. A single part falls through and Region is used
			// instead.
			if (m.Parts is { Length: > 1 })
			{
				var g = System.Windows.Media.Geometry.Empty;
				foreach (var part in m.Parts)
				{
					var pr = new Rect(part.X * w, part.Y * h, part.Width * w, part.Height * h);
					// Each part is grown by 3 pixels before the union so the outline clears the
					// content it surrounds.
					pr.Inflate(3, 3);
					g = System.Windows.Media.Geometry.Combine(g, new RectangleGeometry(pr),
						GeometryCombineMode.Union, null);
				}
				dc.DrawGeometry(Fill, new Pen(Outline, 1.5), g);
			}
			else
			{
				// For boxes under 16 pixels tall the gap scales down: a 10-pixel box gets a
				// 2-pixel gap and a thinner outline, so the frame does not swamp it.
				var small = rect.Height < 16;
				// Arrows get an outline only, without the fill, so the pointed-at content stays
				// unshaded.
				if (m.Kind != "arrow") dc.DrawRectangle(Fill, null, rect);
				var gap = small ? Math.Clamp(rect.Height * 0.2, 1, 3) : 3;
				rect.Inflate(gap, gap);
				dc.DrawRectangle(null, new Pen(Outline, small ? 1.0 : 1.5), rect);

				if (m.Kind == "arrow")
				{
					// Points at the part, entering from UP AND LEFT.
					var tip = new Point(rect.Left, rect.Top + rect.Height / 2);
					var from = new Point(tip.X - 70, tip.Y - 50);
					dc.DrawLine(new Pen(Stroke, 4), from, tip);
					// tip minus from is never zero here (70, 50 apart), so Normalize is defined.
					var d = tip - from; d.Normalize();
					var nrm = new Vector(-d.Y, d.X);
					var head = new StreamGeometry();
					using (var c = head.Open())
					{
						c.BeginFigure(tip, true, true);
						c.LineTo(tip - d * 16 + nrm * 8, true, false);
						c.LineTo(tip - d * 16 - nrm * 8, true, false);
					}
					dc.DrawGeometry(Stroke, null, head);
					// The badge goes at the arrow's tail, clear of the part itself.
					Badge(dc, index, new Point(from.X - 20, from.Y - 20));
				}
			}
		}

		// Labels AFTER the circles, so a callout is never hidden behind the thing
		// it describes.
		foreach (var m in _marks)
		{
			// A callout the label placer gave out is written in its halo box.
			if ((m.LabelBox ?? (m.HaloBoxes.Count > 0 ? m.HaloBoxes[0] : null)) is not { } lb) continue;
			var lines = m.LabelLines;
			if (lines.Count == 0) continue;
			var box = new Rect(lb.X * w, lb.Y * h, lb.Width * w, lb.Height * h);

			// The leader runs from the nearest point of the box to the tip and ends in
			// an arrowhead; nothing is drawn when the tip lies inside or at the box.
			// A halo box right beside its mark needs no leader; one further out points at it.
			var beside = m.Region; beside.Inflate(0.01, 0.01);
			if ((m.Tip ?? (m.LabelBox is null && !beside.IntersectsWith(lb) ? LabelPlacer.Touch(m.Region, new Point(lb.X + lb.Width / 2, lb.Y + lb.Height / 2)) : null)) is { } tip)
			{
				var end = new Point(tip.X * w, tip.Y * h);
				// Clamping the tip into the box gives the box's nearest point; a tip inside the
				// box clamps to itself, so the length is zero and no leader is drawn.
				var start = new Point(Math.Clamp(end.X, box.Left, box.Right),
									   Math.Clamp(end.Y, box.Top, box.Bottom));
				var d = end - start;
				if (d.Length > 2)
				{
					// Arrowhead size follows line height, 70% of one line, clamped to 5 to 14
					// pixels; the line stops short of the tip so its end hides under the head.
					var az = Math.Clamp(box.Height / lines.Count * 0.7, 5, 14);
					d.Normalize();
					var n = new Vector(-d.Y, d.X);
					dc.DrawLine(new Pen(Stroke, Math.Clamp(az / 5, 1, 2.5)), start, end - d * az * 0.8);
					var head = new StreamGeometry();
					using (var c = head.Open())
					{
						c.BeginFigure(end, true, true);
						c.LineTo(end - d * az + n * az * 0.45, true, false);
						c.LineTo(end - d * az - n * az * 0.45, true, false);
					}
					dc.DrawGeometry(Stroke, null, head);
				}
			}
			dc.DrawRectangle(LabelPaper, new Pen(Stroke, 1), box);
			// Scale the type to FIT: never larger, never overflowing, so the text is
			// a callout and not a second panel pasted on top of it.
			var em = box.Height / (lines.Count + 0.3);
			var size = em * 0.78;
			// Below 4 pixels the text would be unreadable, so only the empty box is drawn.
			if (size < 4) continue;
			for (var j = 0; j < lines.Count; j++)
			{
				var t = new FormattedText(lines[j], System.Globalization.CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight,
					new Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
						System.Windows.FontStyles.Normal,
						j == 0 && !string.IsNullOrWhiteSpace(m.Tag) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
						System.Windows.FontStretches.Normal),
					size, Ink, VisualTreeHelper.GetDpi(this).PixelsPerDip)
				{ MaxTextWidth = Math.Max(1, box.Width - em * 0.3), Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
				dc.DrawText(t, new Point(box.Left + em * 0.3, box.Top + em * 0.15 + j * em));
			}
		}
	}

	void Badge(DrawingContext dc, int number, Point at, double radius = 9)
	{
		var text = new FormattedText(number.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
			new Typeface("Segoe UI Semibold"), 12.0 * radius / 9.0, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
		// The anchor is the badge's top-left; the circle is kept clear of the left
		// and top edges of the panel.
		var c = new Point(Math.Max(radius + 1, at.X + radius), Math.Max(radius + 1, at.Y + radius));
		dc.DrawEllipse(LabelBack, null, c, radius, radius);
		// Centre the glyph on the circle, not its top-left corner.
		dc.DrawText(text, new Point(c.X - text.Width / 2, c.Y - text.Height / 2));
	}

}
