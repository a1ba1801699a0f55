/*
 * Checks that the crop tool's JSON arguments parse into a request with the capture id and pixel
 * rectangle, and that malformed ones give null.
 */
using Jalmera.Services;
using Xunit;

namespace Jalmera.Tests.Services;

public class ScreenshotCropTests
{
    [Fact]
    public void ParseReadsTheCropToolArguments()
    {
        var id = Guid.NewGuid();
        var crop = ScreenshotCrop.Parse($$"""{"capture_id":"{{id}}","x":10,"y":20,"width":300,"height":40}""");
        Assert.Equal(new ScreenCropRequest(id, 10, 20, 300, 40), crop);
    }

    /// <summary>
    /// Refused: not JSON, a JSON array, an id that is no GUID, a negative x, a zero width and a
    /// fractional x.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    [InlineData("""{"capture_id":"nope","x":0,"y":0,"width":1,"height":1}""")]
    [InlineData("""{"capture_id":"6f9619ff-8b86-d011-b42d-00cf4fc964ff","x":-1,"y":0,"width":1,"height":1}""")]
    [InlineData("""{"capture_id":"6f9619ff-8b86-d011-b42d-00cf4fc964ff","x":0,"y":0,"width":0,"height":1}""")]
    [InlineData("""{"capture_id":"6f9619ff-8b86-d011-b42d-00cf4fc964ff","x":0.5,"y":0,"width":1,"height":1}""")]
    public void ParseRefusesMalformedArguments(string arguments) => Assert.Null(ScreenshotCrop.Parse(arguments));
}
