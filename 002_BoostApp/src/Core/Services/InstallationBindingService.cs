using System.Security.Cryptography;
using System.Text;
using Boost.App.Core.Data;
using Microsoft.EntityFrameworkCore;

namespace Boost.App.Core.Services;

/// <summary>
/// Binds this Boost database to one organisation. The binding is three <c>BoostOptions</c> rows:
/// the organisation's id and name and an HMAC-SHA256 of both, keyed with this installation's
/// <c>boost.key</c>, so a binding edited in the database without the key no longer validates.
/// </summary>
public sealed class InstallationBindingService : IInstallationBindingService
{
    private const string OrgIdParameter = "BindingOrgId";
    private const string OrgNameParameter = "BindingOrgName";
    private const string HmacParameter = "BindingHmac";
    private const int MaxValueLength = 64;

    private readonly IBoostDbContext _db;

    public InstallationBindingService(IBoostDbContext db) => _db = db;

    public bool IsProvisioned => BoundOrgId is not null;

    public long? BoundOrgId { get; private set; }

    public string? BoundOrgName { get; private set; }

    /// <summary>
    /// True when the database is not bound yet (the first login binds it) or its binding carries a
    /// valid signature; false when the binding is incomplete or its signature does not match.
    /// </summary>
    public async Task<bool> ValidateBindingAsync()
    {
        BoundOrgId = null;
        BoundOrgName = null;
        var rows = await BindingRows().ToListAsync();
        string? Value(string parameter) => rows.LastOrDefault(r => r.Parameter == parameter)?.Value;
        string? orgId = Value(OrgIdParameter), orgName = Value(OrgNameParameter), hmac = Value(HmacParameter);

        if (orgId is null && orgName is null && hmac is null)
            return true;
        if (orgId is null || orgName is null || hmac is null || !long.TryParse(orgId, out var id))
            return false;

        byte[] stored;
        try { stored = Convert.FromHexString(hmac); }
        catch (FormatException) { return false; }
        if (!CryptographicOperations.FixedTimeEquals(stored, Sign(id, orgName)))
            return false;

        BoundOrgId = id;
        BoundOrgName = orgName;
        return true;
    }

    public async Task ProvisionAsync(long orgId, string orgName)
    {
        if (IsProvisioned)
            throw new InvalidOperationException($"This Boost database is already bound to {BoundOrgName}.");

        var name = orgName.Length > MaxValueLength ? orgName[..MaxValueLength] : orgName;
        var options = _db.BoostOptions!;
        options.RemoveRange(await BindingRows().ToListAsync());
        options.AddRange(
            new BoostOption { Parameter = OrgIdParameter, Value = orgId.ToString() },
            new BoostOption { Parameter = OrgNameParameter, Value = name },
            new BoostOption { Parameter = HmacParameter, Value = Convert.ToHexStringLower(Sign(orgId, name)) });
        await _db.SaveChangesAsync();

        BoundOrgId = orgId;
        BoundOrgName = name;
    }

    public bool IsOrgMatch(long orgId) => BoundOrgId == orgId;

    private IQueryable<BoostOption> BindingRows() =>
        _db.BoostOptions!.Where(o => o.Parameter == OrgIdParameter || o.Parameter == OrgNameParameter || o.Parameter == HmacParameter);

    private static byte[] Sign(long orgId, string orgName) =>
        HMACSHA256.HashData(EncryptionManager.GetEncryptionKey(), Encoding.UTF8.GetBytes($"{orgId}|{orgName}"));
}
