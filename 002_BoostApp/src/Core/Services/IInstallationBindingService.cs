namespace Boost.App.Core.Services;

/// <summary>
/// Manages the cryptographically-signed installation binding token.
/// The binding determines which organization owns the local Access database.
/// After provisioning, the database can no longer be opened by another
/// organization's token, and token updates are blocked at the API level.
/// </summary>
public interface IInstallationBindingService
{
    /// <summary>
    /// Whether the database has been provisioned (has a valid binding token).
    /// </summary>
    bool IsProvisioned { get; }

    /// <summary>
    /// The organization ID the database is bound to, or null if not provisioned.
    /// </summary>
    long? BoundOrgId { get; }

    /// <summary>
    /// The organization name the database is bound to, or null if not provisioned.
    /// </summary>
    string? BoundOrgName { get; }

    /// <summary>
    /// Validate the binding token against the current call-level token.
    /// Should be called before every API request that touches the database.
    /// </summary>
    Task<bool> ValidateBindingAsync();

    /// <summary>
    /// Provision the database by storing a signed binding token.
    /// Called once after a successful login when the database has no binding.
    /// </summary>
    Task ProvisionAsync(long orgId, string orgName);

    /// <summary>
    /// Check whether the given org ID matches the current binding.
    /// </summary>
    bool IsOrgMatch(long orgId);
}
