/*
 * Immutable snapshot of the license plan, free-deletion quota, server decision and device counts;
 * the Is… flags and texts are computed from these values on each read. All properties are
 * init-only, so any change means building a new instance.
 */
namespace MediaDuplicateFinder.Models;

public sealed class LicenseState
{
    public LicensePlan Plan { get; init; }

    public int FreeDeletionLimit { get; init; }

    public int DeletedFileCount { get; init; }

    public string? LicenseKey { get; init; }

    public string? LicenseId { get; init; }

    public DateTime? ActivatedUtc { get; init; }

    public DateTime? RefreshAfterUtc { get; init; }

    public DateTime? GraceUntilUtc { get; init; }

    public LicenseLifecycleStatus LifecycleStatus { get; init; }

    public bool HasStoredSignedLicense { get; init; }

    public bool ServerRejectedToken { get; init; }

    public LicenseServerDecision ServerDecision { get; init; }

    public string? ServerDecisionReason { get; init; }

    public int MaxDevices { get; init; }

    public int ActiveDevices { get; init; }

    public string ProductPlanCode { get; init; } = string.Empty;

    public bool IsPro => Plan == LicensePlan.Pro;

    public bool IsSuspended => ServerDecision == LicenseServerDecision.Suspended;

    public bool IsRevoked => ServerDecision == LicenseServerDecision.Revoked;

    public bool IsRefunded => ServerDecision == LicenseServerDecision.Refunded;

    public bool IsActivationReset => ServerDecision == LicenseServerDecision.ActivationReset;

    /// <summary>
    /// A suspended license, or a Subscription or LifetimeUpdates lifecycle, needs an online
    /// refresh; a Permanent license needs one only while suspended.
    /// </summary>
    public bool NeedsOnlineRefresh =>
        IsSuspended
        || LifecycleStatus is LicenseLifecycleStatus.Subscription or LicenseLifecycleStatus.LifetimeUpdates;

    public bool IsPermanent => LifecycleStatus == LicenseLifecycleStatus.Permanent;

    /// <summary>
    /// Pro reports int.MaxValue as unlimited; Free with limit 10 and 12 deleted gives Max(0, −2) =
    /// 0, never negative.
    /// </summary>
    public int RemainingFreeDeletions =>
        IsPro ? int.MaxValue : Math.Max(0, FreeDeletionLimit - DeletedFileCount);

    public string PlanText
    {
        get
        {
            if (!IsPro)
                return "Free";

            // Case-insensitive, so "family" and "FAMILY" both get the Family label.
            return string.Equals(ProductPlanCode, "FAMILY", StringComparison.OrdinalIgnoreCase)
                ? "Pro · Family"
                : "Pro";
        }
    }
}

public sealed class DeletionLicenseCheck
{
    public bool IsAllowed { get; init; }

    public int RequestedCount { get; init; }

    public int RemainingCount { get; init; }

    public string Message { get; init; } = string.Empty;
}
