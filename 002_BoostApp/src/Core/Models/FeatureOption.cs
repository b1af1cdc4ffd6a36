namespace Boost.App.Core.Models;

/// <summary>
/// Represents a feature option.
/// </summary>
public record FeatureOption(string DisplayName, string FeatureCode, string SubFeatureCode)
{
    /// <summary>
    /// Combo boxes and lists show the display name.
    /// </summary>
    public override string ToString() => DisplayName;
}
