/*
 * Enumerations for the license plan tier, the lifecycle status of a license, and a license server
 * decision.
 */
namespace MediaDuplicateFinder.Models;

public enum LicensePlan
{
    Free,
    Pro
}

public enum LicenseLifecycleStatus
{
    None,
    Fresh,
    RefreshRequired,
    Expired,
    Permanent,
    Subscription,
    LifetimeUpdates
}

public enum LicenseServerDecision
{
    None,
    Suspended,
    Revoked,
    Refunded,
    ActivationReset
}
