/*
 * Turns a login URL into a QR code PNG embedded as a base64 data URI, entirely in-process. Empty
 * or whitespace input yields an empty string, and so does any generation failure, which also logs
 * a warning.
 */
using Quarario.Core.Diagnostics;

namespace Quarario.Core.Auth;

/// <summary>Tarayıcıda gösterilecek QR. Ağ GEREKMEZ — paketlenmiş QRCoder → PNG data-URI.</summary>
public static class LoginQrCode
{
    public static string DataUri(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;

        try
        {
            using var generator = new QRCoder.QRCodeGenerator();
            using var data = generator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.Q);
            var png = new QRCoder.PngByteQRCode(data).GetGraphic(pixelsPerModule: 6);
            return "data:image/png;base64," + Convert.ToBase64String(png);
        }
        catch (Exception error)
        {
            QuararioLog.Warn("login", "QR üretilemedi: " + error.Message);
            return string.Empty;
        }
    }

}
