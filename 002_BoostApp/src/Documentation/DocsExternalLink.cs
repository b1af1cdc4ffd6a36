namespace Boost.App.Documentation;

/// <summary>Which links from a documentation page may open outside Boost: web and mail addresses only.</summary>
public static class DocsExternalLink
{
    public static bool TryGetLaunchTarget(string uri, out string target)
    {
        target = string.Empty;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            || parsed.Scheme is not ("https" or "http" or "mailto")
            || (parsed.Scheme != "mailto" && string.IsNullOrEmpty(parsed.Host)))
            return false;
        target = parsed.AbsoluteUri;
        return true;
    }
}
