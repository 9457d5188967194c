namespace SpeedMonitor.Models
{
    /// <summary>
    /// Outcome of a blocklist change. NeedsAdmin tells the page to offer a restart as administrator.
    /// </summary>
    public class BlockerOperationResult
    {
        public bool Success { get; set; }
        public bool NeedsAdmin { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
