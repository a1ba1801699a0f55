/*
 * Drives WebSearchCache with a clock the test moves by hand. An answer stored for one workshop and
 * query comes back with its sources and a fetched_at stamp from that clock, is not found for
 * another workshop, and expires once more than Validity has passed.
 */
using System.Text.Json.Nodes;
using Jalmera.Services;
using Xunit;

namespace Jalmera.Tests.Services;

public class WebSearchCacheTests
{
    [Fact]
    public void StoredAnswerIsFoundPerWorkshopUntilItExpires()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var now = DateTimeOffset.UtcNow;
        var cache = new WebSearchCache(root, () => now);
        var answer = new JsonObject
        {
            ["id"] = "resp_1", ["summary"] = "Torque 45 Nm.",
            ["sources"] = new JsonArray(new JsonObject { ["url"] = "https://example.com/a", ["title"] = "A" }),
        };
        var stored = cache.Store("ws1", "Cummins ISX EGR valve", answer);
        Assert.Equal("Torque 45 Nm.", (string?)stored["summary"]);

        var hit = cache.Find("ws1", "Cummins ISX EGR valve");
        Assert.Equal("https://example.com/a", (string?)hit?["sources"]?[0]?["url"]);
        Assert.Equal(now, hit?["fetched_at"]?.GetValue<DateTimeOffset>());
        Assert.Null(cache.Find("ws2", "Cummins ISX EGR valve"));

        // Moving the clock one minute past Validity is enough for the stored answer to expire.
        now += WebSearchCache.Validity + TimeSpan.FromMinutes(1);
        Assert.Null(cache.Find("ws1", "Cummins ISX EGR valve"));
    }
}
