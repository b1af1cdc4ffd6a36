namespace Boost.Deployment;

/// <summary>The store layout under the shared root: <c>&lt;root&gt;/app/&lt;version&gt;/</c>.</summary>
public static class DeployPaths
{
    public const string AppFolderName = "app";

    public static string AppDir(string rootPath) => Path.Combine(rootPath, AppFolderName);
}
