using System.Collections.Generic;
using Boost.App.Core.Models;

namespace Boost.App.Core.Interfaces;

/// <summary>
/// Feature enforcement status for UI display.
/// </summary>
public enum FeatureAccessStatus
{
    /// <summary>Feature is accessible (valid license or trial)</summary>
    Accessible,
    /// <summary>Feature trial has expired</summary>
    Expired,
    /// <summary>Organization not licensed for this feature and no trial entitlement found</summary>
    Unlicensed
}

/// <summary>
/// Access checks used by the UI; the expired and unlicensed states are reported separately so the
/// UI can tell a lapsed trial from a missing licence.
/// </summary>
public interface IAccessControlService
{
    /// <summary>
    /// Staff status is exposed here alongside the feature checks.
    /// </summary>
    bool IsZenlavoStaff { get; }
    bool IsAuthenticated { get; }
    string CurrentUserName { get; }
    string CurrentUserEmail { get; }
    string CurrentOrganizationName { get; }

    /// <summary>Full enforcement info for all features (feature_code, is_trial, trial_expiry).</summary>
    IReadOnlyList<FeatureEnforcementInfo> FeatureEnforcement { get; }

    /// <summary>Check if user has access to a specific top-level feature.</summary>
    bool HasFeature(string featureCode);

    /// <summary>Check if user has access to a specific sub-feature.</summary>
    bool HasSubFeature(string subFeatureCode);

    /// <summary>Get all accessible top-level feature codes.</summary>
    IReadOnlyList<string> GetAllFeatures();

    /// <summary>Get all accessible sub-feature codes.</summary>
    IReadOnlyList<string> GetAllSubFeatures();

    /// <summary>Check if a feature is blocked because of an expired trial.</summary>
    bool IsFeatureExpired(string featureCode);

    /// <summary>Check if a sub-feature is blocked because of an expired trial.</summary>
    bool IsSubFeatureExpired(string subFeatureCode);

    /// <summary>Get the enforcement status of a feature for UI display.</summary>
    FeatureAccessStatus GetFeatureStatus(string featureCode);
}
