using Xunit;

namespace GrokLauncher.Tests;

public class AppSettingsTests
{
    // The font jobs rest on this rule: a size a console can show is kept, a slip in the config
    // file is clamped into the range.
    [Theory]
    [InlineData(12, 12)]
    [InlineData(2, 8)]
    [InlineData(200, 36)]
    public void NormalizeFontPointsKeepsSizesInRangeAndClampsTheRest(int configured, int expected)
    {
        Assert.Equal(expected, AppSettings.NormalizeFontPoints(configured));
    }
}
