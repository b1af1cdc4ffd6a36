/*
 * Masks secrets in log text by running four regex replacements in a fixed order. They cover JSON
 * properties whose name contains a secret-like word, key=value pairs, Bearer/Basic values, and
 * bare dot-separated tokens starting with eyJ. RedactBody adds a length cap on top of Redact.
 */
using System.Text.RegularExpressions;

namespace Boost.App.Core.Logging;

public static partial class LogRedactor
{
    public const string Mask = "***REDACTED***";

    private const int MaxBodyLength = 4000;

    /// <summary>
    /// Group 1 keeps the quoted name, colon and spacing, and group 2 (a quoted string, null or
    /// digits) is replaced. So {"apiKey": 123} becomes {"apiKey": "***REDACTED***"}.
    /// </summary>
    [GeneratedRegex("(\"[^\"]*(?:password|passwd|token|secret|apikey|api_key|authorization|credential)[^\"]*\"\\s*:\\s*)(\"[^\"]*\"|null|\\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex JsonSecret();

    /// <summary>
    /// The value runs up to a semicolon, ampersand, line break or quote. So "pwd = abc;Server=x"
    /// becomes "pwd=***REDACTED***;Server=x", with the spaces around = dropped.
    /// </summary>
    [GeneratedRegex("\\b(password|pwd|api[-_ ]?key|apikey|token|secret)\\s*=\\s*[^;&\\r\\n\"]*", RegexOptions.IgnoreCase)]
    private static partial Regex KeyValueSecret();

    [GeneratedRegex("\\b(Bearer|Basic)\\s+[A-Za-z0-9\\-._~+/=]+", RegexOptions.IgnoreCase)]
    private static partial Regex AuthHeader();

    [GeneratedRegex("\\beyJ[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]*")]
    private static partial Regex BareJwt();

    public static string Redact(string text)
    {
        // Null and empty input both return an empty string, never null.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        string result = JsonSecret().Replace(text, m => m.Groups[1].Value + "\"" + Mask + "\"");
        result = KeyValueSecret().Replace(result, m => m.Groups[1].Value + "=" + Mask);
        result = AuthHeader().Replace(result, m => m.Groups[1].Value + " " + Mask);
        result = BareJwt().Replace(result, Mask);
        return result;
    }

    public static string RedactBody(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return "(empty)";
        }

        string redacted = Redact(body);
        // The cap is applied after redaction, so the count is of redacted text. A 5000-character
        // result keeps its first 4000 characters plus "... [truncated, 5000 chars total]".
        return redacted.Length > 4000
            ? redacted.Substring(0, MaxBodyLength) + "... [truncated, " + redacted.Length + " chars total]"
            : redacted;
    }
}
