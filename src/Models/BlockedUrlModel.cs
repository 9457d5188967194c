namespace SpeedMonitor.Models
{
    /// <summary>
    /// One domain on the blocklist; stored as JSON, so every member is a plain settable property.
    /// </summary>
    public class BlockedUrlModel
    {
        public string Domain { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public DateTime AddedAt { get; set; }
        public bool IsBlocked { get; set; }
    }
}
