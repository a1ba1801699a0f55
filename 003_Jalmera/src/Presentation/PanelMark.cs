using System.Windows;

namespace Jalmera.Presentation;

/// <summary>
/// One thing the model wants pointing at on the page, in page fractions.
///
/// Kinds:
///   "region"  a box around content: `Region`, or several boxes merged from `Parts`.
///   "arrow"   a box with an arrow pointing at it from the upper left.
///   "note"    text with no drawing beyond its label.
///   "circuit" a wire traced: `Paths` are the conductor's runs, `Junctions` are
///             joints with other wires, and `Ends` are where it terminates.
///   "path"    an open route along `Path`.
/// </summary>
public sealed record PanelMark(
	string Kind,
	Rect Region,
	Point[] Path,
	string Label,
	string Evidence,
	Rect[]? Parts = null,
	Point[][]? Paths = null,
	Point[]? Junctions = null,
	Point[]? Ends = null,
	string? Tag = null,
	string? Note = null,
	Rect? LabelBox = null,
	Point? Tip = null)
{
	/// <summary>
	/// The boxes the mark's callout takes on the page, in page fractions, as the label placer
	/// gave them out: the layer writes the callout there, and later labels keep clear of them.
	/// </summary>
	public IReadOnlyList<Rect> HaloBoxes { get; init; } = [];

	/// <summary>True when the mark has no callout to place, so it is shown at its target only.</summary>
	public bool AtTarget { get; init; }

	/// <summary>The callout written on the page for the mark, or null when none was placed.</summary>
	public string? Bloom => HaloBoxes.Count > 0 && LabelLines.Count > 0 ? string.Join(" · ", LabelLines) : null;

	/// <summary>Whether anything of the mark is drawn on the page: every kind but a note draws
	/// itself, and a note only its callout.</summary>
	public bool Drawn => Kind != "note" || Bloom is not null;

	/// <summary>
	/// The callout text as lines: the tag first, then the note word-wrapped,
	/// at most four lines in all.
	/// </summary>
	public IReadOnlyList<string> LabelLines
	{
		get
		{
			var lines = new List<string>();
			if (!string.IsNullOrWhiteSpace(Tag))
				lines.Add(Tag!.Trim());
			// Word-wrap the note at 34 characters a line.
			var current = "";
			foreach (var word in (Note ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
			{
				// The first word always goes in even when longer than 34, so an overlong word
				// becomes its own line instead of being dropped. Example: "panel" then a 32-letter
				// word gives two lines.
				if (current.Length > 0 && current.Length + 1 + word.Length > 34)
				{
					lines.Add(current);
					current = word;
				}
				else current = current.Length == 0 ? word : current + " " + word;
				// Stops once four lines exist; with a tag that leaves three for the note, and the
				// remaining words are dropped.
				if (lines.Count >= 4) break;
			}
			// Adds the unfinished line only while under the four-line cap.
			if (current.Length > 0 && lines.Count < 4) lines.Add(current);
			return lines;
		}
	}
}
