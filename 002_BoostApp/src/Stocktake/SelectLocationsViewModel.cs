using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;

namespace Boost.App.Stocktake
{
    /// <summary>
    /// Sent to POST /stocktake/api/stocktake-sessions.
    /// </summary>
    public class CreateStocktakeRequest
    {
        /// <summary>
        /// User-supplied name for the stocktake session.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Free-text description.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Filter criteria captured from the submit form dropdowns.
        /// </summary>
        public StocktakeFilterCriteriaApi FilterCriteria { get; set; } = new();

        /// <summary>
        /// Eligible items (may be empty).
        /// </summary>
        public List<object> Items { get; set; } = new();

        /// <summary>
        /// Whether location tracking is enforced.
        /// </summary>
        public bool LocationEnforcement { get; set; }

        /// <summary>
        /// Whether location assignment is enabled.
        /// </summary>
        public bool AssignLocations { get; set; }

        /// <summary>
        /// Roll count tolerance percent (0–100).
        /// </summary>
        public decimal RollTolerance { get; set; }

        /// <summary>
        /// Item count tolerance percent (0–100).
        /// </summary>
        public decimal ItemTolerance { get; set; }

        /// <summary>
        /// Whether to verify locations are empty before processing uploads.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("verifyEmptyLocations")]
        public bool VerifyEmptyLocations { get; set; }

        /// <summary>
        /// Selected location codes for scope-based insert.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("scopeLocations")]
        public List<string>? ScopeLocations { get; set; }

        /// <summary>
        /// Staff ID of the user who started the stocktake.
        /// </summary>
        public long StartedByUserId { get; set; }

        /// <summary>
        /// UTC start timestamp captured when the stocktake was submitted.
        /// </summary>
        public DateTime? StartDate { get; set; }
    }

    /// <summary>
    /// Sent to PUT /stocktake/api/stocktake-sessions/{sessionId}.
    /// </summary>
    public class UpdateStocktakeSessionRequest
    {
        /// <summary>
        /// Whether location tracking is enforced.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("locationEnforcement")]
        public bool LocationEnforcement { get; set; }

        /// <summary>
        /// Whether location assignment is enabled.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("assignLocations")]
        public bool AssignLocations { get; set; }

        /// <summary>
        /// Roll count tolerance percent (0–100).
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("rollTolerance")]
        public decimal RollTolerance { get; set; }

        /// <summary>
        /// Item count tolerance percent (0–100).
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("itemTolerance")]
        public decimal ItemTolerance { get; set; }

        /// <summary>
        /// Whether to verify locations are empty before processing uploads.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("verifyEmptyLocations")]
        public bool VerifyEmptyLocations { get; set; }

        /// <summary>
        /// Selected location codes for scope-based insert.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("scopeLocations")]
        public List<string>? ScopeLocations { get; set; }

        /// <summary>
        /// Filter criteria captured from the submit form dropdowns.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("filterCriteria")]
        public StocktakeFilterCriteriaApi FilterCriteria { get; set; } = new();
    }

    /// <summary>
    /// Filter criteria DTO sent to the API.
    /// </summary>
    public class StocktakeFilterCriteriaApi
    {
        /// <summary>
        /// Selected location codes or prefixes, or null when all are included.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("locations")]
        public List<string>? Locations { get; set; }

        /// <summary>
        /// Selected product type codes, or null/empty when all product types are included.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("productTypes")]
        public List<string>? ProductTypes { get; set; }

        /// <summary>
        /// Selected store identifiers, or null when all stores are included.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("stores")]
        public List<int>? Stores { get; set; }

        /// <summary>
        /// Converts to the internal domain record.
        /// </summary>
        public StocktakeFilterCriteria ToFilterCriteria()
        {
            // A null or empty product-type list means every product type is included, so
            // AllProductCodesSelected is derived from that list. For example, both null and []
            // give an empty ProductCodes list with the flag set to true, while ["CPT"] gives the
            // flag false. The flag is what tells the two cases apart once the list has been
            // normalised, so it must be read from ProductTypes rather than from the normalised
            // ProductCodes. Locations and Stores are replaced with empty lists instead of null,
            // which means the domain record never carries null collections. That normalisation
            // also removes the null-versus-empty distinction for those two lists, because this
            // record has no flag to preserve it.
            return new StocktakeFilterCriteria
            {
                Locations = Locations ?? new List<string>(),
                ProductCodes = ProductTypes ?? new List<string>(),
                StoreIds = Stores ?? new List<int>(),
                AllProductCodesSelected = ProductTypes == null || ProductTypes.Count == 0,
            };
        }
    }

    /// <summary>
    /// Admin settings data from the cloud.
    /// </summary>
    public class StocktakeOrgSettingsData
    {
        /// <summary>
        /// First-tier location label.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("locationTier1Label")]
        public string LocationTier1Label { get; set; }

        /// <summary>
        /// Second-tier location label.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("locationTier2Label")]
        public string LocationTier2Label { get; set; }

        /// <summary>
        /// Default roll tolerance percent.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("defaultRollTolerance")]
        public decimal? DefaultRollTolerance { get; set; }

        /// <summary>
        /// Default item tolerance percent.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("defaultItemTolerance")]
        public decimal? DefaultItemTolerance { get; set; }

        /// <summary>
        /// Whether stores are separate premises.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("storesAreSeparatePremises")]
        public bool StoresAreSeparatePremises { get; set; }

        /// <summary>
        /// Starting service code for resolution processing.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("startingServiceCode")]
        public int? StartingServiceCode { get; set; }

        /// <summary>
        /// Per-row resolution defaults, or null when none are set.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("resolutionDefaults")]
        public ResolutionDefaultsData? ResolutionDefaults { get; set; }
    }

    /// <summary>
    /// Per-row resolution default values persisted on the organization settings entity.
    /// AdjustmentDateRule is "Today" or "Journal".
    /// </summary>
    public class ResolutionDefaultsData
    {
        /// <summary>
        /// Adjustment type SeqNum used for quantity increase rows.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("qtyIncreaseAdjTypeSeqNum")]
        public int? QtyIncreaseAdjTypeSeqNum { get; set; }

        /// <summary>
        /// Adjustment type SeqNum used for quantity reduction rows.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("qtyReductionAdjTypeSeqNum")]
        public int? QtyReductionAdjTypeSeqNum { get; set; }

        /// <summary>
        /// Adjustment type SeqNum used for Write-Off rows.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("writeOffAdjTypeSeqNum")]
        public int? WriteOffAdjTypeSeqNum { get; set; }

        /// <summary>
        /// Adjustment-date rule applied at commit: "Today" or "Journal".
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("adjustmentDateRule")]
        public string? AdjustmentDateRule { get; set; }

        /// <summary>
        /// Clones the resolution defaults record for edit-buffer independence.
        /// </summary>
        public ResolutionDefaultsData Clone()
        {
            // MemberwiseClone makes a shallow copy, which is enough here only because every field
            // is a nullable int or an immutable string. Editing the clone leaves the original
            // untouched, so an edit buffer can be compared against the loaded values with
            // ValueEquals to detect changes. If a reference-type field is ever added, the clone
            // and the original would share it and this guarantee would no longer hold.
            return (ResolutionDefaultsData)MemberwiseClone();
        }

        /// <summary>
        /// Value-equality check; the date rule is compared case-insensitively and null is never equal.
        /// </summary>
        public bool ValueEquals(ResolutionDefaultsData? other)
        {
            // A missing counterpart always counts as different, even when every field on this
            // instance is null. A caller comparing against settings that have not loaded yet will
            // therefore see a change.
            if (other is null)
            {
                // Returning false when other is null keeps the method from dereferencing it, and
                // means a null comparison is reported as a change rather than throwing.
                return false;
            }

            // The three adjustment-type sequence numbers are nullable ints, so two nulls compare
            // equal and a null never equals a value. The date rule is compared ignoring case, so
            // "today" and "Today" count as unchanged and do not mark the buffer dirty. Any new
            // field must be added here as well, or edits to it will go unnoticed.
            return QtyIncreaseAdjTypeSeqNum == other.QtyIncreaseAdjTypeSeqNum
                && QtyReductionAdjTypeSeqNum == other.QtyReductionAdjTypeSeqNum
                && WriteOffAdjTypeSeqNum == other.WriteOffAdjTypeSeqNum
                && string.Equals(AdjustmentDateRule, other.AdjustmentDateRule, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Request to update organization settings.
    /// </summary>
    public class UpdateOrgSettingsRequest
    {
        /// <summary>
        /// First-tier location label.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("locationTier1Label")]
        public string? LocationTier1Label { get; set; }

        /// <summary>
        /// Second-tier location label.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("locationTier2Label")]
        public string? LocationTier2Label { get; set; }

        /// <summary>
        /// Default roll tolerance percent.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("defaultRollTolerance")]
        public decimal? DefaultRollTolerance { get; set; }

        /// <summary>
        /// Default item tolerance percent.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("defaultItemTolerance")]
        public decimal? DefaultItemTolerance { get; set; }

        /// <summary>
        /// Whether stores are separate premises.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("storesAreSeparatePremises")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public bool? StoresAreSeparatePremises { get; set; }

        /// <summary>
        /// Per-row resolution defaults; omitted when null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("resolutionDefaults")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public ResolutionDefaultsData? ResolutionDefaults { get; set; }
    }

    /// <summary>
    /// Request to update the organization's starting service code.
    /// </summary>
    public class UpdateStartingServiceCodeRequest
    {
        /// <summary>
        /// Starting service code for resolution processing.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("startingServiceCode")]
        public int StartingServiceCode { get; set; }
    }

    /// <summary>
    /// Response from /stocktake/api/admin/Locations endpoint.
    /// </summary>
    public class AdminLocationsResponse
    {
        /// <summary>
        /// Organization settings including tier labels.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("settings")]
        public StocktakeOrgSettingsData Settings { get; set; } = new();

        /// <summary>
        /// Total count of master locations.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("totalLocations")]
        public int TotalLocations { get; set; }

        /// <summary>
        /// List of all master locations (empty if none uploaded).
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("locations")]
        public List<MasterLocationData> Locations { get; set; } = new();
    }

    /// <summary>
    /// Request to add master locations.
    /// </summary>
    public class AddMasterLocationsRequest
    {
        /// <summary>
        /// Parsed location data.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("locations")]
        public List<MasterLocationData> Locations { get; set; } = new();

        /// <summary>
        /// When true, replaces all existing locations. When false, appends.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("replaceAll")]
        public bool ReplaceAll { get; set; }
    }

    /// <summary>
    /// Typed result from a cloud POST /stocktake/api/stocktake-sessions request.
    /// </summary>
    public class CloudSessionResult
    {
        /// <summary>
        /// Whether the session was created successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The created session identifier (only set on success).
        /// </summary>
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// Error code from the API (e.g. DUPLICATE_CRITERIA, DUPLICATE_NAME, ACTIVE_SESSION_EXISTS).
        /// </summary>
        public string? ErrorCode { get; init; }

        /// <summary>
        /// Operator-facing error message. Empty on a clean success.
        /// </summary>
        public string ErrorMessage { get; init; } = string.Empty;

        /// <summary>
        /// Raw server message prior to any prefix the client composes onto
        /// <see cref="ErrorMessage"/>.
        /// </summary>
        public string? RawMessage { get; init; }

        /// <summary>
        /// Optional structured payload from the server response. Callers can deserialize to
        /// their own typed shape.
        /// </summary>
        public JsonElement? AdditionalInfo { get; init; }

        /// <summary>
        /// Location enforcement failure details, when the server reports one.
        /// </summary>
        public LocationEnforcementFailure? EnforcementFailure { get; init; }
    }
}
