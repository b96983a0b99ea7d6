using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quarario.Core.Billing;

/// <summary>What the license service says.</summary>
public sealed class Entitlement
{
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "none";

    [JsonPropertyName("trial_ends_at")]
    public DateTimeOffset? TrialEndsAt { get; set; }

    [JsonPropertyName("renews_at")]
    public DateTimeOffset? RenewsAt { get; set; }

    /// <summary>
    /// Deserializing a payload without checked_at leaves this as the moment of deserialization, not
    /// the service's check time.
    /// </summary>
    [JsonPropertyName("checked_at")]
    public DateTimeOffset CheckedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>True when the answer came from the local cache rather than the network.</summary>
    [JsonIgnore]
    public bool FromCache { get; set; }

    /// <summary>True while the trial is still running.</summary>
    public bool IsTrial => Status == "trialing";

    public int TrialDaysLeft()
    {
        if (TrialEndsAt is null)
        {
            return 0;
        }

        var left = TrialEndsAt.Value - DateTimeOffset.UtcNow;
        // Ceiling counts a partial day as a whole one, so 1.2 days left reports 2; an end time now
        // or in the past reports 0.
        return left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalDays);
    }

    /// <summary>
    /// The answer used when the licence service cannot be reached at all.
    /// </summary>
    public static Entitlement Unreachable()
    {
        // Status "unreachable" is what separates this from a real answer; FromCache stays false.
        return new Entitlement
        {
            Active = true,
            Status = "unreachable",
        };
    }

    public string ToJson()
    {
        return JsonSerializer.Serialize(this);
    }
}
