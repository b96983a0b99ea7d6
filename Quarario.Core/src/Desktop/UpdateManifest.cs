using System.Text.Json;
using System.Text.Json.Serialization;
using Semver;

namespace Quarario.Core.Desktop;

/// <summary>
/// The document the updater reads to learn what to install, and the trust rules that
/// decide whether to believe it. The whole of what a custom updater must do is this
/// file saying: here is the version, here is where to get it, and here is proof.
/// </summary>
public sealed record UpdateManifest(
    string App,
    string Channel,
    string Version,
    string? Notes,
    // Null when the manifest omits the date rather than sending a sentinel,
    // which would otherwise render as a decades-old memory or a bogus "now".
    DateTimeOffset? PubDate,
    string? MinSupported,
    string Url,
    long Size,
    string Sha256,
    string Signature)
{
    /// <summary>
    /// Returns a normalized manifest or throws ManifestException, and the first failed check
    /// decides the message.
    /// </summary>
    public static UpdateManifest Parse(string json, string expectedApp)
    {
        Payload payload;
        try
        {
            // With default options, keys must match the JsonPropertyName attributes exactly. A
            // literal null gives "Manifest is empty."
            payload = JsonSerializer.Deserialize<Payload>(json)
                ?? throw new ManifestException("Manifest is empty.");
        }
        catch (JsonException ex)
        {
            throw new ManifestException("Manifest is not valid JSON: " + ex.Message);
        }

        // The app is compared trimmed and case-insensitively; the result carries expectedApp, not
        // the manifest's spelling.
        if (!string.Equals(payload.App?.Trim(), expectedApp, StringComparison.OrdinalIgnoreCase))
            throw new ManifestException($"Manifest is for '{payload.App}', not '{expectedApp}'.");
        // The version is stored in SemVersion's own rendering, not as the text was sent.
        if (!SemVersion.TryParse(payload.Version, out var version))
            throw new ManifestException($"Manifest version '{payload.Version}' is not SemVer.");

        // An empty floor is simply "no floor" — a producer that wrote no
        // min_supported should still be able to publish. Anything that IS present
        // must parse, and we never inherit the offering's own coordinate.
        string? minSupported = null;
        if (!string.IsNullOrWhiteSpace(payload.MinSupported))
        {
            if (!SemVersion.TryParse(payload.MinSupported, out var floor))
                throw new ManifestException($"min_supported '{payload.MinSupported}' is not SemVer.");

            // Its text alone has to be the floor, classifier included. The
            // comparison deliberately ignores channel, so `1.0.1-beta.1` as the
            // floor would pass as `1.0.1` on Stable and slide an unvetted pre-release
            // under the minimum — exactly what it exists to stop.
            minSupported = floor.ToString();
        }

        // A null, relative or non-https address fails here. Subdomains of the host pass, but a
        // look-alike such as evilvendor.example does not.
        if (!IsTrustedUrl(payload.Url))
            throw new ManifestException("Installer address is not https on vendor.example.");

        // Uppercase or padded hex is accepted and stored lowercase; exactly 64 characters are
        // required.
        var sha = payload.Sha256?.Trim().ToLowerInvariant();
        if (sha is not { Length: 64 } || !sha.All(char.IsAsciiHexDigitLower))
            throw new ManifestException("sha256 is missing or not 64 hex characters.");

        if (string.IsNullOrWhiteSpace(payload.Signature))
            throw new ManifestException("signature is missing.");
        // Rejects a missing size as well as a zero or negative one.
        if (payload.Size is not > 0)
            throw new ManifestException("size is missing.");

        return new UpdateManifest(
            App: expectedApp,
            // Only the two channels the file names are real; anything else — "GA",
            // "preview", "rc" — would surface as a label the feed never offered, so
            // collapse it to the channel the file explicitly invited people onto.
            Channel: payload.Channel?.Trim().ToLowerInvariant() == "beta" ? "beta" : "stable",
            Version: version.ToString(),
            Notes: payload.Notes,
            PubDate: payload.PubDate,
            MinSupported: minSupported,
            Url: payload.Url,
            Size: payload.Size.Value,
            Sha256: sha,
            Signature: payload.Signature.Trim());
    }

    /// <summary>
    /// https, and a host we own. Signatures make a tampered file worthless, but the
    /// updater must never be steered into fetching bytes that came from anywhere else.
    /// </summary>
    public static bool IsTrustedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host.Equals("vendor.example", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every field is nullable, so a missing key can be told apart from a present one and reported
    /// by its rule.
    /// </summary>
    private sealed record Payload
    {
        [JsonPropertyName("app")] public string? App { get; init; }
        [JsonPropertyName("channel")] public string? Channel { get; init; }
        [JsonPropertyName("version")] public string? Version { get; init; }
        [JsonPropertyName("notes")] public string? Notes { get; init; }
        /// <summary>
        /// A pub_date that is not a valid date fails deserialization and surfaces as invalid JSON.
        /// </summary>
        [JsonPropertyName("pub_date")] public DateTimeOffset? PubDate { get; init; }
        [JsonPropertyName("min_supported")] public string? MinSupported { get; init; }
        [JsonPropertyName("url")] public string? Url { get; init; }
        [JsonPropertyName("size")] public long? Size { get; init; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
        [JsonPropertyName("signature")] public string? Signature { get; init; }
    }
}
