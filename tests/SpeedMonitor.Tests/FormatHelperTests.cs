/*
 * Table-driven checks of how FormatHelper formats speeds, data sizes, durations and adapter names.
 */
using SpeedMonitor.Helpers;
using Xunit;

namespace SpeedMonitor.Tests;

public class FormatHelperTests
{
    /// <summary>
    /// Byte units divide by 1024, so 1536 B/s is 1.50 KB/s. Bit units multiply by 8 and divide by
    /// 1000, so 125,000 B/s is 1,000,000 bits or 1.00 Mbps, and 12,500,000 B/s is 100.0 Mbps. A
    /// negative rate reads as 0.
    /// </summary>
    [Theory]
    [InlineData(SpeedUnit.AutoBytes, 1536, "1.50", "KB/s")]
    [InlineData(SpeedUnit.AutoBytes, 999, "999", "B/s")]
    [InlineData(SpeedUnit.AutoBits, 125_000, "1.00", "Mbps")]
    [InlineData(SpeedUnit.Kilobytes, 2048, "2.0", "KB/s")]
    [InlineData(SpeedUnit.Megabytes, 1_048_576, "1.00", "MB/s")]
    [InlineData(SpeedUnit.Mbps, 12_500_000, "100.0", "Mbps")]
    [InlineData(SpeedUnit.AutoBytes, -5, "0", "B/s")]
    public void FormatSpeedParts_ScalesEachUnit(SpeedUnit unit, double bytesPerSec, string number, string unitText)
    {
        Assert.Equal((number, unitText), FormatHelper.FormatSpeedParts(bytesPerSec, unit));
    }

    [Theory]
    [InlineData(512L, "512 B")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(5L * 1024 * 1024 * 1024, "5.00 GB")]
    public void FormatDataSize_PicksTheLargestFittingUnit(long bytes, string expected)
    {
        Assert.Equal(expected, FormatHelper.FormatDataSize(bytes));
    }

    [Fact]
    public void FormatDuration_CountsHoursPastOneDay()
    {
        // Two days and one hour give 49 hours instead of wrapping at 24, and a negative span shows
        // as zero.
        Assert.Equal("49:05:03", FormatHelper.FormatDuration(new TimeSpan(2, 1, 5, 3)));
        Assert.Equal("00:00:00", FormatHelper.FormatDuration(TimeSpan.FromSeconds(-4)));
    }

    [Fact]
    public void SanitizeAdapterName_DropsControlCharactersAndFallsBack()
    {
        // The tab and the NUL are removed outright rather than turned into spaces, which leaves
        // the single space, and both ends are trimmed.
        Assert.Equal("Wi-Fi 2", FormatHelper.SanitizeAdapterName("  Wi-Fi\t 2\u0000 "));
        Assert.Equal("Unknown Adapter", FormatHelper.SanitizeAdapterName(" \r\n"));
    }
}
