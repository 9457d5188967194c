namespace SpeedMonitor.Models
{
    /// <summary>
    /// The values match the timeframe combo's item order, which AppDataUsagePage casts directly.
    /// </summary>
    public enum UsageTimeframe
    {
        Today = 0,
        Last7Days = 1,
        Last30Days = 2,
        Session = 3
    }
}
