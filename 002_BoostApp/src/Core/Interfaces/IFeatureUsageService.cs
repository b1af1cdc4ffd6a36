using System.Collections.Generic;
using Boost.App.Core.Models;

namespace Boost.App.Core.Interfaces;

/// <summary>
/// Service that tracks active feature usage per user and enforces concurrent limits.
/// Each top-level feature has a configurable concurrent limit (default 3).
/// A limit of 0 means unlimited. A limit of 1 means only one user at a time.
/// </summary>
public interface IFeatureUsageService
{
    /// <summary>
    /// The feature code the user is currently inside, or null if not in any feature.
    /// </summary>
    string? CurrentFeature { get; }

    /// <summary>
    /// Attempts to enter a feature. Returns Allowed or AtCapacity.
    /// Handles re-entry: if the user already has an active usage row, updates it in place.
    /// </summary>
    /// <param name="featureCode">The top-level feature code (e.g. "REPORTS")</param>
    Task<FeatureEnterResult> EnterFeatureAsync(string featureCode);

    /// <summary>
    /// Marks the user as having left a specific feature.
    /// </summary>
    /// <param name="featureCode">The top-level feature code to exit</param>
    Task ExitFeatureAsync(string featureCode);

    /// <summary>
    /// Marks the user as having left all features they are currently in.
    /// Also clears the local cache of usage history.
    /// </summary>
    Task ExitAllFeaturesAsync();

    /// <summary>
    /// Returns the enforcement type for a feature code ("license" or "trial"),
    /// or null if the feature is unknown.
    /// </summary>
    string GetEnforcementType(string featureCode);

    /// <summary>
    /// Updates the internal enforcement map from login response data.
    /// </summary>
    void UpdateEnforcement(List<FeatureEnforcementInfo> enforcement);

    /// <summary>
    /// Clears all cached usage data.
    /// </summary>
    void Clear();
}
