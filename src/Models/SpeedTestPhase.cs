namespace SpeedMonitor.Models
{
    /// <summary>
    /// The stages a speed test reports in order; Idle is the default before any run.
    /// </summary>
    public enum SpeedTestPhase
    {
        Idle,
        Preparing,
        TestingPing,
        TestingDownload,
        TestingUpload,
        Calculating,
        Completed,
        Failed,
        Cancelled
    }

    /// <summary>
    /// How a completed test ended: every phase measured, or download only because no upload
    /// server accepted the upload.
    /// </summary>
    public enum SpeedTestResultState
    {
        Success,
        DownloadOnlySuccess
    }
}
