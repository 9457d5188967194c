using System;

namespace SpeedMonitor.Models
{
    /// <summary>
    /// One speed-test region: the URLs probed for ping, streamed for download and posted to for
    /// upload. An empty UploadUrls array marks a download-only region.
    /// </summary>
    public class SpeedTestEndpoint
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string LocationLabel { get; set; } = string.Empty;
        public string UploadProviderNote { get; set; } = string.Empty;
        public bool IsChinaAccessible { get; set; }
        public string[] PingUrls { get; set; } = Array.Empty<string>();
        public string[] DownloadUrls { get; set; } = Array.Empty<string>();
        public string[] UploadUrls { get; set; } = Array.Empty<string>();
    }
}
