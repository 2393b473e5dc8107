/*
 * Checks how AnalysisResult derives Status and Diff. Status becomes Low or High only outside
 * NormalValue ± Tolerance. Diff is a signed one-decimal gap measured from a range in Normal, or
 * else from NormalValue.
 */
using TorriBex.Models;
using Xunit;

namespace TorriBex.Tests;

/// <summary>
/// The status and difference the results screens show for each measurement.
/// </summary>
public class AnalysisResultTests
{
    /// <summary>
    /// With 82 ± 2, the bounds 80 and 84 both count as Normal, so only 78 and 84.1 fall outside; a
    /// NaN value stays Normal.
    /// </summary>
    [Theory]
    [InlineData(78.0, ResultStatus.Low)]
    [InlineData(80.0, ResultStatus.Normal)]
    [InlineData(82.0, ResultStatus.Normal)]
    [InlineData(84.0, ResultStatus.Normal)]
    [InlineData(84.1, ResultStatus.High)]
    [InlineData(double.NaN, ResultStatus.Normal)]
    public void StatusIsLowOrHighOnlyPastTheTolerance(double value, ResultStatus expected)
    {
        var result = new AnalysisResult { NormalValue = 82, Tolerance = 2, Value = value };

        Assert.Equal(expected, result.Status);
    }

    /// <summary>
    /// A value inside "2 - 4" gives 0.0, and a NaN value gives a dash instead of a number.
    /// </summary>
    [Theory]
    [InlineData("2 - 4", 6.5, "+2.5")]
    [InlineData("2 - 4", 0.5, "-1.5")]
    [InlineData("2 - 4", 3.0, "0.0")]
    [InlineData("82", 79.0, "-3.0")]
    [InlineData("82", double.NaN, "—")]
    public void DiffMeasuresFromTheRangeOrTheNormalValue(string normal, double value, string expected)
    {
        var result = new AnalysisResult { Normal = normal, NormalValue = 82, Value = value };

        Assert.Equal(expected, result.Diff);
    }
}
