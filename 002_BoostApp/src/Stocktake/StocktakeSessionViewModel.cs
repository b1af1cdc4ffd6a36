/*
 * Turns a session's filter criteria and options into the create and update request payloads sent
 * to the API, and works out whether Start is ready. Both request builders share the filter mapping
 * and the same scope-location rule, so the two payloads stay consistent. Readiness comes either
 * from the configuration's starting service code or from a failed probe, and carries the message
 * shown to the operator.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
#pragma warning disable ENT0003

namespace Boost.App.Stocktake;

public static class StocktakeSessionRequestFactory
{
    public static StocktakeFilterCriteriaApi BuildFilterCriteriaApi(StocktakeFilterCriteria criteria)
    {
        // When AllProductCodesSelected is set, ProductTypes is sent as an empty list rather than
        // the individual codes; locations and stores pass through unchanged.
        return new StocktakeFilterCriteriaApi
        {
            Locations = criteria.Locations,
            ProductTypes = criteria.AllProductCodesSelected ? [] : criteria.ProductCodes,
            Stores = criteria.StoreIds
        };
    }

    public static CreateStocktakeRequest BuildCreateRequest(
        StocktakeSessionRequest request,
        long userId,
        DateTime utcNow)
    {
        // ScopeLocations is null when VerifyEmptyLocations is off, and an empty list when it is on
        // but no scope locations were given. Items always starts empty, and StartDate takes the
        // utcNow passed in.
        return new CreateStocktakeRequest
        {
            Name = request.Name,
            LocationEnforcement = request.Options.LocationEnforcement,
            AssignLocations = request.Options.AssignLocations,
            RollTolerance = request.Options.RollTolerance,
            ItemTolerance = request.Options.ItemTolerance,
            VerifyEmptyLocations = request.Options.VerifyEmptyLocations,
            ScopeLocations = request.Options.VerifyEmptyLocations ? request.Options.ScopeLocations ?? [] : null,
            FilterCriteria = BuildFilterCriteriaApi(request.FilterCriteria),
            StartedByUserId = userId,
            StartDate = utcNow,
            Items = []
        };
    }

    /// <summary>
    /// Carries the same option fields and filter mapping as the create request, but has no name,
    /// user, start date or items.
    /// </summary>
    public static UpdateStocktakeSessionRequest BuildUpdateRequest(
        StocktakeFilterCriteria filterCriteria,
        StocktakeSessionOptions options)
    {
        return new UpdateStocktakeSessionRequest
        {
            LocationEnforcement = options.LocationEnforcement,
            AssignLocations = options.AssignLocations,
            RollTolerance = options.RollTolerance,
            ItemTolerance = options.ItemTolerance,
            VerifyEmptyLocations = options.VerifyEmptyLocations,
            ScopeLocations = options.VerifyEmptyLocations ? options.ScopeLocations ?? [] : null,
            FilterCriteria = BuildFilterCriteriaApi(filterCriteria)
        };
    }
}

/// <summary>
/// Why Start is disabled: either the starting service code is missing, or the
/// probe that reads it could not complete.
/// </summary>
public sealed class StocktakeStartReadiness
{
    /// <summary>
    /// Reason reported whenever the starting service code is null, empty or whitespace.
    /// </summary>
    private const string NotConfiguredMessage =
        "The starting service code could not be read from the ZENLAVO database. Contact support for assistance.";

    /// <summary>The configuration stores a starting service code.</summary>
    public bool ServiceCodeConfigured { get; init; }

    /// <summary>The probe could not complete.</summary>
    public bool ProbeFailed { get; init; }

    /// <summary>Operator-facing reason; <see langword="null" /> when Start may proceed.</summary>
    public string? Reason { get; init; }

    public static StocktakeStartReadiness FromConfiguration(StocktakeConfiguration configuration)
    {
        // A whitespace-only code such as "  " counts as not configured, so Reason gets the fixed
        // message.
        bool configured = !string.IsNullOrWhiteSpace(configuration.StartingServiceCode);
        return new StocktakeStartReadiness
        {
            ServiceCodeConfigured = configured,
            Reason = configured ? null : NotConfiguredMessage
        };
    }

    /// <summary>The probe could not complete; the operator cannot fix that.</summary>
    public static StocktakeStartReadiness FromFailure(string reason) => new()
    {
        ProbeFailed = true,
        Reason = reason
    };
}
#pragma warning restore ENT0003
