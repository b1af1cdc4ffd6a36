namespace Boost.App.Core.Interfaces;

/// <summary>
/// Reads an organization's active starting service code. Concrete
/// implementations live in infrastructure projects (WPF) so the
/// segregation-gate dialog remains host-agnostic.
/// </summary>
public interface IStartingServiceCodeReader
{
    /// <summary>
    /// Null means no active starting service code could be read for the organization.
    /// </summary>
    Task<int?> ReadAsync();
}
