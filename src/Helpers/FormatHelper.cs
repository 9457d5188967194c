/*
 * Turns byte counts and byte-per-second rates into short display strings, always with
 * invariant-culture digits, so the decimal separator is a dot under any locale. The Parts methods
 * return the number and the unit separately, and the plain Format methods join the two with one
 * space. Out-of-range input is clamped to zero instead of being rejected.
 */
using System;
using System.Globalization;

namespace SpeedMonitor.Helpers;

public static class FormatHelper
{
    /// <summary>
    /// Indexed by how many times the AutoBytes loop divided by 1024. The loop stops at the last
    /// entry, so rates of 1024 TB/s and above stay in TB/s with a larger number.
    /// </summary>
    private static readonly string[] ByteSpeedUnits =
        new[] { "B/s", "KB/s", "MB/s", "GB/s", "TB/s" };

    private static readonly string[] BitSpeedUnits =
        new[] { "bps", "Kbps", "Mbps", "Gbps", "Tbps" };

    private static readonly string[] DataSizeUnits =
        new[] { "B", "KB", "MB", "GB", "TB" };

    // ── Bytes vs Bits ─────────────────────────────────────────────────────────
    public static double BytesToBits(double bytes) => bytes * 8.0;
    public static double BitsToBytes(double bits) => bits / 8.0;

    // ── Bandwidth ─────────────────────────────────────────────────────────────
    public static double BytesPerSecToMbps(double bytesPerSec)
        => (bytesPerSec * 8.0) / 1_000_000.0;   // SI megabits

    /// <summary>
    /// The converters mix two conventions: bit rates divide by powers of 1000 and byte rates by
    /// powers of 1024, so 1,000,000 B/s is 8 Mbps but only about 0.95 MB/s.
    /// </summary>
    public static double BytesPerSecToMBps(double bytesPerSec)
        => bytesPerSec / 1_048_576.0;            // binary megabytes

    public static double BytesPerSecToKBps(double bytesPerSec)
        => bytesPerSec / 1024.0;

    public static double BytesPerSecToKbps(double bytesPerSec)
        => (bytesPerSec * 8.0) / 1000.0;         // SI kilobits

    public static (string numberText, string unitText) FormatSpeedParts(
        double bytesPerSec,
        SpeedUnit speedUnit = SpeedUnit.AutoBytes)
    {
        // NaN, infinities and negative rates all display as zero, e.g. "0 B/s" under AutoBytes.
        if (bytesPerSec < 0.0 || double.IsNaN(bytesPerSec) || double.IsInfinity(bytesPerSec))
            bytesPerSec = 0.0;

        var culture = CultureInfo.InvariantCulture;

        switch (speedUnit)
        {
            case SpeedUnit.Kilobytes:
            {
                var value = bytesPerSec / 1024.0;
                // Fixed units drop a decimal once the number reaches 100: 51,200 B/s gives "50.0
                // KB/s", while 204,800 B/s gives "200 KB/s".
                var fmt = value >= 100 ? "0" : "0.0";
                return (value.ToString(fmt, culture), "KB/s");
            }
            case SpeedUnit.Megabytes:
            {
                var value = bytesPerSec / 1_048_576.0;
                var fmt = value >= 100 ? "0.0" : "0.00";
                return (value.ToString(fmt, culture), "MB/s");
            }
            case SpeedUnit.Mbps:
            {
                var value = (bytesPerSec * 8.0) / 1_000_000.0;
                var fmt = value >= 100 ? "0.0" : "0.00";
                return (value.ToString(fmt, culture), "Mbps");
            }
            case SpeedUnit.AutoBits:
            {
                // Scales by 1000 per step: 1,500,000 B/s is 12,000,000 bits, which is divided
                // twice to 12 at index 2 and formatted "0.0" as "12.0 Mbps".
                var value = bytesPerSec * 8.0;
                var unitIdx = 0;
                while (value >= 1000.0 && unitIdx < BitSpeedUnits.Length - 1)
                {
                    value /= 1000.0;
                    unitIdx++;
                }
                var fmt = value >= 100 ? "0" : value >= 10 ? "0.0" : value >= 1 ? "0.00" : "0.0";
                // A divided value is always at least 1, so a value under 1 occurs only at index 0,
                // where this override prints whole numbers: 512.8 bits/s becomes "513 bps".
                if (unitIdx == 0) fmt = "0";
                return (value.ToString(fmt, culture), BitSpeedUnits[unitIdx]);
            }
            case SpeedUnit.AutoBytes:
            default:
            {
                // Same scheme with steps of 1024: 1,500,000 B/s becomes 1464.84 and then 1.43 at
                // index 2, formatted "0.00" as "1.43 MB/s".
                var value = bytesPerSec;
                var unitIdx = 0;
                while (value >= 1024.0 && unitIdx < ByteSpeedUnits.Length - 1)
                {
                    value /= 1024.0;
                    unitIdx++;
                }
                var fmt = value >= 100 ? "0" : value >= 10 ? "0.0" : value >= 1 ? "0.00" : "0.0";
                if (unitIdx == 0) fmt = "0";
                return (value.ToString(fmt, culture), ByteSpeedUnits[unitIdx]);
            }
        }
    }

    public static string FormatSpeed(double bytesPerSec, SpeedUnit speedUnit = SpeedUnit.AutoBytes)
    {
        var (number, unit) = FormatSpeedParts(bytesPerSec, speedUnit);
        return $"{number} {unit}";
    }

    /// <summary>
    /// Picks the largest binary unit the size reaches (2^40, 2^30, 2^20 or 2^10 bytes). GB and TB
    /// always get two decimals, while MB and KB get one decimal below 100 and none from 100 up; for
    /// example, 1,572,864 gives "1.5 MB".
    /// </summary>
    public static (string numberText, string unitText) FormatDataSizeParts(long totalBytes)
    {
        if (totalBytes < 0) totalBytes = 0;
        var culture = CultureInfo.InvariantCulture;
        var value = (double)totalBytes;

        if (value >= 1099511627776.0) // TB
        {
            var v = value / 1099511627776.0;
            return (v.ToString("0.00", culture), "TB");
        }

        if (value >= 1073741824.0) // GB
        {
            var v = value / 1073741824.0;
            return (v.ToString("0.00", culture), "GB");
        }

        if (value >= 1048576.0) // MB
        {
            var v = value / 1048576.0;
            var fmt = v >= 100 ? "0" : "0.0";
            return (v.ToString(fmt, culture), "MB");
        }

        if (value >= 1024.0) // KB
        {
            var v = value / 1024.0;
            var fmt = v >= 100 ? "0" : "0.0";
            return (v.ToString(fmt, culture), "KB");
        }

        return (totalBytes.ToString(culture), "B");
    }

    public static string FormatDataSize(long totalBytes)
    {
        var (number, unit) = FormatDataSizeParts(totalBytes);
        return $"{number} {unit}";
    }

    /// <summary>
    /// The cast truncates the fraction, so 1023.9 becomes 1023 and prints "1023 B"; negatives
    /// become 0 first.
    /// </summary>
    public static string FormatDataSize(double totalBytes)
        => FormatDataSize((long)Math.Max(0, totalBytes));

    /// <summary>
    /// Hours are not capped at 24, so a two-day session shows "49:05:00"; negative spans show as zero.
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
        // Minutes and Seconds are the 0–59 components, and "00" pads each to two digits, so 5 min
        // 3 s becomes "00:05:03".
        return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}",
            (int)duration.TotalHours, duration.Minutes, duration.Seconds);
    }

    /// <summary>
    /// Trims the name and drops control characters; an empty result becomes "Unknown Adapter".
    /// </summary>
    public static string SanitizeAdapterName(string name)
    {
        // A null name is treated as empty. Control characters are removed before trimming, so
        // inner spaces survive.
        var clean = new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length == 0 ? "Unknown Adapter" : clean;
    }
}
