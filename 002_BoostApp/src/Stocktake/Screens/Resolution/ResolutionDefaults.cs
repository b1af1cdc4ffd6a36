using System.Collections.Generic;
using System.Linq;

namespace Boost.App.Stocktake.Screens.Resolution;

public sealed record ResolutionDefaultsContext(
    ResolutionDefaults Defaults,
    IReadOnlySet<int> AvailableTypeSeqNums);

public sealed class ResolutionDefaultsProvider : IResolutionDefaultsProvider
{
    private IStocktakeService _service;
    private Boost.App.Core.Interfaces.IOrganizationApiClient _orgApiClient;
    private Boost.App.Core.Services.IAuthenticationService _authService;

    public ResolutionDefaultsProvider(IStocktakeService service, Boost.App.Core.Interfaces.IOrganizationApiClient orgApiClient, Boost.App.Core.Services.IAuthenticationService authService)
    {
        _service = service;
        _orgApiClient = orgApiClient;
        _authService = authService;
    }

    public async System.Threading.Tasks.Task<ResolutionDefaultsContext?> LoadAsync()
    {
        // Without the ZENLAVO API there is nothing to submit to, so no context is returned at all.
        if (!_authService.HasZenlavoApi) return null;

        try
        {
            // Live settings first; the cached copy is used only when the live call returns null,
            // not when it throws.
            var org = await _service.GetOrgSettingsAsync() ?? await _service.GetCachedOrgSettingsAsync();
            var defaults = ResolutionDefaults.FromData(org?.ResolutionDefaults);
            // Only adjustment types whose Type is "Quantity" (any case) are kept, so callers can
            // check a chosen SeqNum against this set.
            var qtyAdjustmentTypeIds = (await _orgApiClient.GetAdjustmentTypesAsync())
                .Where(t => t.Type.Equals("Quantity", System.StringComparison.OrdinalIgnoreCase))
                .Select(t => t.SeqNum)
                .ToHashSet();
            return new ResolutionDefaultsContext(defaults, qtyAdjustmentTypeIds);
        }
        catch (System.Exception ex)
        {
            // Any failure in settings or adjustment-type loading is logged and reported as null,
            // the same result as having no ZENLAVO API.
            Boost.App.Core.Logging.AppLog.Error("Stocktake resolution: defaults could not be loaded", ex);
            return null;
        }
    }
}
