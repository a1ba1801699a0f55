/*
 * Prices model token usage and appends one cost record per reasoning round to a JSONL ledger, adds
 * an access token to loopback HTTP requests while signed in, and finds a listed program name and
 * version in OCR screen text. ReasoningLedger.Append prices usage through Cost, adds a flat charge
 * per web-search call, and writes the line under a shared lock. ScreenProgram.Lines turns OCR
 * words into text rows from top to bottom. Detect scans those rows for the first name pattern at
 * the start of a short line, and Context wraps the result as JSON.
 */
using System.Text.RegularExpressions;
using Jalmera.Platform;
using Jalmera.Services;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Net.WebSockets;
using System.IO.Compression;
using Jalmera.Services.Kira;

namespace Jalmera.Services
{
	public static class ReasoningLedger
	{
		/// <summary>
		/// Prices are USD per million tokens, because Cost divides the sum by 1,000,000. The fields
		/// are uncached input, cached input, cache-write input and output.
		/// </summary>
		private static readonly Dictionary<string, (double Input, double Cached, double CacheWrite, double Output)> Rates = new()
		{
			["gpt-6.1-sol"] = (2.00, 0.10, 2.50, 10.00),
			["gpt-6-astra"] = (10.00, 1.00, 12.50, 50.00),
			["gpt-6-luna"] = (0.10, 0.01, 0.125, 0.50)
		};
		private static readonly object Gate = new();

		public const double WebSearchCallUsd = 0.01;

		public static double Cost(JsonObject usage, string? model = null)
		{
			if (usage is null)
			{
				return double.NaN;
			}

			// A null model is priced as gpt-6.1-sol. Otherwise the model must equal a key or start
			// with a key plus "-", so "gpt-6-luna-x" uses luna rates. Any other model gets "",
			// which has no rate, so the result is NaN.
			var key = model is null
				? "gpt-6.1-sol"
				: Rates.Keys.FirstOrDefault(k => model == k || model.StartsWith(k + "-", StringComparison.Ordinal)) ?? "";
			if (!Rates.TryGetValue(key, out var price))
			{
				return double.NaN;
			}

			// A token count that is missing, or isn't an integer value, counts as 0.
			long input = Long(usage["input_tokens"]);
			long output = Long(usage["output_tokens"]);
			long cached = Long(usage["input_tokens_details"]?["cached_tokens"]);
			long cacheWrite = Long(usage["input_tokens_details"]?["cache_write_tokens"]);
			// Above 272,000 input tokens, input prices double and output costs 1.5 times as much.
			// For sol with 300,000 input, 100,000 cached and 10,000 output: (200,000×2×2 +
			// 100,000×0.1×2 + 10,000×10×1.5) / 1e6 = 0.97 USD.
			var longContext = input > 272_000 ? 2.0 : 1.0;
			var outputMultiplier = input > 272_000 ? 1.5 : 1;
			return ((input - cached - cacheWrite) * price.Input * longContext +
				cached * price.Cached * longContext +
				cacheWrite * price.CacheWrite * longContext +
				output * price.Output * outputMultiplier) / 1_000_000;
		}

		/// <summary>
		/// Appends one JSONL line per reasoning round: the round's id, model, status and usage, its
		/// web-search calls and its cost in USD (tokens priced by Cost plus WebSearchCallUsd per
		/// call; null when the model has no rate).
		/// </summary>
		public static void Append(string path, JsonObject usage)
		{
			// If the round has no usage object, a priced model costs 0. An unpriced model gives
			// NaN, which survives the web-search addition and is written as a null cost.
			var tokens = Cost(usage["usage"] as JsonObject ?? new JsonObject(), usage["model"]?.GetValue<string>());
			var cost = tokens + WebCalls(usage) * WebSearchCallUsd;
			var line = new JsonObject
			{
				["at"] = DateTimeOffset.UtcNow,
				["id"] = usage["id"]?.DeepClone(),
				["model"] = usage["model"]?.DeepClone(),
				["status"] = usage["status"]?.DeepClone(),
				["usage"] = usage["usage"]?.DeepClone(),
				["web_search_calls"] = WebCalls(usage),
				["cost_usd"] = double.IsNaN(cost) ? null : JsonValue.Create(Math.Round(cost, 6))
			}.ToJsonString();
			// The lock keeps appends from threads in this process from interleaving. The parent
			// folder is created before each write.
			lock (Gate)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				File.AppendAllText(path, line + "\n");
			}
		}

		private static long WebCalls(JsonObject round) => Long(round["web_search_calls"]);
		/// <summary>
		/// Only JSON values readable as long count; anything else, including null, gives 0.
		/// </summary>
		private static long Long(JsonNode? node) => node is JsonValue v && v.TryGetValue<long>(out var value) ? value : 0;
	}
/// <summary>
/// Attaches the X-Kira-Access header only to loopback requests while signed in. If fetching the
/// token throws KiraException, the request is still sent, without the header.
/// </summary>
public sealed class RelayAccessHandler : DelegatingHandler
{
    private readonly KiraSync kiraSync;

	/// <summary>The inner handler follows no redirects, like the voice session's own default.</summary>
	public RelayAccessHandler(KiraSync kira) : base(new HttpClientHandler { AllowAutoRedirect = false }) => kiraSync = kira;

	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		if (request.RequestUri?.IsLoopback == true && kiraSync.SignedIn)
		{
			try { request.Headers.TryAddWithoutValidation("X-Kira-Access", await kiraSync.AccessTokenAsync(cancellationToken)); }
			catch (KiraException) { }
		}
		return await base.SendAsync(request, cancellationToken);
	}
}
public static class ScreenProgram
{
    /// <summary>
    /// Order matters, because Detect returns the first pattern that matches at the start of the
    /// line. Only the ACom pattern is case-sensitive.
    /// </summary>
    private static readonly (string Name, Regex Pattern)[] Known = new (string Name, Regex Pattern)[]
	{
        ("DDDL", new Regex("\\b(?:Detroit\\s+Diesel\\s+)?Diagnostic\\s*Link\\b|\\bDDDL\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
		("INSITE", new Regex("\\b(?:Cummins\\s+)?INSITE\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)), 
        ("Cat ET", new Regex("\\bCat(?:erpillar)?\\s+(?:ET\\b|Electronic\\s+Technician\\b)", 
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
		("JPRO", new Regex("\\bJPRO\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)), 
        ("ServiceMaxx", new Regex("\\bService\\s*Maxx\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
		("DAVIE", new Regex("\\bDAVIE\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)), 
        ("Tech Tool", new Regex("\\b(?:PTT|Premium\\s+Tech\\s+Tool|Tech\\s+Tool)\\b", 
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
		("ServiceRanger", new Regex("\\bService\\s*Ranger\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)), 
        ("Allison DOC", new Regex("\\bAllison\\s+DOC\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
		("Bendix ACom", new Regex("\\bACom\\b", RegexOptions.CultureInvariant)),
    };

    private static readonly Regex VersionAfterName = 
        new Regex("^\\s*(?:[-–:]\\s*)?(?:version\\s*|ver\\.?\\s*|v\\s*)?(\\d{1,2}\\.\\d{1,2}(?:\\.\\d{1,4})?)(?![./-]?\\d)(?=\\s*(?:$|[-–|\\[(]))", 
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	/// <summary>
	/// A version on the following line needs an explicit version, ver or v prefix, and may be
	/// followed by "build".
	/// </summary>
	private static readonly Regex VersionLine = 
        new Regex("^\\s*(?:version|ver\\.?|v)\\s*:?\\s*(\\d{1,2}\\.\\d{1,2}(?:\\.\\d{1,4})?)(?![./-]?\\d)(?=\\s*(?:$|[-–|\\[(]|build\\b))", 
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	private static readonly Regex CatRelease = new Regex("^\\s*(?:[-–:]\\s*)?(20\\d{2}[ABC])\\b", RegexOptions.CultureInvariant);
	/// <summary>
	/// Always matches. Its length is the leading whitespace plus any "About ", which is where a
	/// name must begin.
	/// </summary>
	private static readonly Regex TitlePrefix = new Regex("^\\s*(?:About\\s+)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	public sealed record Detection(string Program, string? Version, string Evidence, int Line);

	public static Detection? Detect(IReadOnlyList<string> lines)
	{
		for (var row = 0; row < lines.Count; row++)
		{
			var raw = lines[row];
			var text = (raw ?? "").Trim();
			// Skips blank lines, lines of more than 8 words, and lines ending in a period or
			// comma.
			if (text.Length == 0 || text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 8 ||
				text is [.., '.'] || text is [.., ','])
			{
				continue;
			}

			var title = TitlePrefix.Match(text).Length;
			foreach (var program in Known)
			{
				var name = program.Pattern.Match(text, title);
				// The match starts its search at the title offset but must also begin exactly
				// there, so a name later in the line is ignored.
				if (!name.Success || name.Index != title)
				{
					continue;
				}

				var after = text[(name.Index + name.Length)..];
				var version = Version(program.Name, after, false) ??
					(row + 1 < lines.Count ? Version(program.Name, lines[row + 1] ?? "", true) : null);
				return new Detection(program.Name, version, text.Length > 200 ? text[..200] : text, row);
			}
		}

		return null;
	}

	private static string? Version(string program, string text, bool nextLine)
	{
		// A year-and-letter release such as "2023B" is read only from the same line as the name.
		if (program == "Cat ET" && !nextLine && CatRelease.Match(text) is { Success: true } release)
		{
			return release.Groups[1].Value;
		}

		var match = (nextLine ? VersionLine : VersionAfterName).Match(text);
		if (!match.Success)
		{
			return null;
		}

		// For "v 02.10.5" the parts are 02, 10 and 5, giving major "2" and minor "1", so the
		// result is "2.1.5". For "0.00" the major trims to empty, giving "0.0".
		var parts = match.Groups[1].Value.Split('.');
		var minor = parts[1].TrimEnd('0'); if (minor.Length == 0) minor = "0";
		var major = parts[0].TrimStart('0'); return major.Length > 0 ? major + "." + minor + (parts.Length > 2 ? "." + parts[2] : "") : "0." + minor;
	}

	public static IReadOnlyList<string> Lines(IEnumerable<OcrWord> words)
	{
		var rows = new List<string>();
		// Rows are ordered by each line's topmost word, and the words in a row by X.
		rows.AddRange(words.GroupBy(w => w.Line).OrderBy(g => g.Min(w => w.Box.Y))
			.Select(g => string.Join(" ", g.OrderBy(w => w.Box.X).Select(w => w.Text))));
		return rows;
	}

	public static JsonObject? Context(Detection? d, Guid? captureId) => d is null ? null : new JsonObject
	{
		["program"] = d.Program,
		["version"] = d.Version,
		["source"] = "screen_ocr",
		["evidence"] = d.Evidence,
		["capture_id"] = captureId?.ToString()
	};
}
}
