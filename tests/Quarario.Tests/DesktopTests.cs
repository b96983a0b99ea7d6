/*
 * Tests the update manifest parser, the support bundle, and string lookup by language. Manifest
 * builds the JSON from defaults that pass every rule, and each refusal case changes one field. The
 * bundle test logs a unique line and then finds it in the written file. The language test changes
 * a static setting and restores English in finally.
 */
using Quarario.Core.Desktop;
using Quarario.Core.Diagnostics;
using Quarario.Core.Localization;

namespace Quarario.Tests;

public sealed class DesktopTests
{
    /// <summary>
    /// A 64-character lower-case hex value, the length of a SHA-256 hash written in hex.
    /// </summary>
    private const string Sha = "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12";

    /// <summary>
    /// Values are spliced raw into the JSON, so size can hold a non-number and url can hold any
    /// text.
    /// </summary>
    private static string Manifest(string app = "Quarario", string version = "2.4.0", string channel = "beta",
        string minSupported = "2.0.0-rc.1", string url = "https://dl.vendor.example/q.msi", string size = "1024",
        string sha = Sha, string signature = "sig") =>
        $$"""{"app":"{{app}}","channel":"{{channel}}","version":"{{version}}","min_supported":"{{minSupported}}","url":"{{url}}","size":{{size}},"sha256":"{{sha}}","signature":"{{signature}}"}""";

    [Fact]
    public void UpdateManifestIsBelievedWhenEveryRuleHolds()
    {
        // The app name is matched without regard to case, since quarario is passed against
        // Quarario. An upper-case hash comes back lower-case, and a manifest without a pub date
        // leaves PubDate null.
        var manifest = UpdateManifest.Parse(Manifest(sha: Sha.ToUpperInvariant()), "quarario");

        Assert.Equal(("2.4.0", "beta", "2.0.0-rc.1", 1024L, Sha), (manifest.Version, manifest.Channel, manifest.MinSupported, manifest.Size, manifest.Sha256));
        Assert.Null(manifest.PubDate);
    }

    /// <summary>
    /// Each case breaks one rule: broken JSON, null, the wrong app, a two-part version, a
    /// non-version floor, plain http, a host that merely begins with the vendor domain, a short
    /// hash, a blank signature, or zero size.
    /// </summary>
    [Theory]
    [InlineData("{")]
    [InlineData("null")]
    [InlineData("app:Other")]
    [InlineData("version:2.4")]
    [InlineData("minSupported:two")]
    [InlineData("url:http://dl.vendor.example/q.msi")]
    [InlineData("url:https://vendor.example.evil.test/q.msi")]
    [InlineData("sha:abc")]
    [InlineData("signature: ")]
    [InlineData("size:0")]
    public void UpdateManifestRefusals(string change)
    {
        // Each case is split only at the first colon, so values such as URLs keep their own
        // colons. Anything that names no field is used as the whole JSON.
        var json = change.Split(':', 2) switch
        {
            ["app", var value] => Manifest(app: value),
            ["version", var value] => Manifest(version: value),
            ["minSupported", var value] => Manifest(minSupported: value),
            ["url", var value] => Manifest(url: value),
            ["sha", var value] => Manifest(sha: value),
            ["signature", var value] => Manifest(signature: value),
            ["size", var value] => Manifest(size: value),
            _ => change,
        };

        Assert.Throws<ManifestException>(() => UpdateManifest.Parse(json, "Quarario"));
    }

    [Fact]
    public void UnknownChannelIsStableAndEmptyFloorIsNoFloor()
    {
        // An unrecognized channel is read as stable and a blank min_supported as no floor, rather
        // than refusing the manifest.
        var manifest = UpdateManifest.Parse(Manifest(channel: "rc", minSupported: " "), "Quarario");

        Assert.Equal(("stable", null), (manifest.Channel, manifest.MinSupported));
    }

    [Fact]
    public void SupportBundleCarriesSystemSettingsAndTheLog()
    {
        // A unique marker makes the log line identifiable. It is read back as the last line of the
        // whole log so it can be compared with the bundle.
        QuararioLog.Warn("tests", "bundle marker " + Guid.NewGuid());
        var marker = QuararioLog.ReadAll().TrimEnd().Split('\n')[^1];

        var path = SupportBundle.Write(new Dictionary<string, string> { ["Sürücü"] = "D:" });

        var text = File.ReadAllText(path);
        // The file is deleted before the assertions, so a failing assertion still leaves no file
        // behind.
        File.Delete(path);
        Assert.Contains("Sürüm", text);
        Assert.Contains($".NET       : {Environment.Version}", text);
        Assert.Contains("Sürücü     : D:", text);
        Assert.Contains("(yalnız Windows)", text);
        Assert.Contains(marker, text);
        Assert.Contains("WARN  [tests] bundle marker", marker);
    }

    [Fact]
    public void StringsFollowTheLanguageAndFallBackToEnglish()
    {
        try
        {
            // Language is static, so the finally block resets it to en for later tests.
            Strings.Language = "tr";
            Assert.Equal("Giriş reddedildi.", Strings.Get("login.denied"));
            Strings.Language = "et";
            Assert.Equal("Quarario teenus ei vastanud (HTTP 502).", Strings.Get("relay.no_answer", 502));

            // An unsupported code falls back to en, and a key with no string comes back as the key
            // itself.
            Strings.Language = "xx";
            Assert.Equal("en", Strings.Language);
            Assert.Equal("Sign-in was denied.", Strings.Get("login.denied"));
            Assert.Equal("no.such.key", Strings.Get("no.such.key"));
        }
        finally
        {
            Strings.Language = "en";
        }
    }
}
