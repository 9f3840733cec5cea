/*
 * Checks number helpers that turn typed text into a user message or null, sum expressions of plus
 * and minus terms, and format byte counts in binary units; the expected strings are the exact
 * messages users see.
 */
using SoftwareCommon.Utilities;

namespace Tests.SoftwareCommon;

public class NumberTests
{
    /// <summary>
    /// Each row gives the text, the digits allowed after the point, optional bounds, whether zero
    /// is allowed beside the range, and the expected message. Exponent form counts as non-numeric,
    /// while a comma is accepted as the decimal point. Bounds are inclusive, so 5 and 10 pass.
    /// </summary>
    [Theory]
    [InlineData("", 0, null, null, false, "Value must be defined.")]
    [InlineData("abc", 1, null, null, false, "Value must be numeric.")]
    [InlineData("1e3", 0, null, null, false, "Value must be numeric.")]
    [InlineData("0.25", 1, null, null, false, "Maximum precision of value is one digit after decimal point.")]
    [InlineData("0.125", 2, null, null, false, "Maximum precision of value is 2 digits after decimal point.")]
    [InlineData("3", 0, 5.0, 10.0, true, "Value must be between 5mm and 10mm or 0mm.")]
    [InlineData("11", 0, 5.0, 10.0, false, "Value must be between 5mm and 10mm.")]
    [InlineData("4", 0, 5.0, null, false, "Value must be greater than 5mm.")]
    [InlineData("11", 0, null, 10.0, true, "Value must be less than 10mm or 0mm.")]
    [InlineData("0", 0, 5.0, 10.0, true, null)]
    [InlineData("5", 0, 5.0, 10.0, false, null)]
    [InlineData("10", 0, 5.0, 10.0, false, null)]
    [InlineData("2,5", 1, null, null, false, null)]
    public void ValidateGivesTheUsersMessageOrNull(string value, int precision, double? min, double? max, bool zeroAllowed, string? expected)
    {
        Assert.Equal(expected, Number.Validate(value, "mm", precision, min, max, zeroAllowed));
    }

    [Fact]
    public void ArithmeticTextIsSummed()
    {
        // The result must be exactly 0.3, where plain double addition of 0.1 and 0.2 gives
        // 0.30000000000000004.
        Assert.Equal(0.3, Number.ParseDoubleArithmetic("0.1+0.2"));
        Assert.Equal(3.5, Number.ParseDoubleArithmetic("-1.5 + 7 - 2"));
        Assert.Equal(4, Number.ParseIntArithmetic("10-3-3"));
        // Two operators in a row, a trailing operator, and a fraction in an integer expression
        // each fail.
        Assert.False(Number.TryParseDoubleArithmetic("1--2", out _));
        Assert.False(Number.TryParseDoubleArithmetic("1+", out _));
        Assert.False(Number.TryParseIntArithmetic("1.5+1", out _));
        // Beyond the range the sum is kept in.
        Assert.False(Number.TryParseDoubleArithmetic("1e300", out _));
        // NaN is refused, although double parsing on its own accepts it.
        Assert.Equal("Value must be numeric or include +/- operators.", Number.ValidateArithmetic("NaN", "", 2));
        Assert.Throws<ArgumentException>(() => Number.ParseDouble("x"));
        // 2+3 sums to 5, which this call with 0 and 5 accepts.
        Assert.Null(Number.ValidateArithmetic("2+3", "", 0, 0, 5));
        Assert.Equal("Value must be numeric or include +/- operators.", Number.ValidateArithmetic("2+", "", 0));
    }

    /// <summary>
    /// Units step by 1024. Below 1024 the count stays in bytes; above, it gets at most one decimal
    /// and no trailing .0, so 1536 becomes 1.5 KB.
    /// </summary>
    [Theory]
    [InlineData(1023L, "1023 B")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(5L * 1024 * 1024, "5 MB")]
    [InlineData(3L * 1024 * 1024 * 1024, "3 GB")]
    [InlineData(2L * 1024 * 1024 * 1024 * 1024, "2 TB")]
    public void FormatBytesUsesBinaryUnits(long bytes, string expected)
    {
        Assert.Equal(expected, Number.FormatBytes(bytes));
    }
}
