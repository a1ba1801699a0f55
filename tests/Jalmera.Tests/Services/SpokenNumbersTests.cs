/*
 * Checks that numbers said in Spanish or English words become values, that a written value is
 * found in a transcript in digits or in words, and which single tokens belong to spoken numbers.
 */
using Jalmera.Services;
using Xunit;

namespace Jalmera.Tests.Services;

public class SpokenNumbersTests
{
    /// <summary>
    /// Values come one per number in the order spoken: "y" and "and" join parts of one number, but
    /// "cinco cinco" and "pin dos y pin tres" each give two values.
    /// </summary>
    [Theory]
    [InlineData("la batería marca doce punto cinco voltios", new[] { 12.5 })]
    [InlineData("treinta y cinco psi", new[] { 35.0 })]
    [InlineData("mil doscientas rpm", new[] { 1200.0 })]
    [InlineData("ciento veintidós grados", new[] { 122.0 })]
    [InlineData("one hundred and twenty five kPa", new[] { 125.0 })]
    [InlineData("two thousand three hundred rpm", new[] { 2300.0 })]
    [InlineData("twelve point two five volts", new[] { 12.25 })]
    [InlineData("pin dos y pin tres", new[] { 2.0, 3.0 })]
    [InlineData("cinco cinco", new[] { 5.0, 5.0 })]
    [InlineData("sin lectura", new double[0])]
    public void ValuesReadNumbersSaidInWords(string text, double[] expected) =>
        Assert.Equal(expected, SpokenNumbers.Values(text));

    /// <summary>
    /// A decimal comma in the value still matches a point in the words, and a value with no digits
    /// such as OK matches "ok" regardless of case.
    /// </summary>
    [Theory]
    [InlineData("12.5", "mide doce punto cinco voltios", true)]
    [InlineData("12,5", "mide 12.5 voltios", true)]
    [InlineData("35", "treinta y cinco psi", true)]
    [InlineData("13", "mide doce punto cinco voltios", false)]
    [InlineData("OK", "salió ok", true)]
    public void HeardFindsTheValueInDigitsOrWords(string value, string words, bool heard) =>
        Assert.Equal(heard, SpokenNumbers.Heard(value, words));

    [Theory]
    [InlineData("Veintidós", true)]
    [InlineData("punto", true)]
    [InlineData("y", true)]
    [InlineData("voltios", false)]
    public void IsNumberTokenKnowsNumberWords(string token, bool number) =>
        Assert.Equal(number, SpokenNumbers.IsNumberToken(token));
}
