namespace SpeedMonitor.Helpers;

/// <summary>
/// How speeds are shown. The names are parsed from XAML tags with Enum.TryParse, so they must not
/// be renamed.
/// </summary>
public enum SpeedUnit
{
    AutoBytes,
    AutoBits,
    Kilobytes,
    Megabytes,
    Mbps
}
