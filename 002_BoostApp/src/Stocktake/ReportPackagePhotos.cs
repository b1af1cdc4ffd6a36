using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

/// <summary>
/// Photo and note bundle returned by /api/tech/sessions/{id}/report-package-photos.
/// </summary>
public class ReportPackagePhotos
{
    [JsonPropertyName("items")]
    public List<ReportPackageItemPhotos> Items { get; set; } = new();
}
