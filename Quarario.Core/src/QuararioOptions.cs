namespace Quarario.Core;

/// <summary>Service addresses and identifiers; the program may point them elsewhere before first use.</summary>
public static class QuararioOptions
{
    /// <summary>The Quarario hub: account sign-in (/oauth, /account) and the relay (/api).</summary>
    public static string HubUrl { get; set; } = "https://hub.vendor.example";

    /// <summary>The desktop app's client id at the hub's OAuth server.</summary>
    public static string OAuthClientId { get; set; } = "quarario-desktop";

    /// <summary>The app registration's client id at the Microsoft identity platform.</summary>
    public static string OneDriveClientId { get; set; } = "";

    /// <summary>How long a cached entitlement still counts while the hub cannot be reached.</summary>
    public static int OfflineGraceHours { get; set; } = 72;
}
