/*
 * Checks that CodeMatch.Note compares the codes printed on a page with the code a technician
 * reports, and returns either a note or null.
 */
using Jalmera.Voice;
using Xunit;

namespace Jalmera.Tests.Voice;

public class CodeMatchTests
{
    /// <summary>
    /// The rows cover a full match, an SPN given without its FMI, a different FMI, and a lowercase
    /// p0101 that still counts as an exact match.
    /// </summary>
    [Theory]
    [InlineData("Troubleshooting SPN 110 FMI 0: coolant temperature high", "tengo el SPN 110 FMI 0", "EXACT CODE MATCH")]
    [InlineData("Troubleshooting SPN 110 FMI 0: coolant temperature high", "me sale el SPN 110", "has not said the FMI")]
    [InlineData("Troubleshooting SPN 110 FMI 0: coolant temperature high", "SPN 110 FMI 4", "NOT the procedure")]
    [InlineData("P0101 mass air flow range", "sale el p0101", "EXACT CODE MATCH")]
    public void NoteTellsHowThePageMatchesTheReportedCode(string page, string technician, string expected) =>
        Assert.Contains(expected, CodeMatch.Note(page, technician, ""));

    /// <summary>
    /// Both the SPN and the FMI differ from the reported code.
    /// </summary>
    [Fact]
    public void NoteIsNullWhenThePagePrintsNoReportedCode() =>
        Assert.Null(CodeMatch.Note("Troubleshooting SPN 111 FMI 1", "SPN 110 FMI 0", ""));
}
