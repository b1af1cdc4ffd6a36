using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Boost.App.Core.Models;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// Builds the scripts a <c>PortalSessionSeeder</c> injects into the portal origin.
    /// Pure string construction, with no WPF and no WebView2.
    /// </summary>
    internal static class AuthInjectionScript
    {
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Removes the same four keys that Seed writes, so clearing leaves no entitlement or
        /// session data behind.
        /// </summary>
        public const string Clear =
            "localStorage.removeItem('authToken');" +
            "localStorage.removeItem('user');" +
            "localStorage.removeItem('sessionId');" +
            "localStorage.removeItem('featureEnforcement');";

        /// <summary>
        /// Seeds the portal session — token, camelCased user, and optionally the
        /// features the embedded session is entitled to — but only while the portal
        /// is still on <paramref name="expectedOrigin"/>, the origin this script
        /// was built for. The guard makes a script that outlived the page a no-op.
        /// </summary>
        public static string Seed(
            string expectedOrigin,
            string token,
            UserInfo user,
            IReadOnlyList<string> features,
            IReadOnlyList<string> subFeatures,
            IReadOnlyList<string> expiredFeatures,
            IReadOnlyList<TrialEntitlementInfo> trialFeatures,
            IReadOnlyList<TrialEntitlementInfo> trialSubFeatures,
            IReadOnlyList<FeatureEnforcementInfo> enforcement,
            long? sessionId)
        {
            // Only these fields reach page storage; any other members of the user model are never
            // serialised into the script.
            var sanitizedUser = new
            {
                user.Id,
                userName = user.FullName,
                displayName = user.FullName,
                email = user.Email,
                user.IsZenlavoStaff,
                features = features.ToArray(),
                subFeatures = subFeatures.ToArray(),
                trialFeatures = trialFeatures.ToArray(),
                trialSubFeatures = trialSubFeatures.ToArray(),
                expiredFeatures = expiredFeatures.ToArray()
            };
            // Invariant culture keeps the digits free of locale-specific grouping; a null session
            // id removes any stale one instead of leaving it.
            var sessionAssignment = sessionId is { } id
                ? $"localStorage.setItem('sessionId', {Literal(id.ToString(CultureInfo.InvariantCulture))});"
                : "localStorage.removeItem('sessionId');";
            var set =
                $"localStorage.setItem('authToken', {Literal(token)});" +
                $"localStorage.setItem('user', {Literal(JsonSerializer.Serialize(sanitizedUser, Json))});" +
                $"localStorage.setItem('featureEnforcement', {Literal(JsonSerializer.Serialize(enforcement, Json))});" +
                sessionAssignment;

            // Every value is inserted through Literal, so quotes or line breaks in a token or name
            // cannot end the JS string early.
            return $"if (location.origin === {Literal(expectedOrigin)}) {{ {set} }}";
        }

        /// <summary>
        /// Encodes a value as a JS/JSON string literal.
        /// </summary>
        private static string Literal(string value) =>
            JsonSerializer.Serialize(value);
    }
}
