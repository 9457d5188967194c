using System;
using System.IO;
using QRCoder;
using SpeedMonitor.Services;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SpeedMonitor.Helpers;

/// <summary>
/// Encodes text into frozen PNG-backed bitmaps for display in WPF.
/// </summary>
public static class QrCodeGeneratorHelper
{
    /// <summary>
    /// Generates a standard-compliant WiFi QR code bitmap from specified Wi-Fi SSID and password parameters.
    /// </summary>
    public static ImageSource GenerateWifiQrCode(string ssid, string password, string authType = "WPA", int pixelSize = 260)
    {
        // Native payload string compliant with Android/iOS camera decoding specifications:
        // WIFI:T:WPA;S:MySSID;P:MyPassword;;
        string wifiPayload = new PayloadGenerator.WiFi(
            ssid,
            password,
            authType.ToUpperInvariant() switch
            {
                "WEP" => PayloadGenerator.WiFi.Authentication.WEP,
                "OPEN" or "NOPASS" => PayloadGenerator.WiFi.Authentication.nopass,
                _ => string.IsNullOrEmpty(password) ? PayloadGenerator.WiFi.Authentication.nopass : PayloadGenerator.WiFi.Authentication.WPA
            },
            false,
            true
        ).ToString();

        // The final image may be larger than pixelSize, since each module is at least 8 pixels.
        return RenderQrCodeBitmap(wifiPayload, pixelSize);
    }

    /// <summary>
    /// Generates a standard QR code bitmap from any URL or text content string.
    /// </summary>
    public static ImageSource RenderQrCodeBitmap(string content, int targetSize = 260)
    {
        using var qrGenerator = new QRCodeGenerator();
        // ECC level M lets a reader recover from about 15% damaged modules while keeping the
        // symbol small.
        using var qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        using var qrCodeGraphic = new PngByteQRCode(qrCodeData);
        
        // Calculate module pixel size relative to target dimensions
        int moduleCount = qrCodeData.ModuleMatrix.Count;
        // The floor of 8 pixels per module overrides targetSize for dense codes: 260 / 29 modules
        // gives 8, and for 45 modules 260 / 45 = 5 is raised to 8, making a 360-pixel image.
        int pixelPerModule = Math.Max(8, targetSize / moduleCount);
        
        byte[] pngBytes = qrCodeGraphic.GetGraphic(pixelPerModule, drawQuietZones: true);
        
        var image = new BitmapImage();
        using (var ms = new MemoryStream(pngBytes))
        {
            image.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed
            // right after.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
        }
        image.Freeze();
        return image;
    }
}
