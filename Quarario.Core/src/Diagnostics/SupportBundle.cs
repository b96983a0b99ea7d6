using System.Text;
using Quarario.Core.Localization;

namespace Quarario.Core.Diagnostics;

/// <summary>
/// Sorunu görmeden düzeltemediğimiz yerden gelir: "bir sorun var" der, gerisi bilinmez.
/// Paket o gerisi - sürüm, yıl, güvenlik yazılımı, günlük - tek bir düz metin.
///
/// Elle yazılmaz, çünkü "Windows 11" deyip geçmek ile "23H2, build 22631.4317" deyip geçmek
/// aynı iş değil ve ikincisi olmadan yanlış dosyaya bakılıyor. Güvenlik yazılımı elle
/// yazılmaz çünkü unutuluyor - ve davaların yarısı tam da oradan çıkıyor.
/// </summary>
public static class SupportBundle
{
    public static string Write(IReadOnlyDictionary<string, string>? extra = null)
    {
        // The name is stamped to the second in local time, and WriteAllText overwrites, so two
        // bundles in the same second share one file.
        string path = Path.Combine(QuararioLog.Directory, $"quarario-destek-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(path, Build(extra), Encoding.UTF8);
        return path;
    }

    public static string Build(IReadOnlyDictionary<string, string>? extra = null)
    {
        var b = new StringBuilder();
        b.AppendLine("Quarario destek paketi")
         .AppendLine("════════════════════════════════════════════")
         .AppendLine($"Üretildi   : {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}")
         .AppendLine($"Sürüm      : {Version()}")
         .AppendLine($"Windows    : {Environment.OSVersion.VersionString}")
         .AppendLine($"Mimari     : {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}")
         .AppendLine($".NET       : {Environment.Version}")
         .AppendLine($"Dil        : {Strings.Language}")
         .AppendLine($"Taşınabilir: {(QuararioPaths.IsPortable ? "evet" : "hayır")}")
         .AppendLine($"Veri kökü  : {QuararioPaths.DataRoot}")
         .AppendLine($"Ayrıntı    : {(QuararioLog.VerboseEnabled ? "açık" : "kapalı")}");

        // Çağıranın bilip de pakette görmek istediği her şey - teşhis esnasında not düşülen
        // PID, sürücü harfi... Burada hepsini bilemeyiz; bilemediğimizi de değil.
        if (extra is not null)
            foreach (var (k, v) in extra)
                b.AppendLine($"{k,-11}: {v}");

        b.AppendLine().AppendLine("Güvenlik yazılımı").AppendLine("────────────────────────")
         .AppendLine(SecurityProducts());

        // En sonda, çünkü uzun - insan üstünü bırakıp bulduğunu düzeltsin diye.
        b.AppendLine().AppendLine("Günlük").AppendLine("────────────────────────")
         .Append(QuararioLog.ReadAll());

        return b.ToString();
    }

    private static string Version()
    {
        // ProductVersion is cut at the first '+', so "1.4.2+abc" becomes "1.4.2". Any failure
        // gives "?", so the bundle is still produced.
        try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? typeof(SupportBundle).Assembly.Location)
                  .ProductVersion?.Split('+')[0] ?? "?"; }
        catch { return "?"; }
    }

    /// <summary>SecurityCenter2 - Defender'a sormakla kalmayıp bellediğimiz yazılımı da gösterir.</summary>
    private static string SecurityProducts()
    {
        // System.Management works only on Windows, so other systems get a note instead of an
        // exception.
        if (!OperatingSystem.IsWindows()) return "(yalnız Windows)";
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                @"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
            var lines = new List<string>();
            foreach (System.Management.ManagementBaseObject o in s.Get())
            {
                string name = o["displayName"]?.ToString() ?? "?";
                // productState'in 0x1000'i "kendi koruması açık" bayrağı - çizgiyi böyle anlıyoruz.
                var state = o["productState"];
                // Shift binds tighter than &, so this tests bit 0x1000 of productState: 0x61100 >>
                // 8 = 0x611, and 0x611 & 0x10 = 0x10, so protection reads as on. A missing state
                // counts as off.
                bool rt = state is not null && (Convert.ToInt32(state) >> 8 & 0x10) != 0;
                lines.Add("  " + name + " · gerçek zamanlı koruma: " + (rt ? "AÇIK" : "kapalı"));
            }
            // An empty result gets a placeholder so the section is never blank.
            return lines.Count > 0 ? string.Join('\n', lines) : "  (kayıtlı ürün yok)";
        }
        catch (Exception ex) { return "  (okunamadı: " + ex.Message + ")"; }
    }
}
