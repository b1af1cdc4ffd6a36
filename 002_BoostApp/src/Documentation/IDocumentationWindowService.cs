/*
 * Declares opening the documentation window, optionally at a help key.
 */
namespace Boost.App.Documentation;

public interface IDocumentationWindowService
{
    void Open(string? helpKey = null);
    void Close();
}
