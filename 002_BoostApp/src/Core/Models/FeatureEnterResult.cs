/*
 * Carries the outcome of a feature entry request: whether it was allowed, the user counts, an
 * error message and a network-error flag. Alongside it sits an exception type for an unavailable
 * auth server.
 */
namespace Boost.App.Core.Models;

public class FeatureEnterResult
{
    public bool Allowed { get; init; }

    public string ErrorMessage { get; init; } = string.Empty;

    public int MaxUsers { get; init; }

    public int CurrentUsers { get; init; }

    /// <summary>
    /// FeatureCode is the only member that can be set after construction.
    /// </summary>
    public string FeatureCode { get; set; } = string.Empty;

    public bool IsNetworkError { get; init; }
}

public class AuthServerUnavailableException : Exception
{
    public AuthServerUnavailableException(string message) : base(message) { }
}
