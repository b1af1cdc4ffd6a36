using System.Text.Json;
using System.Text.RegularExpressions;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// Security and parsing decisions for messages the loaded portal page posts to the desktop.
    /// </summary>
    internal static partial class PortalWebMessages
    {
        /// <summary>
        /// Message type posted by the page when its login is no longer valid.
        /// </summary>
        public const string AuthExpired = "auth_expired";
        private const string FeatureOpenType = "feature_open";

        /// <summary>
        /// WebMessageReceived cannot tell iframes apart: the source is only the top-level document URI.
        /// </summary>
        public static bool IsFromOrigin(string? source, string expectedOrigin)
        {
            // Relative or unparsable sources fail here, so a missing or malformed source is never
            // treated as matching.
            if (string.IsNullOrEmpty(source) || !Uri.TryCreate(source, UriKind.Absolute, out var uri))
                return false;

            // Authority comparison is case-insensitive and ignores the path and query.
            return string.Equals(uri.GetLeftPart(UriPartial.Authority), expectedOrigin, StringComparison.OrdinalIgnoreCase);
        }

        /// <returns>True only for a well-formed open request; malformed input is dropped silently.</returns>
        public static bool TryParseFeatureOpen(
            string? message,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? featureCode,
            out string? subFeatureCode)
        {
            featureCode = null;
            subFeatureCode = null;

            // Cheap reject for the common non-JSON message before paying for a parse.
            if (string.IsNullOrEmpty(message) || message[0] != '{')
                return false;

            try
            {
                using var doc = JsonDocument.Parse(message, JsonOptions);
                var root = doc.RootElement;

                // Only an object whose "type" is exactly the string "feature_open" counts; a
                // numeric or differently cased type is rejected.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("type", out var type)
                    || type.ValueKind != JsonValueKind.String
                    || type.GetString() != FeatureOpenType)
                {
                    return false;
                }

                // The feature code is required and must match the code pattern.
                var feature = ReadCode(root, "featureCode");
                if (feature == null)
                    return false;

                // A present subFeatureCode must itself be valid; absent or explicit null means "none".
                string? sub = null;
                // A subFeatureCode that is present but of the wrong type or pattern rejects the
                // whole message rather than being dropped.
                if (root.TryGetProperty("subFeatureCode", out var subElement)
                    && subElement.ValueKind != JsonValueKind.Null)
                {
                    sub = ReadCode(root, "subFeatureCode");
                    if (sub == null)
                        return false;
                }

                featureCode = feature;
                subFeatureCode = sub;
                return true;
            }
            catch (JsonException)
            {
                // Malformed JSON and messages deeper than MaxDepth both end here as a plain
                // rejection.
                return false;
            }
        }

        private static string? ReadCode(JsonElement root, string property)
        {
            if (!root.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
                return null;

            var s = value.GetString();
            // Uppercase letters, digits and dots, 1 to 100 characters: "AB.1" passes, "ab" or an
            // empty string fails.
            return s != null && CodePattern().IsMatch(s) ? s : null;
        }

        // Valid feature codes; anything outside is noise.
        [GeneratedRegex(@"^[A-Z0-9.]{1,100}$")]
        private static partial Regex CodePattern();

        /// <summary>
        /// A message nested more than 4 levels deep makes Parse throw JsonException.
        /// </summary>
        private static readonly JsonDocumentOptions JsonOptions = new JsonDocumentOptions
        {
            // Shallow depth keeps a crafted message from spending the UI thread on parser recursion.
            MaxDepth = 4
        };
    }
}
