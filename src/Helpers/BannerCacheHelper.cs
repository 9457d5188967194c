using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SpeedMonitor.Helpers;

/// <summary>
/// Keeps notification banner images in a local cache folder, one file per address, so each banner
/// is downloaded once.
/// </summary>
public static class BannerCacheHelper
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly string CacheFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpeedMonitor", "BannerCache");

    /// <summary>
    /// The local path of the banner, downloading it first if needed; null for no address or any
    /// failure. Never throws.
    /// </summary>
    public static async Task<string?> GetLocalBannerPathAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            string extension = Path.GetExtension(new Uri(url).AbsolutePath);
            if (extension.Length is 0 or > 5) extension = ".img";
            string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32].ToLowerInvariant();
            string path = Path.Combine(CacheFolder, name + extension);
            if (File.Exists(path)) return path;

            byte[] bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            Directory.CreateDirectory(CacheFolder);
            // Written under a temporary name first, so a half-written file is never taken as cached.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
            File.Move(temp, path, true);
            return path;
        }
        catch
        {
            return null;
        }
    }
}
