/*
 * Plain holder for one authentication result: token and session, current, expired and trial
 * feature grants, enforcement entries, machine and store scope, user and organization. Every
 * member except LastSuccessfulAuth is init-only, and every list starts empty rather than null.
 */
namespace Boost.App.Core.Models;

public class CachedAuthData
{
    public string Token { get; init; } = string.Empty;

    public long SessionId { get; init; }

    public List<string> Features { get; init; } = [];

    public List<string> SubFeatures { get; init; } = [];

    public List<string> ExpiredFeatures { get; init; } = [];

    public List<string> ExpiredSubFeatures { get; init; } = [];

    public List<TrialEntitlementInfo> TrialFeatures { get; init; } = [];

    public List<TrialEntitlementInfo> TrialSubFeatures { get; init; } = [];

    public List<FeatureEnforcementInfo> FeatureEnforcement { get; init; } = [];

    public string MachineId { get; init; } = string.Empty;

    public List<int> StoreIds { get; init; } = [];

    public List<string> GuiStores { get; init; } = [];

    /// <summary>
    /// This is the only member settable after construction, so the timestamp can be updated on an
    /// existing instance.
    /// </summary>
    public DateTime LastSuccessfulAuth { get; set; }

    /// <summary>
    /// User and Organization have no default and stay null unless set when the object is built.
    /// </summary>
    public UserInfo User { get; init; }

    public OrganizationInfo Organization { get; init; }
}
