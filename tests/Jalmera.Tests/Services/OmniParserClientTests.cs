/*
 * Points OmniParserClient at a loopback listener through JALMERA_OMNIPARSER_URL and starts a
 * search without awaiting it, then plays the server by hand: it reads the request, answers with
 * two parsed elements, and only then awaits the search.
 */
using System.Text.Json.Nodes;
using Jalmera.Services;
using Xunit;

namespace Jalmera.Tests.Services;

public class OmniParserClientTests
{
    [Fact]
    public async Task SearchSendsTheScreenshotAndKeepsElementsHoldingTheQuery()
    {
        using var server = Loopback.Listen(out var address);
        Environment.SetEnvironmentVariable("JALMERA_OMNIPARSER_URL", address);
        var search = OmniParserClient.SearchAsync("engine", [1, 2, 3]);

        var context = await server.GetContextAsync();
        var request = JsonNode.Parse(context.Request.InputStream)!;
        Assert.Equal("/parse/", context.Request.Url!.AbsolutePath);
        // The screenshot bytes 1, 2, 3 encode in base64 as AQID.
        Assert.Equal("AQID", (string?)request["base64_image"]);
        var body = """
            {"parsed_content_list":[
              {"type":"text","bbox":[0.1,0.2,0.3,0.25],"interactivity":false,"content":"Engine Speed 650 rpm"},
              {"type":"icon","bbox":[0.5,0.5,0.6,0.6],"interactivity":true,"content":"Close button"}]}
            """u8.ToArray();
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();

        // The query "engine" keeps the "Engine Speed" element despite its capital letter and drops
        // the icon.
        var found = Assert.Single(await search);
        Assert.Equal(("text", "Engine Speed 650 rpm", false), (found.Type, found.Content, found.Interactive));
        Assert.Equal([0.1, 0.2, 0.3, 0.25], found.Box);
    }
}
