using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jalmera.Presentation;

/// Traces the wires of a rendered circuit drawing: text glyphs are blanked, the ink is thinned to a
/// skeleton, and the skeleton becomes a graph of nodes (ends, passes, tees, crossings, dotted
/// junctions) joined by edges.
public sealed class CircuitTracer
{
	/// When set, the pixels blanked as text and the render size are kept for inspection.
	public static bool KeepDiagnostics;

	public sealed record Node(int Id, Point At, string Kind, List<int> Edges);
	public sealed record Edge(int Id, int A, int B, List<Point> Pixels);

	readonly int _w, _h;
	public IReadOnlyList<Node> Nodes => _nodes;
	public IReadOnlyList<Edge> Edges => _edges;
	public double LineWidth { get; }
	public IReadOnlyList<Point> Dots => _dots;
	readonly List<Node> _nodes = new();
	readonly List<Edge> _edges = new();
	readonly List<Point> _dots = new();

	public CircuitTracer(BitmapSource render, IEnumerable<Rect> text)
	{
		var gray = new FormatConvertedBitmap(render, PixelFormats.Gray8, null, 0);
		_w = gray.PixelWidth; _h = gray.PixelHeight;
		var px = new byte[_w * _h];
		gray.CopyPixels(px, _w, 0);
		var ink = new bool[_w * _h];
		for (var i = 0; i < px.Length; i++) ink[i] = px[i] < 128;

		// a grey pixel with ink within two pixels on both sides of it is fill bleeding thin and
		// counts as ink
		var bridged = new List<int>();
		for (var py2 = 1; py2 < _h - 1; py2++) for (var px2 = 1; px2 < _w - 1; px2++)
		{
			// Pixels at 200 or brighter are background; only mid-grey from 128 to 199 can be
			// bridged.
			var at = py2 * _w + px2; if (ink[at] || px[at] >= 200) continue;
			bool inkAt(int dx, int dy) { var x = px2 + dx; var y = py2 + dy; return x >= 0 && y >= 0 && x < _w && y < _h && ink[y * _w + x]; }
			bool inkNear(int dx, int dy) => inkAt(dx, dy) || inkAt(2 * dx, 2 * dy);
			if ((inkNear(0, -1) && inkNear(0, 1)) || (inkNear(-1, 0) && inkNear(1, 0)) || (inkNear(-1, -1) && inkNear(1, 1)) || (inkNear(1, -1) && inkNear(-1, 1))) bridged.Add(at);
		}
		// Bridged pixels are applied after the scan so one bridged pixel never lets its neighbour
		// bridge too.
		foreach (var i in bridged) ink[i] = true;

		/// Width of the line everything trackable is drawn at, measured from the stroke runs.
		LineWidth = MeasureLineWidth(ink);

		// fill: a pixel survives only if the full (2r + 1)-square around it is ink, which nothing
		// drawn at line width can be; what survives is dot fill
		var r = (int)Math.Ceiling(LineWidth * 1.1);
		var integral = new int[(_w + 1) * (_h + 1)];
		for (var y = 0; y < _h; y++)
		{
			var rowSum = 0;
			for (var x = 0; x < _w; x++)
			{
				rowSum += ink[y * _w + x] ? 1 : 0;
				integral[(y + 1) * (_w + 1) + (x + 1)] = integral[y * (_w + 1) + (x + 1)] + rowSum;
			}
		}
		// Sum of ink over the half-open box [x0, x1) by [y0, y1) from the integral image, which
		// has one extra leading row and column of zeros.
		int box(int x0, int y0, int x1, int y1) => integral[y1 * (_w + 1) + x1] - integral[y0 * (_w + 1) + x1] - integral[y1 * (_w + 1) + x0] + integral[y0 * (_w + 1) + x0];
		var filled = new bool[_w * _h];
		var side = (2 * r + 1);
		// Pixels within r of the border are never marked filled, so a dot touching the image edge
		// is not detected.
		for (var y = r; y < _h - r; y++)
			for (var x = r; x < _w - r; x++)
				if (ink[y * _w + x] && box(x - r, y - r, x + r + 1, y + r + 1) == side * side)
					filled[y * _w + x] = true;

		/// Text glyphs: an ink component lying inside a text box is blanked, except its dot fill,
		/// unless it is a line longer than the box is high and no thicker than two line widths.
		var inflated = text.Select(t => { t.Inflate(2, 2); return t; }).ToList();
		const int cell = 200;
		var textByCell = new Dictionary<(int, int), List<Rect>>();
		foreach (var t in inflated)
			for (var gx = (int)t.Left / cell; gx <= (int)t.Right / cell; gx++)
				for (var gy = (int)t.Top / cell; gy <= (int)t.Bottom / cell; gy++)
				{
					if (!textByCell.TryGetValue((gx, gy), out var band)) textByCell[(gx, gy)] = band = new();
					band.Add(t);
				}
		foreach (var comp in Components(ink))
		{
			var (minX, maxX) = (comp.Min(p => p.x), comp.Max(p => p.x));
			var (minY, maxY) = (comp.Min(p => p.y), comp.Max(p => p.y));
			if (!textByCell.TryGetValue((minX / cell, minY / cell), out var span)) continue;
			// The glyph must lie wholly inside the inflated box; a component that pokes out of
			// every box is left as ink.
			var hit = span.FirstOrDefault(r => r.Left <= minX && r.Right >= maxX && r.Top <= minY && r.Bottom >= maxY);
			if (hit == default) continue;
			var (long0, thin0) = (Math.Max(maxX - minX, maxY - minY) + 1, Math.Min(maxX - minX, maxY - minY) + 1);
			// A long, thin component inside a box is treated as a wire that runs through a label,
			// not as text, and is kept.
			if (long0 > hit.Height * 1.2 && thin0 <= LineWidth * 2) continue;
			// Dot fill survives blanking, so a junction dot drawn inside a label box is still
			// found below.
			foreach (var p in comp) if (!filled[p.y * _w + p.x]) ink[p.y * _w + p.x] = false;
		}
		// A single filled pixel is too small to count as a dot; a dot is the centroid of its
		// filled component.
		foreach (var comp in Components(filled)) if (comp.Count >= 2) _dots.Add(new Point(comp.Average(p => p.x), comp.Average(p => p.y)));

		if (KeepDiagnostics)
		{
			Blanked = new bool[ink.Length];
			for (var i = 0; i < ink.Length; i++) Blanked[i] = px[i] < 128 && !ink[i];
			Size = (_w, _h);
		}

		var skel = Thin(ink);
		BuildGraph(skel);
	}

	/// The median black-run length of at most twelve pixels, sampled every three rows and columns:
	/// every gate below is stated in LineWidths.
	double MeasureLineWidth(bool[] ink)
	{
		var runs = new List<int>();
		for (var y = 0; y < _h; y += 3)
		{
			var run = 0;
			for (var x = 0; x < _w; x++)
				if (ink[y * _w + x]) run++; else { if (run > 0 && run <= 12) runs.Add(run); run = 0; }
		}
		for (var x = 0; x < _w; x += 3)
		{
			var run = 0;
			for (var y = 0; y < _h; y++)
				if (ink[y * _w + x]) run++; else { if (run > 0 && run <= 12) runs.Add(run); run = 0; }
		}
		// With no runs at all a width of 2 is assumed, so every gate below still has a scale.
		if (runs.Count == 0) return 2;
		runs.Sort();
		// Runs longer than twelve pixels are left out so long strokes seen lengthwise do not skew
		// the median toward line length.
		return Math.Max(1, runs[runs.Count / 2]);
	}

	List<List<(int x, int y)>> Components(bool[] mask)
	{
		var seen = new bool[mask.Length];
		var found = new List<List<(int, int)>>();
		var stack = new Stack<int>();
		for (var i = 0; i < mask.Length; i++)
		{
			if (!mask[i] || seen[i]) continue;
			var set = new List<(int, int)>();
			stack.Push(i); seen[i] = true;
			while (stack.Count > 0)
			{
				var at = stack.Pop();
				var x = at % _w; var y = at / _w;
				set.Add((x, y));
				for (var dy = -1; dy <= 1; dy++)
					for (var dx = -1; dx <= 1; dx++)
					{
						var nx = x + dx; var ny = y + dy;
						if (nx < 0 || ny < 0 || nx >= _w || ny >= _h) continue;
						var n = ny * _w + nx;
						if (!mask[n] || seen[n]) continue;
						seen[n] = true; stack.Push(n);
					}
			}
			found.Add(set);
		}
		return found;
	}

	/// Zhang-Suen thinning to one pixel width per line.
	bool[] Thin(bool[] ink)
	{
		var img = (bool[])ink.Clone();
		bool P(int x, int y) => x >= 0 && y >= 0 && x < _w && y < _h && img[y * _w + x];
		var marks = new List<int>();
		var changed = true;
		while (changed)
		{
			changed = false;
			for (var step = 0; step < 2; step++)
			{
				marks.Clear();
				for (var y = 1; y < _h - 1; y++)
					for (var x = 1; x < _w - 1; x++)
					{
						if (!img[y * _w + x]) continue;
						// neighbours clockwise from north
						var n = P(x, y - 1); var ne = P(x + 1, y - 1); var e = P(x + 1, y); var se = P(x + 1, y + 1);
						var s = P(x, y + 1); var sw = P(x - 1, y + 1); var w = P(x - 1, y); var nw = P(x - 1, y - 1);
						var count = (n ? 1 : 0) + (ne ? 1 : 0) + (e ? 1 : 0) + (se ? 1 : 0) + (s ? 1 : 0) + (sw ? 1 : 0) + (w ? 1 : 0) + (nw ? 1 : 0);
						if (count is < 2 or > 6) continue;
						var seq = new bool[] { n, ne, e, se, s, sw, w, nw, n };
						var transitions = 0;
						for (var i = 0; i < 8; i++) if (!seq[i] && seq[i + 1]) transitions++;
						if (transitions != 1) continue;
						// The two sub-steps use mirrored gates so each pass peels opposite sides
						// and the skeleton stays centred.
						var gate = step == 0 ? (n && e && s) || (e && s && w) : (n && e && w) || (n && s && w);
						if (gate) continue;
						marks.Add(y * _w + x);
					}
				foreach (var i in marks) img[i] = false;
				changed |= marks.Count > 0;
			}
		}
		return img;
	}

	void BuildGraph(bool[] sk)
	{
		bool at(int x, int y) => x >= 0 && y >= 0 && x < _w && y < _h && sk[y * _w + x];
		int degree(int x, int y) { var d = 0; for (var dy = -1; dy <= 1; dy++) for (var dx = -1; dx <= 1; dx++) if ((dx != 0 || dy != 0) && at(x + dx, y + dy)) d++; return d; }
		/// a dot core is at most 2.5 LineWidths plus cap
		var dotR = LineWidth * 2.5 + 2;

		var keep = new bool[sk.Length];
		for (var y = 0; y < _h; y++)
			for (var x = 0; x < _w; x++)
				if (sk[y * _w + x])
				{
					/// degree-two pixels are path interiors; every other skeleton pixel, and any
					/// within a dot's radius, is node material
					if (degree(x, y) != 2 || _dots.Any(c => (c.X - x) * (c.X - x) + (c.Y - y) * (c.Y - y) <= dotR * dotR)) keep[y * _w + x] = true;
				}

		// cluster the kept pixels into solid regions, which keep their extent
		var r = (int)Math.Max(2, LineWidth);
		var clusterOf = new int[sk.Length]; Array.Fill(clusterOf, -1);
		var clusters = new List<List<(int x, int y)>>();
		for (var i = 0; i < sk.Length; i++)
		{
			if (!keep[i] || clusterOf[i] >= 0) continue;
			var set = new List<(int, int)>();
			var q = new Queue<int>(); q.Enqueue(i); clusterOf[i] = clusters.Count;
			while (q.Count > 0)
			{
				var cur = q.Dequeue();
				var x = cur % _w; var y = cur / _w;
				set.Add((x, y));
				for (var dy = -r; dy <= r; dy++)
					for (var dx = -r; dx <= r; dx++)
					{
						var nx = x + dx; var ny = y + dy;
						if (nx < 0 || ny < 0 || nx >= _w || ny >= _h) continue;
						var n = ny * _w + nx;
						if (!keep[n] || clusterOf[n] >= 0) continue;
						clusterOf[n] = clusters.Count; q.Enqueue(n);
					}
			}
			clusters.Add(set);
		}
		foreach (var set in clusters)
			_nodes.Add(new Node(_nodes.Count, new(set.Average(p => p.x), set.Average(p => p.y)), "", new()));

		// walk from each pixel of each node into unkept pixels until a node is reached
		var visited = new bool[sk.Length];
		for (var c = 0; c < clusters.Count; c++)
			foreach (var (sx, sy) in clusters[c])
				for (var dy = -1; dy <= 1; dy++)
					for (var dx = -1; dx <= 1; dx++)
					{
						var x = sx + dx; var y = sy + dy;
						// visited marks path interiors, so each path between two nodes is walked
						// only once, from whichever end is reached first.
						if ((dx == 0 && dy == 0) || !at(x, y) || keep[y * _w + x] || visited[y * _w + x]) continue;
						var path = new List<Point> { new(sx, sy) };
						int goalX = x, goalY = y, target = -1;
						while (true)
						{
							visited[goalY * _w + goalX] = true;
							path.Add(new(goalX, goalY));
							int nx2 = -1, ny2 = -1;
							for (var yy = -1; yy <= 1 && target < 0; yy++)
								for (var xx = -1; xx <= 1; xx++)
								{
									var nx = goalX + xx; var ny = goalY + yy;
									if ((xx == 0 && yy == 0) || !at(nx, ny)) continue;
									var ni = ny * _w + nx;
									// A path may return to its own cluster only after more than
									// three pixels; otherwise the first step back would close a
									// false self-loop.
									if (keep[ni]) { if ((clusterOf[ni] != c) || (path.Count > 3)) { target = clusterOf[ni]; path.Add(new(nx, ny)); break; } continue; }
									if (visited[ni]) continue;
									// The first unvisited neighbour is taken; interior pixels have
									// degree two, so there is normally only one.
									if (nx2 < 0) { nx2 = nx; ny2 = ny; }
								}
							// A path that runs out without reaching kept pixels is discarded and
							// no edge is made.
							if (target >= 0 || nx2 < 0) break;
							goalX = nx2; goalY = ny2;
						}
						// A self-loop is listed once on its node, so Edges.Count is not inflated
						// by loops.
						if (target >= 0) { var e = new Edge(_edges.Count, c, target, path); _edges.Add(e); _nodes[c].Edges.Add(e.Id); if (target != c) _nodes[target].Edges.Add(e.Id); }
					}

		/// collapse clusters joined by clipped short edges into one node each, and repair bend
		/// elbows (below).
		Collapse();
		MergeBends();
		for (var i = 0; i < _nodes.Count; i++) _nodes[i] = _nodes[i] with { Kind = Classify(_nodes[i]) };

		FindTrunks();
	}

	/// nodemaint/01
	public double Radius => LineWidth * 4 + 4;

	/// Spurs shorter than two radii are dropped, nodes within a radius of each other are merged,
	/// and so are the ends of short edges between nodes without a dot on them.
	void Collapse()
	{
		var drop = new HashSet<int>();
		foreach (var e in _edges)
			if (e.Pixels.Count < 2 * Radius && (_nodes[e.A].Edges.Count == 1) != (_nodes[e.B].Edges.Count == 1))
				drop.Add(e.Id);
		// drop edges and merge nodes
		var parent = Enumerable.Range(0, _nodes.Count).ToArray();
		int root(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
		var buckets = new Dictionary<(int, int), List<int>>();
		// Nodes whose every edge was dropped vanish and get no new id, and their remaining edges
		// are skipped below.
		bool kept(int n) => _nodes[n].Edges.Any(e => !drop.Contains(e));
		foreach (var n in _nodes.Where(n => kept(n.Id)))
		{
			// Buckets are one radius wide, so checking the 3 by 3 neighbourhood finds every node
			// within a radius.
			var b = ((int)(n.At.X / Radius), (int)(n.At.Y / Radius));
			for (var dx = -1; dx <= 1; dx++)
				for (var dy = -1; dy <= 1; dy++)
					if (buckets.TryGetValue((b.Item1 + dx, b.Item2 + dy), out var near))
						foreach (var m in near)
						{
							var d = _nodes[m].At - n.At;
							if (d.Length <= Radius) parent[root(m)] = root(n.Id);
						}
			if (!buckets.TryGetValue(b, out var list)) buckets[b] = list = new();
			list.Add(n.Id);
		}
		// the two ends of a short edge are one node unless a dot sits on either
		bool attached(int n) => _dots.Any(d => (d - _nodes[n].At).Length <= LineWidth * 2.5 + 3);
		foreach (var e in _edges)
		{
			// For a line width of 2 the short-edge limit is 18 pixels, the floor, since six line
			// widths is only 12.
			if (drop.Contains(e.Id) || e.A == e.B || e.Pixels.Count > Math.Max(LineWidth * 6, 18) || attached(e.A) || attached(e.B)) continue;
			parent[root(e.A)] = root(e.B);
		}
		var groups = Enumerable.Range(0, _nodes.Count).Where(kept).GroupBy(root).ToList();
		var newId = new Dictionary<int, int>();
		var nodes = new List<Node>();
		foreach (var g in groups)
		{
			foreach (var m in g) newId[m] = nodes.Count;
			nodes.Add(new Node(nodes.Count, new(g.Average(m => _nodes[m].At.X), g.Average(m => _nodes[m].At.Y)), "", new()));
		}
		var edges = new List<Edge>();
		/// self-loops that are only a stub, or that stay near their node, are dropped
		foreach (var e in _edges)
		{
			if (drop.Contains(e.Id) || !newId.TryGetValue(e.A, out var a) || !newId.TryGetValue(e.B, out var b)) continue;
			if (a == b && e.Pixels.Count <= Math.Max(LineWidth * 3, 1) + 1) continue;
			if (a == b && e.Pixels.All(px => (px - nodes[a].At).Length <= Radius * 1.6)) continue;
			var id = new Edge(edges.Count, a, b, e.Pixels);
			edges.Add(id);
			nodes[a].Edges.Add(id.Id); if (b != a) nodes[b].Edges.Add(id.Id);
		}
		_nodes.Clear(); _nodes.AddRange(nodes);
		_edges.Clear(); _edges.AddRange(edges);
	}

	/// A node with exactly two distinct edges and no dot on it, lying near a node of three or more
	/// edges, is a bend: its two edges are joined into one line and the node goes.
	void MergeBends()
	{
		var changed = true;
		while (changed)
		{
			changed = false;
			foreach (var n in _nodes)
			{
				// Edges[0] equal to Edges[1] would be one edge listed twice and is not a bend.
				if (n.Edges.Count != 2 || n.Edges[0] == n.Edges[1] || _dots.Any(d => (d - n.At).Length <= LineWidth * 2.5 + 3)) continue;
				if (!_nodes.Any(o => o.Id != n.Id && o.Edges.Count > 2 && (o.At - n.At).Length <= Radius * 2.5)) continue;
				var e1 = _edges[n.Edges[0]]; var e2 = _edges[n.Edges[1]];
				if (e1.A == e1.B || e2.A == e2.B) continue;
				var p1 = e1.B == n.Id ? e1.Pixels : e1.Pixels.AsEnumerable().Reverse().ToList();
				var far1 = e1.B == n.Id ? e1.A : e1.B;
				var p2 = e2.A == n.Id ? e2.Pixels : e2.Pixels.AsEnumerable().Reverse().ToList();
				var far2 = e2.A == n.Id ? e2.B : e2.A;
				if (far1 == n.Id || far2 == n.Id) continue;
				// The merged edge keeps e1's id; e2 is emptied with ends of -1 and is filtered out
				// at renumbering.
				var merged = new Edge(e1.Id, far1, far2, p1.Concat(p2).ToList());
				_edges[e1.Id] = merged; _edges[e2.Id] = new Edge(e2.Id, -1, -1, new());
				// Removing then re-adding moves e1 to the end of far1's list without duplicating
				// it.
				_nodes[far1].Edges.Remove(e1.Id); _nodes[far1].Edges.Add(e1.Id);
				_nodes[far2].Edges.Remove(e2.Id);
				// When both far ends are the same node, the merged edge becomes a loop and is
				// listed a second time there.
				if (!_nodes[far2].Edges.Contains(e1.Id) || far1 == far2) _nodes[far2].Edges.Add(e1.Id);
				n.Edges.Clear();
				changed = true;
			}
		}
		// renumber what the merges orphaned
		var keepN = _nodes.Where(n => n.Edges.Count > 0).ToList();
		var nodeId = keepN.Select((n, i) => (n.Id, i)).ToDictionary(x => x.Id, x => x.i);
		var keepE = _edges.Where(e => e.A >= 0 && nodeId.ContainsKey(e.A) && nodeId.ContainsKey(e.B)).ToList();
		var edgeId = keepE.Select((e, i) => (e.Id, i)).ToDictionary(x => x.Id, x => x.i);
		var nodes = keepN.Select(n => new Node(nodeId[n.Id], n.At, "", new())).ToList();
		var edges = keepE.Select(e => new Edge(edgeId[e.Id], nodeId[e.A], nodeId[e.B], e.Pixels)).ToList();
		// Edge lists are rebuilt from scratch, so ids in Node.Edges always match positions in
		// Edges after renumbering.
		foreach (var e in edges) { nodes[e.A].Edges.Add(e.Id); if (e.B != e.A) nodes[e.B].Edges.Add(e.Id); }
		_nodes.Clear(); _nodes.AddRange(nodes);
		_edges.Clear(); _edges.AddRange(edges);
	}

	/// Edges of a straight line that tees or bundles sit on at three or more nodes: a trunk, which
	/// the trace does not enter from a branch.
	public IReadOnlySet<int> Trunk => _trunk;
	readonly HashSet<int> _trunk = new();

	void FindTrunks()
	{
		var parent = Enumerable.Range(0, _edges.Count).ToArray();
		int root(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
		var stacked = new List<(int, int)>();
		foreach (var n in _nodes)
		{
			if (n.Edges.Count < 2) continue;
			// Kinds are set before this runs, since FindTrunks is called after classification.
			var dirs = n.Edges.ToDictionary(e => e, e => Direction(n.Id, e));
			foreach (var a in n.Edges) foreach (var b in n.Edges)
					if (a < b && (n.Kind == "pass" || n.Kind == "tee" || n.Kind == "bundle") && dirs[a] * dirs[b] < -0.9) parent[root(a)] = root(b);
			if (n.Kind is "tee" or "bundle") foreach (var a in n.Edges)
					if (n.Edges.Any(b => b != a && dirs[a] * dirs[b] < -0.9)) stacked.Add((a, n.Id));
		}
		foreach (var line in stacked.GroupBy(s => root(s.Item1)))
		{
			// A straight line counts as a trunk only when branches meet it at three or more
			// distinct nodes.
			if (line.Select(s => s.Item2).Distinct().Count() < 3) continue;
			foreach (var e in Enumerable.Range(0, _edges.Count).Where(e => root(e) == line.Key)) _trunk.Add(e);
		}
	}

	/// Direction of an edge away from a node, taken from the first pixel a radius out to the first
	/// pixel two and a half radii out, so a continuation through this node is read at its own
	/// direction.
	public Vector Direction(int node, int edge)
	{
		var e = _edges[edge];
		var at = _nodes[node].At;
		// For a self-loop the pixels are read in stored order, since either end would start at the
		// same node.
		var seq = e.A == node && e.B != node ? e.Pixels : e.B == node && e.A != node ? e.Pixels.AsEnumerable().Reverse().ToList() : e.Pixels;
		var i = seq.FindIndex(p => (p - at).Length >= Radius);
		var j = seq.FindIndex(p => (p - at).Length >= 2.5 * Radius);
		var origin = i < 0 ? at : seq[i];
		var along = (j >= 0 ? seq[j] : seq[^1]) - origin;
		// An edge shorter than the sampling window falls back to the chord from node to its last
		// pixel.
		if (along.Length < 2) along = seq[^1] - at;
		return along.Length < 1e-6 ? new Vector(0, 0) : along / along.Length;
	}

	string Classify(Node n)
	{
		if (_dots.Any(d => (d - n.At).Length <= LineWidth * 2.5 + 3)) return "junction";
		var deg = n.Edges.Count;
		if (deg == 1) return "end";
		if (deg == 2) return "pass";
		var dirs = n.Edges.Select(e => Direction(n.Id, e)).ToList();
		if (deg == 3)
		{
			for (var i = 0; i < 3; i++)
				for (var j = i + 1; j < 3; j++)
					if (dirs[i] * dirs[j] < -0.9)
						return Math.Abs(dirs[3 - i - j] * dirs[i]) < 0.35 ? "tee" : "bundle";
			return "ambiguous";
		}
		// A node of four or more edges is a crossing only if its main edges pair off into two
		// straight lines.
		return Pairs(n) != null ? "crossing" : "ambiguous";
	}

	/// <summary>
	/// The real branches at a node: edges at least two radii long, or all of its edges where
	/// fewer than two are.
	/// </summary>
	public List<int> MainEdges(Node n)
	{
		var main = n.Edges.Where(e => _edges[e].Pixels.Count >= Radius * 2).ToList();
		return main.Count >= 2 ? main : n.Edges;
	}

	/// crossing pairing; null if invalid
	public Dictionary<int, int>? Pairs(Node n)
	{
		// With exactly four edges all are used, even short ones; otherwise short stubs are
		// filtered out first.
		var main = n.Edges.Count == 4 ? n.Edges : MainEdges(n);
		if (main.Count != 4) return null;
		var dirs = main.ToDictionary(e => e, e => Direction(n.Id, e));
		var pairs = new Dictionary<int, int>();
		foreach (var e in main)
		{
			var opp = main.Where(o => o != e).OrderBy(o => dirs[e] * dirs[o]).First();
			if (dirs[e] * dirs[opp] > -0.6) return null; // not straight in-out
			pairs[e] = opp;
		}
		// Pairing must be mutual, so two edges choosing the same opposite fail.
		return pairs.All(p => pairs[p.Value] == p.Key) ? pairs : null;
	}

	public sealed record Result(
		List<int> Edges,
		List<(int at, string kind)> Terminals,
		List<(int at, int edge)> Crossings,
		List<int> Junctions,
		List<(int node, string why)> Stops,
		// tees passed straight through, with the branch edge left behind
		List<(int at, int edge)> Joins);

	/// Breadth-first trace from the start edges: through passes and dotted junctions onto every
	/// edge, at a crossing onto the partner edge, at a tee straight across its single branch, else
	/// stop; a trunk is not entered from a branch.
	public Result Trace(IEnumerable<int> startEdges)
	{
		var result = new Result(new(), new(), new(), new(), new(), new());
		var queue = new Queue<(int edge, int at)>();
		var seenEdges = new HashSet<int>();
		foreach (var e in startEdges)
		{
			if (!seenEdges.Add(e)) continue;
			queue.Enqueue((e, _edges[e].A));
			// A self-loop has one end, so it is queued and expanded once.
			if (_edges[e].B != _edges[e].A) queue.Enqueue((e, _edges[e].B));
			result.Edges.Add(e);
		}
		var visitedNodes = new HashSet<int>();
		// The trace stops growing after 800 edges, even with work still queued.
		while (queue.Count > 0 && result.Edges.Count < 800)
		{
			var (edgeId, at) = queue.Dequeue();
			var edge = _edges[edgeId];
			var far = edge.A == at ? edge.B : edge.A;
			var n = _nodes[far];
			void visit(int next)
			{
				// Entering a trunk from a branch records the node as a bundle terminal instead of
				// walking the trunk.
				if (_trunk.Contains(next) && !_trunk.Contains(edgeId))
				{
					if (visitedNodes.Add(far)) result.Terminals.Add((far, "bundle"));
					return;
				}
				if (seenEdges.Add(next)) { result.Edges.Add(next); queue.Enqueue((next, far)); }
			}
			switch (n.Kind)
			{
				case "junction":
				case "pass":
					if (n.Kind == "junction" && visitedNodes.Add(far)) result.Junctions.Add(far);
					foreach (var e in n.Edges) visit(e);
					break;
				case "crossing":
					// Every node classified as a crossing had a non-null pairing, so the result is
					// not null here.
					var pairs = Pairs(n)!;
					if (!pairs.TryGetValue(edgeId, out var through))
					{
						// arrived on a short fragment that is not one of the crossing's main
						// edges; the search stops here
						if (!visitedNodes.Add(far)) continue;
						result.Stops.Add((far, "arrived on a short fragment at a crossing"));
						continue;
					}
					visit(through);
					/// the other stroke crossing here is recorded once per node
					foreach (var o in pairs.Keys.Where(o => o != edgeId && o != through))
						if (!result.Crossings.Any(c => c.at == far))
							result.Crossings.Add((far, o));
					break;
				case "bundle":
				case "tee":
					var dirs = n.Edges.ToDictionary(e => e, e => Direction(far, e));
					var straight = n.Edges.Where(o => o != edgeId && dirs[o] * dirs[edgeId] < -0.9).ToList();
					/// the branch is every edge neither arrived on nor straight across from it; a
					/// single branch is passed as a join and the trace goes on straight
					bool passThrough(int o) => o != edgeId && !straight.Contains(o);
					if (straight.Count > 0 && n.Edges.Count(passThrough) == 1)
					{
						foreach (var e in straight) visit(e);
						// Straight edges are visited on every arrival, but the join is recorded
						// once per node.
						if (!visitedNodes.Add(far)) continue;
						result.Joins.Add((far, n.Edges.First(passThrough)));
						continue;
					}
					if (!visitedNodes.Add(far)) continue;
					result.Terminals.Add((far, "bundle"));
					break;
				case "end":
					if (!visitedNodes.Add(far)) continue;
					result.Terminals.Add((far, "end"));
					break;
				default:
					if (visitedNodes.Add(far)) result.Stops.Add((far, "the lines meeting here cannot be resolved into a splice or a crossing"));
					break;
			}
		}
		return result;
	}

	public List<int> EdgesIn(Rect band) => Edges
		.Select(e => (e.Id, n: e.Pixels.Count(p => band.Contains(p))))
		.Where(x => x.n >= Math.Max(4, LineWidth * 3)).OrderByDescending(x => x.n).Select(x => x.Id).ToList();

	public bool[]? Blanked { get; private set; }
	public (int w, int h) Size { get; private set; }
}
