/*
 * Appends two response records to a JSONL ledger in a temporary folder that does not exist yet, so
 * Append has to create it, then reads back one line per record.
 */
using System.Text.Json.Nodes;
using Jalmera.Services;
using Xunit;

namespace Jalmera.Tests.Services;

public class ReasoningLedgerTests
{
    [Fact]
    public void AppendsOnePricedLinePerRound()
    {
        var path = Path.Combine(Path.GetTempPath(), "jalmera-" + Guid.NewGuid().ToString("N"), "Diagnostics", "reasoning-usage.jsonl");
        ReasoningLedger.Append(path, JsonNode.Parse("""{"id":"resp_1","model":"gpt-6.1-sol","status":"completed","usage":{"input_tokens":100000,"output_tokens":1000},"web_search_calls":2}""")!.AsObject());
        ReasoningLedger.Append(path, JsonNode.Parse("""{"id":"resp_2","model":"unpriced-model","status":"completed","usage":{"input_tokens":10}}""")!.AsObject());

        var lines = File.ReadAllLines(path).Select(l => JsonNode.Parse(l)!).ToArray();
        // The first line carries its id, a cost of 0.23 USD for 100,000 input tokens, 1,000 output
        // tokens and two web searches, and that search count.
        Assert.Equal(("resp_1", 0.23, 2L), (lines[0]["id"]!.GetValue<string>(), lines[0]["cost_usd"]!.GetValue<double>(), lines[0]["web_search_calls"]!.GetValue<long>()));
        // A model with no rate is logged without a cost rather than with a wrong one.
        Assert.Equal("resp_2", lines[1]["id"]!.GetValue<string>());
        Assert.Null(lines[1]["cost_usd"]);
    }
}
