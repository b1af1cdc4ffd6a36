using Boost.App.Core.Data;

namespace Boost.App.Reports.EnterpriseManager;

/// <summary>
/// Directory of users; the User value is the key used for upsert and delete.
/// </summary>
public interface IEmUserDirectoryRepository
{
    /// <summary>All directory entries, ordered for display (Export flag desc, then User).</summary>
    Task<List<EmUserDirectory>> GetAllAsync();

    /// <summary>Insert or update a row (keyed on User). Sets LastSeen = now.</summary>
    Task UpsertAsync(EmUserDirectory entry);

    /// <summary>Remove rows whose User is in the given collection.</summary>
    Task DeleteAsync(IReadOnlyCollection<string> users);
}
