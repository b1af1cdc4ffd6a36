/*
 * Builds three Excel report workbooks from a completed stocktake session held in the cloud, and
 * moves the finished folder to and from blob storage as a zip. GenerateAsync first fetches items,
 * resolutions, skipped items and the photo list, then downloads the photos with limited
 * concurrency and swaps raw store numbers for display codes. From that data it builds starting,
 * found, ending, comparison and package-check rows, and writes every workbook through the
 * background delegate. Static helpers sort each resolution into committed, manual,
 * move-without-adjustment or landed move destination, and those answers drive both the projection
 * and each sheet's filter. UploadPackageAsync and DownloadPackageAsync each work through a
 * uniquely named temp zip, which is deleted in a finally block.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using ClosedXML.Excel;
using System.IO;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;

namespace Boost.App.Stocktake.Reporting;

/// <summary>
/// Generates the three Stocktake xlsx report workbooks from a committed cloud session.
/// Data is read through <see cref="IStocktakeCloudApiClient"/>. Also zips, uploads and
/// downloads the finished report package.
/// </summary>
public class StocktakeReportPackageService(
    IStocktakeCloudApiClient cloudApi,
    IStocktakeService stocktakeService,
    Func<string, CancellationToken, Task<byte[]>>? downloadBytes = null,
    TimeSpan? photoDownloadTimeout = null,
    Func<Action, Task>? runInBackground = null)
{
    /// <summary>How many photo files to download at once.</summary>
    private const int PhotoDownloadConcurrency = 4;

    /// <summary>Appended to the success message when the item data downloaded but its photos could not be read.</summary>
    internal const string PhotosUnavailableWarning =
        "The reports were created, but their photos could not be loaded from the cloud, so the Notes & Photos sheet has no pictures. " +
        "Open Past stocktakes on the home screen and choose Regenerate to try again.";

    /// <summary>Appended when the server is in its short processing window and the photos simply are not ready yet.</summary>
    internal const string PhotosNotSettledWarning =
        "The reports were created, but the stocktake's photos are still being prepared in the cloud, so the Notes & Photos sheet has no pictures. " +
        "Wait a few minutes, then open Past stocktakes on the home screen and choose Regenerate to add them.";

    /// <summary>
    /// Returned when the items or resolutions response, or its list, is null. A missing
    /// skipped-items response is tolerated and treated as an empty list.
    /// </summary>
    internal const string SessionDataUnavailableMessage = "The session data could not be loaded from the cloud.";
    /// <summary>
    /// Returned for every IOException caught in GenerateAsync, whatever raised it. That includes a
    /// workbook save that fails because the file is held open elsewhere.
    /// </summary>
    internal const string ReportFileLockedMessage = "A previous copy of the reports is open in another program. Close it and try again.";

    /// <summary>
    /// Qty: up to 4 decimal places. Whole numbers print without a fraction; a fractional
    /// quantity prints exactly.
    /// </summary>
    private const string QtyFormat = "#,##0.00##";

    // ── Downloads ─────────────────────────────────────────────────────────────
    //
    // A plain HttpClient with no authenticated context. Photo and package blob URLs carry a
    // time-limited SAS query, so they authorize themselves.

    private static readonly HttpClient BlobHttpClient = new();

    /// <summary>
    /// Both dependencies are held for the object's whole life, and every public method reads
    /// through them.
    /// </summary>
    private readonly IStocktakeCloudApiClient _cloudApi = cloudApi;
    private readonly IStocktakeService _stocktakeService = stocktakeService;
    /// <summary>
    /// Any injected delegate must accept the per-photo cancellation token; the default simply
    /// forwards it to GetByteArrayAsync on the shared blob client.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<byte[]>> _downloadBytes =
        downloadBytes ?? BlobHttpClient.GetByteArrayAsync;
    /// <summary>
    /// Each photo gets its own budget, 30 seconds unless overridden, counted from when it gets a
    /// download slot.
    /// </summary>
    private readonly TimeSpan _photoDownloadTimeout = photoDownloadTimeout ?? TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs the synchronous Excel/zip work. Defaults to the thread pool.
    /// </summary>
    private readonly Func<Action, Task> _runInBackground = runInBackground ?? RunInBackground;

    /// <summary>
    /// Task.Run queues the action on the thread pool. An exception thrown inside the action comes
    /// back when the returned task is awaited, which is how a failing SaveAs reaches the catch
    /// blocks in GenerateAsync.
    /// </summary>
    internal static Task RunInBackground(Action work) => Task.Run(work);

    /// <summary>Warning text for photos that failed individual downloads.</summary>
    internal static string PhotoDownloadsFailedWarning(int failedCount) =>
        $"The reports were created, but {failedCount} {(failedCount == 1 ? "photo" : "photos")} could not be " +
        "downloaded. Open Past stocktakes on the home screen and choose Regenerate to try again.";

    // ── Generation ────────────────────────────────────────────────────────────

    public virtual async Task<ReportPackageGenerationResult> GenerateAsync(CloudStocktakeSession session)
    {
        // All steps, including the background workbook writes, sit inside this try. Any failure
        // therefore becomes a failed result with a message instead of an exception.
        try
        {
            var itemsResponse = await _cloudApi.GetSessionItemsAsync(session.SessionId);
            // Submitted resolutions are always requested. Not-processed ones are requested only
            // when the session has an abort time, so only aborted sessions bring those rows into
            // the reports.
            var resolutionsResponse = await _cloudApi.GetResolutionsAsync(session.SessionId, showSubmitted: true, includeNotProcessed: session.AbortedAt.HasValue);
            var skippedResponse = await _cloudApi.GetSkippedItemsAsync(session.SessionId);

            // Items and resolutions are both required. Skipped items and photos are optional, and
            // their absence still lets generation go ahead.
            if (itemsResponse?.Items == null || resolutionsResponse?.Resolutions == null)
                return new(false, null, SessionDataUnavailableMessage);

            var sessionItems = itemsResponse.Items;
            var resolutionData = resolutionsResponse.Resolutions;
            var skippedItems = skippedResponse?.Items ?? [];

            // LoadReportPhotosAsync catches every exception itself, so a failed photo-list call
            // turns into the Unavailable status rather than aborting the reports.
            var photos = await LoadReportPhotosAsync(session.SessionId);
            Dictionary<string, List<EvidencePhoto>> photosByItem;
            int failedDownloads;
            // Downloads run only for the Loaded status. NotSettled and Unavailable leave an empty
            // map with the same case-insensitive comparer, so later ContainsKey lookups behave the
            // same way.
            if (photos.Status == ReportPackagePhotosStatus.Loaded)
            {
                (photosByItem, failedDownloads) = await DownloadEvidencePhotosAsync(photos.Photos);
            }
            else
            {
                // An empty map means no item gets a photo entry. The Notes & Photos sheet then
                // lists only items that have notes.
                photosByItem = new Dictionary<string, List<EvidencePhoto>>(StringComparer.OrdinalIgnoreCase);
                failedDownloads = 0;
            }

            // If the lookup fails, this is an empty map and DisplayStore returns every store code
            // trimmed but otherwise unchanged.
            var storeDisplay = await ResolveStoreDisplayCodesAsync();
            // Skipped items are rewritten in place here, because SkippedColumns reads Store
            // straight from the DTO and no separate row is built for them.
            foreach (var sv in skippedItems)
                sv.Store = DisplayStore(sv.Store, storeDisplay);

            // Starting inventory is every non-extra item. Extra items become found rows in
            // BuildFoundRows, and the ending projection combines the two.
            var startingRows = sessionItems.Where(i => !i.IsExtra).Select(i => ToRow(i, storeDisplay)).ToList();
            var foundRows = BuildFoundRows(sessionItems, resolutionData, storeDisplay);
            var committedResolutions = MapResolutions(resolutionData);
            // Ending rows come from applying the committed resolutions to the starting and found
            // rows. The comparison then contrasts starting against ending using the same
            // resolution list.
            var endingRows = StocktakeEndingProjection.Project(startingRows, foundRows, committedResolutions);
            var comparison = StocktakeComparisonBuilder.Build(startingRows, endingRows, committedResolutions);
            var packageChecks = BuildPackageCheckRows(sessionItems, storeDisplay);

            // The same local completion time drives the folder name and every sheet's Completed
            // header, so both agree.
            var completedAt = LocalCompletedAt(session);
            // The folder depends only on the session name and completion date. Regenerating a
            // session therefore writes into the same folder again.
            var outputFolder = BuildPackageFolder(session.Name, completedAt);

            // Captured before the lambda: the background thread must not reach back into session.
            var sessionName = session.Name;
            // Value copies of the abort time and the notice text mean the background lambda uses
            // only locals captured here.
            var abortedAt = session.AbortedAt;
            var photosNotice = PhotosNotice(photos.Status);

            // Every workbook, written on a background thread: ClosedXML is synchronous.
            await _runInBackground(() =>
            {
                // CreateDirectory does nothing when the folder already exists, so a regeneration
                // writes its files into the existing folder.
                Directory.CreateDirectory(outputFolder);

                // The three workbooks are written one after another. If a later one throws, the
                // earlier files remain in the folder and the result reports failure.
                WriteInventoryWorkbook(
                    Path.Combine(outputFolder, "Inventory.xlsx"),
                    sessionName, completedAt,
                    startingRows, endingRows, skippedItems,
                    comparison, packageChecks,
                    abortedAt);

                WriteFoundAndVariancesWorkbook(
                    Path.Combine(outputFolder, "Found_and_Variances.xlsx"),
                    sessionName, completedAt, sessionItems, resolutionData, photosByItem, photosNotice, storeDisplay);

                WriteResolutionsWorkbook(
                    Path.Combine(outputFolder, "Resolutions.xlsx"),
                    sessionName, completedAt, resolutionData, sessionItems);
            });

            // A photo status problem outranks per-photo failures. When all photos loaded, the
            // message is null unless at least one download failed; for example 3 failures gives
            // the plural warning text.
            var message = photos.Status switch
            {
                ReportPackagePhotosStatus.NotSettled => PhotosNotSettledWarning,
                ReportPackagePhotosStatus.Unavailable => PhotosUnavailableWarning,
                _ => failedDownloads > 0 ? PhotoDownloadsFailedWarning(failedDownloads) : null,
            };
            // Success with a non-null fourth argument means the reports exist but carry a photo
            // warning for the user.
            return new(true, outputFolder, null, message);
        }
        catch (IOException)
        {
            // This catch comes before the general one, so any IOException, not only a locked file,
            // is reported with the locked-file text.
            return new(false, null, ReportFileLockedMessage);
        }
        catch (Exception ex)
        {
            // Any other exception's own message is passed straight back as the error text.
            return new(false, null, ex.Message);
        }
    }

    // ── Photo downloads ────────────────────────────────────────────────────────

    /// <summary>Fetches the session's photo list; a failed call is logged and reported as unavailable.</summary>
    private async Task<ReportPackagePhotosResult> LoadReportPhotosAsync(string sessionId)
    {
        // Only the photo list is fetched here; the image bytes are downloaded separately and only
        // when the status is Loaded.
        try
        {
            return await _cloudApi.GetReportPackagePhotosAsync(sessionId);
        }
        catch (Exception ex)
        {
            // The log line keeps the session id and error text, while the user sees only the
            // generic unavailable warning.
            AppLog.Warn($"Stocktake: report photos call failed for session {sessionId}: {ex.Message}");
            // The shared Unavailable result makes GenerateAsync skip downloads and attach both the
            // sheet notice and the unavailable warning.
            return ReportPackagePhotosResult.Unavailable;
        }
    }

    /// <summary>The notice placed on the Notes &amp; Photos sheet when the photos could not be included.</summary>
    private static string? PhotosNotice(ReportPackagePhotosStatus status) => status switch
    {
        ReportPackagePhotosStatus.NotSettled =>
            "Photos are still being prepared in the cloud. Wait a few minutes, then regenerate the reports to include them.",
        ReportPackagePhotosStatus.Unavailable => "Photos could not be loaded from the cloud",
        _ => null,
    };

    /// <summary>
    /// Downloads every photo in the list, in display order, concurrently (capped at
    /// <see cref="PhotoDownloadConcurrency"/>) with a per-photo timeout. A photo that cannot
    /// be read becomes an empty <see cref="EvidencePhoto"/> carrying
    /// <see cref="EvidencePhoto.DownloadFailed"/>.
    /// </summary>
    private async Task<(Dictionary<string, List<EvidencePhoto>> Photos, int FailedDownloads)>
        DownloadEvidencePhotosAsync(ReportPackagePhotos photos)
    {
        // The semaphore caps active downloads at four. Every task is created up front but waits
        // here for a slot, and the using disposes the semaphore only after Task.WhenAll completes.
        using var gate = new SemaphoreSlim(PhotoDownloadConcurrency);
        // Shared across all concurrent tasks; it stays null until the first failure writes into
        // it.
        string? firstFailure = null;

        // Photos are flattened item by item, each item's photos sorted by Sequence. ToList starts
        // every task immediately, and the gate then admits them at most four at a time.
        var tasks = photos.Items.SelectMany(item => item.Photos.OrderBy(p => p.Sequence).Select(
                async photo =>
                {
                    // No URL means there is nothing to fetch, so it is not counted as a failed download.
                    byte[]? bytes = null;
                    var failed = false;
                    // A photo with no URL never takes a slot. It yields null bytes with
                    // DownloadFailed false, so it is neither downloaded nor counted in the
                    // warning.
                    if (!string.IsNullOrEmpty(photo.Url))
                    {
                        // The slot is taken before the timeout source is created, so time spent
                        // queued does not eat into the photo's timeout.
                        await gate.WaitAsync();
                        try
                        {
                            // WaitAsync on the same token stops awaiting once the timeout fires,
                            // even if an injected delegate ignores its token; the cancellation
                            // then lands in the catch below.
                            using var timeout = new CancellationTokenSource(_photoDownloadTimeout);
                            bytes = await _downloadBytes(photo.Url, timeout.Token).WaitAsync(timeout.Token);
                        }
                        catch (Exception ex)
                        {
                            // Covers HttpRequestException, TaskCanceledException and OperationCanceledException.
                            bytes = null;
                            // The failed flag travels into the EvidencePhoto so the sheet writer
                            // and the failure count can both see it.
                            failed = true;
                            // CompareExchange writes only while the field is still null, so among
                            // concurrent failures exactly one message is kept and later ones are
                            // dropped.
                            Interlocked.CompareExchange(ref firstFailure, ex.Message, null);
                        }
                        finally { gate.Release(); }
                    }

                    // The item id and sequence travel with each photo so the results can be
                    // regrouped after WhenAll.
                    return (item.ItemId, photo.Sequence, new EvidencePhoto(
                        bytes,
                        photo.UploadedByName,
                        photo.UploadedAt,
                        DownloadFailed: failed));
                }))
            .ToList();

        // WhenAll returns results in task order. Download exceptions are caught per photo, so here
        // it normally completes without throwing.
        var downloaded = await Task.WhenAll(tasks);

        // The first failure is the one worth keeping; the rest are usually the same cause repeated.
        var failedDownloads = downloaded.Count(d => d.Item3.DownloadFailed);
        // One summary line carries the count and the first message rather than one line per failed
        // photo.
        if (failedDownloads > 0)
            AppLog.Warn($"Stocktake: {failedDownloads} report photo download(s) failed; first error: {firstFailure}");

        // Grouped case-insensitively, with photos re-sorted by Sequence within each item. Failed
        // photos stay in the lists with empty bytes and their DownloadFailed flag.
        var byItem = downloaded
            .GroupBy(d => d.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(d => d.Sequence).Select(d => d.Item3).ToList(),
                StringComparer.OrdinalIgnoreCase);

        return (byItem, failedDownloads);
    }

    /// <summary>
    /// The session lookup sits outside any try, so a throwing detail call propagates to the caller.
    /// The returned result copies success, folder and error only, and leaves out the photo warning.
    /// </summary>
    public async Task<ReportPackageResult> GenerateAsync(string sessionId)
    {
        // Delegates to the session-based method above.
        var session = await _cloudApi.GetSessionDetailAsync(sessionId);
        // A null session stops here before any cloud data or file is touched.
        if (session == null)
            return new(false, null, "Session not found.");

        var result = await GenerateAsync(session);
        return new(result.Success, result.FolderPath, result.ErrorMessage);
    }

    /// <summary>
    /// A session with no completion time is stamped with the current time, so its folder name and
    /// headers use the generation moment.
    /// </summary>
    internal static DateTime LocalCompletedAt(CloudStocktakeSession session) =>
        TimezoneService.ConvertUtcToLocal(session.CompletedAt ?? DateTime.UtcNow);

    /// <summary>
    /// Produces a path under the user's temp folder: Boost, then StocktakeReports, then the
    /// sanitized session name joined to the formatted completion date by an underscore.
    /// </summary>
    internal static string BuildPackageFolder(string sessionName, DateTime completedAt) =>
        Path.Combine(
            Path.GetTempPath(), "Boost",
            "StocktakeReports",
            PackageFolderName(sessionName, completedAt));

    /// <summary>
    /// DownloadPackageAsync reuses this name, so a downloaded package lands in a folder with the
    /// same name as a generated one.
    /// </summary>
    private static string PackageFolderName(string sessionName, DateTime completedAt) =>
        $"{Sanitize(sessionName)}_{ExportFileNames.Date(completedAt)}";

    /// <summary>
    /// A null input, or a conversion that yields null, returns null, and WriteTable then leaves the
    /// text cell empty.
    /// </summary>
    private static string? FormatLocal(DateTime? utc)
        => TimezoneService.ConvertUtcToLocal(utc) is { } local ? ExportDates.DateAndShortTime(local) : null;

    /// <summary>
    /// Any exception from the store lookup is swallowed, and the reports simply keep raw store
    /// codes.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, string>> ResolveStoreDisplayCodesAsync()
    {
        try
        {
            return await _stocktakeService.GetStoreDisplayCodesAsync();
        }
        catch
        {
            return new Dictionary<int, string>();
        }
    }

    /// <summary>
    /// Only store values that parse as integers can be mapped. Anything else, or an unknown number,
    /// is kept in trimmed form.
    /// </summary>
    private static string DisplayStore(string rawStoreCode, IReadOnlyDictionary<int, string>? displayCodes)
    {
        // Null or blank input becomes an empty string, so the Store column never holds null.
        var raw = rawStoreCode?.Trim() ?? string.Empty;
        if (displayCodes == null || raw.Length == 0)
            return raw;
        // For example, " 12 " trims to "12" and parses as 12. It returns the mapped code if 12 is
        // a key, and "12" otherwise; "A3" fails to parse and stays "A3".
        return int.TryParse(raw, out var sid) && displayCodes.TryGetValue(sid, out var code)
            ? code
            : raw;
    }

    /// <summary>
    /// Every nullable quantity and money field defaults to 0, so the projection and comparison
    /// always work with numbers. Found rows are derived from this with IsFoundLine flipped to true.
    /// </summary>
    private static InventoryRow ToRow(SessionItemData i, IReadOnlyDictionary<int, string>? storeDisplay = null)
        => new()
        {
            ItemId = i.Id,
            Location = i.Location,
            Store = DisplayStore(i.Store, storeDisplay),
            ProdCode = i.ProdCode,
            RollItemNum = i.RollItemNum,
            StyleDesc = i.StyleDesc,
            Color = i.Color,
            Supplier = i.Supplier,
            Manufacturer = i.Manufacturer,
            Unit = i.Unit,
            Sidemark = i.Sidemark,
            PoNum = i.PoNum,
            RunLot = i.RunLot,
            Comments = i.Comments,
            OnHand = i.ExpectedQty ?? 0,
            Available = i.ZenlavoAvail ?? 0,
            Reserved = i.ZenlavoResv ?? 0,
            Received = i.Received ?? 0,
            Used = i.Used ?? 0,
            UnitConversion = i.UnitConversion ?? 0,
            GrossCost = i.GrossCost ?? 0,
            GrossValue = i.GrossValue ?? 0,
            InventorySeqNum = i.InventorySeqNum ?? 0,
            IsFoundLine = false,
        };

    /// <summary>
    /// Extras maps to Found. The cost/value columns override the session snapshot
    /// using the resolution's UpdatedCost where one is set.
    /// </summary>
    public static List<InventoryRow> BuildFoundRows(
        List<SessionItemData> sessionItems,
        List<ResolutionData> resolutions,
        IReadOnlyDictionary<int, string>? storeDisplay = null)
    {
        // Only extra items become found rows, each built by ToRow and then marked as a found line
        // via a record copy.
        var found = sessionItems.Where(i => i.IsExtra).Select(i => ToRow(i, storeDisplay) with { IsFoundLine = true }).ToList();
        // When an item has several resolutions, the last one in list order is the one whose
        // UpdatedCost is used.
        var resolutionByItemId = resolutions
            .GroupBy(r => r.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

        return found.Select(row =>
        {
            // A found row with no resolution, or with no UpdatedCost, keeps the cost and value
            // copied from the session item.
            if (!resolutionByItemId.TryGetValue(row.ItemId, out var res) || !res.UpdatedCost.HasValue)
                return row;

            // The value is recomputed from the row's own on-hand quantity. For example, 12.5 at
            // 3.333 is 41.6625, which Math.Round turns into 41.66.
            return row with
            {
                GrossCost = res.UpdatedCost.Value,
                GrossValue = Math.Round(row.OnHand * res.UpdatedCost.Value, 2)
            };
        }).ToList();
    }

    // Resolutions that produce an automated adjustment.
    private static readonly HashSet<string> AutomatedResolutions = new(StringComparer.OrdinalIgnoreCase)
        { "MOVE", "MOVE-QTY", "QTY-ADJ", "WRITE-OFF", "FOUND-ADD-NEW-RECORD" };

    /// <summary>
    /// Manual selections count as committed in MapResolutions even when not submitted, and they are
    /// the filter for the Manual sheet.
    /// </summary>
    private static readonly HashSet<string> ManualResolutions = new(StringComparer.OrdinalIgnoreCase)
        { "MANUAL", "OTHER-ADJ" };

    /// <summary>Selection that adds a new record — the signal for Found.</summary>
    private static readonly HashSet<string> FoundResolutions = new(StringComparer.OrdinalIgnoreCase)
        { "FOUND-ADD-NEW-RECORD" };

    /// <summary>
    /// CountedPieces is null whenever the counter left pieces-per-package unchanged, so the Counted
    /// column stays blank for those rows.
    /// </summary>
    internal sealed record PackageCheckRow(
        SessionItemData Item, string Store, string Issue, string Detail, int? CountedPieces);

    /// <summary>
    /// Rows follow the order of the input items, and only non-extra items are examined.
    /// </summary>
    internal static IReadOnlyList<PackageCheckRow> BuildPackageCheckRows(System.Collections.Generic.IEnumerable<SessionItemData> items, IReadOnlyDictionary<int, string>? storeDisplay = null)
    {
        var rows = new List<PackageCheckRow>();
        foreach (var item in items.Where(i => !i.IsExtra))
        {
            // A package is listed when the check flagged it or when the counter's
            // pieces-per-package differ from the ZENLAVO value; an unflagged, unchanged item is
            // skipped.
            var changed = item.PiecesPerPackage != item.ZenlavoPiecesPerPackage;
            // An item that was never flagged and whose pieces-per-package match the ZENLAVO value
            // is left off the sheet.
            if (item.PackageCheck == null && !changed) continue;
            // The detail text for Meters and NotWhole comes only from a note with source
            // PackageCheck created by "Boost"; without one the detail is blank.
            var note = item.Notes?.FirstOrDefault(n => n.Source == "PackageCheck" && n.CreatedByName == "Boost")?.Text ?? "";
            // Counted pieces are shown only when they differ from the ZENLAVO value, so an unchanged
            // count leaves that column blank.
            var counted = changed ? item.PiecesPerPackage : null;
            // Unknown or null check values fall through to the last arm. For example, a changed
            // item with ZENLAVO 10 and counter 12 gives "Counter changed 10 to 12"; a
            // MissingDimensions item left unchanged gets a blank detail.
            var (issue, detail) = item.PackageCheck switch
            {
                "MissingDimensions" => ("Missing dimensions",
                    counted is int c ? $"Counter entered {c}" : ""),
                "Meters" => ("Dimensions in meters", note),
                "NotWhole" => ("Not whole pieces", note),
                _ => ("Changed by counter", changed
                    ? $"Counter changed {item.ZenlavoPiecesPerPackage} to {item.PiecesPerPackage}"
                    : $"Counter entered {item.PiecesPerPackage}"),
            };
            // The store shown is the display code, and the item itself is kept so the columns can
            // read its other fields.
            rows.Add(new(item, DisplayStore(item.Store, storeDisplay), issue, detail, counted));
        }
        return rows;
    }

    /// <summary>
    /// A resolution with no outcome is committed when submitted or manual. One with an outcome is
    /// committed only when the outcome says the move succeeded but the adjustment was not
    /// processed.
    /// </summary>
    internal static List<CommittedResolution> MapResolutions(List<ResolutionData> data)
    {
        // Ids use the default, case-sensitive comparer and the first row wins, unlike the
        // case-insensitive ItemId maps elsewhere.
        var byId = IndexById(data);

        return data
            .Where(r => string.IsNullOrEmpty(r.Outcome)
                ? r.SuccessfulSubmit || ManualResolutions.Contains(r.SelectedResolution)
                : IsMoveWithoutAdjustment(r))
            .Select(r =>
            {
                // Moves without an adjustment, including a MANUAL row recorded after a move, are
                // projected as a plain MOVE.
                var accepted = IsMoveWithoutAdjustment(r) ? "MOVE" : r.SelectedResolution;
                // A move's destination is its paired row's location; without a pair, the row's own location.
                string? destination = null;
                // Only MOVE and MOVE-QTY get a destination; every other resolution leaves it null.
                if (string.Equals(accepted, "MOVE", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(accepted, "MOVE-QTY", StringComparison.OrdinalIgnoreCase))
                {
                    // The destination is the paired row's location when the pair id resolves.
                    // Otherwise it falls back to this row's own location.
                    destination = !string.IsNullOrEmpty(r.PairedResolutionId) && byId.TryGetValue(r.PairedResolutionId, out var paired)
                        ? paired.Location
                        : r.Location;
                }

                // The mapped record keeps the paired id and submit flag, so the projection can
                // still tell paired and unsubmitted rows apart.
                return new CommittedResolution
                {
                    ItemId = r.ItemId, AcceptedResolution = accepted,
                    CountedQty = r.CountedQty, SubmittedQty = r.SubmittedQty,
                    VarianceQty = r.VarianceQty,
                    DestinationLocation = destination,
                    PairedResolutionId = r.PairedResolutionId,
                    SuccessfulSubmit = r.SuccessfulSubmit
                };
            }).ToList();
    }

    /// <summary>Resolutions keyed by their Id; the first row wins for a repeated Id.</summary>
    private static Dictionary<string, ResolutionData> IndexById(IEnumerable<ResolutionData> data) =>
        data.GroupBy(r => r.Id)
            .ToDictionary(g => g.Key, g => g.First());

    /// <summary>
    /// A committed resolution whose move happened but whose adjustment did not.
    /// </summary>
    private static bool IsMoveWithoutAdjustment(ResolutionData r) =>
        string.Equals(r.Outcome, "MoveSuccessfulAdjustmentNotProcessed", StringComparison.OrdinalIgnoreCase)
        || IsManualAfterMove(r);

    /// <summary>
    /// A move that really happened (step 1 completed) but whose adjusting step is left to be
    /// done by hand: submitted, step 1 recorded on the row, no outcome and a MANUAL selection.
    /// </summary>
    private static bool IsManualAfterMove(ResolutionData r) =>
        string.IsNullOrEmpty(r.Outcome) && r.Step1CompletedAt != null && r.SuccessfulSubmit
        && string.Equals(r.SelectedResolution, "MANUAL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The paired destination row of a committed move — discoverable only through
    /// PairedResolutionId.
    /// </summary>
    private static bool IsLandedMoveDestination(ResolutionData r, IReadOnlyDictionary<string, ResolutionData> resolutionsById) =>
        !r.SuccessfulSubmit
        && !string.IsNullOrEmpty(r.PairedResolutionId)
        && resolutionsById.TryGetValue(r.PairedResolutionId, out var paired)
        && ((paired.SuccessfulSubmit
                && (string.Equals(paired.SelectedResolution, "MOVE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(paired.SelectedResolution, "MOVE-QTY", StringComparison.OrdinalIgnoreCase)))
            || paired.Step1CompletedAt != null
            || IsMoveWithoutAdjustment(paired));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the first test is an outcome-less HANDLED-ON-PRIMARY
    /// row or a landed move destination. Both get the handled-on-primary label; then come outcome
    /// labels, manual-after-move, Manual, and finally "Processed".
    /// </summary>
    internal static string OutcomeLabel(ResolutionData r, IReadOnlyDictionary<string, ResolutionData> resolutionsById) =>
        string.IsNullOrEmpty(r.Outcome) && string.Equals(r.SelectedResolution, "HANDLED-ON-PRIMARY", StringComparison.OrdinalIgnoreCase) || IsLandedMoveDestination(r, resolutionsById) ? ResolutionLabels.ForResolution("HANDLED-ON-PRIMARY")
            : !string.IsNullOrEmpty(r.Outcome) ? ResolutionLabels.ForOutcome(r.Outcome)
            : IsManualAfterMove(r) ? "Move Successful; Adjustment Manual"
            : ManualResolutions.Contains(r.SelectedResolution) ? "Manual"
            : "Processed";

    /// <summary>
    /// Used on the Manual sheet; a MANUAL row recorded after a move gets the combined move label
    /// instead of the plain resolution label.
    /// </summary>
    private static string AcceptedResolutionLabel(ResolutionData r) =>
        IsManualAfterMove(r) ? "Move Successful; Adjustment Manual"
        : ResolutionLabels.ForResolution(r.SelectedResolution);

    /// <summary>
    /// Used on the Automated sheet. A manual-after-move row gets the combined label; the
    /// not-processed move outcome shows its outcome label; everything else shows its selected
    /// resolution.
    /// </summary>
    private static string AutomatedResolutionLabel(ResolutionData r) =>
        IsManualAfterMove(r) ? "Move Successful; Adjustment Manual"
            : IsMoveWithoutAdjustment(r) ? ResolutionLabels.ForOutcome(r.Outcome)
            : ResolutionLabels.ForResolution(r.SelectedResolution);

    /// <summary>
    /// Every character invalid in a file name becomes an underscore, so "Q1/North" becomes
    /// "Q1_North".
    /// </summary>
    private static string Sanitize(string name)
    {
        // A null, empty or whitespace-only name becomes "Session", so the folder name never starts
        // with an empty segment.
        if (string.IsNullOrWhiteSpace(name)) return "Session";
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Zips a finished report package folder into a single .zip file. The folder is left in place.
    /// </summary>
    /// <returns>The full path to the created .zip file.</returns>
    public static string CreatePackageZip(string packageFolderPath, string destinationDirectory, string? zipFileName = null)
    {
        // Without an explicit name the zip is named after the package folder. An existing file at
        // that path is deleted first, because CreateFromDirectory throws when the destination
        // already exists.
        var zipPath = Path.Combine(destinationDirectory, zipFileName ?? $"{FolderNameOf(packageFolderPath)}.zip");
        if (File.Exists(zipPath)) File.Delete(zipPath);

        // With includeBaseDirectory false, the workbooks sit at the zip's root, so extraction
        // places them directly in the target folder.
        System.IO.Compression.ZipFile.CreateFromDirectory(
            packageFolderPath,
            zipPath,
            System.IO.Compression.CompressionLevel.Optimal,
            includeBaseDirectory: false);

        return zipPath;
    }

    /// <summary>
    /// The trailing separator is trimmed first, so a path ending in a slash still yields the
    /// folder's name instead of an empty string.
    /// </summary>
    private static string FolderNameOf(string folderPath) =>
        Path.GetFileName(Path.TrimEndingDirectorySeparator(folderPath));

    /// <summary>
    /// A temp zip name unique to this run, so two runs for the same session never write the same file.
    /// </summary>
    private static string RunZipFileName(string folderName) =>
        $"{folderName}_{Guid.NewGuid().ToString("N").Substring(0, 8)}.zip";

    /// <summary>Best-effort removal of a temporary zip.</summary>
    private static void DeleteTempZip(string zipPath)
    {
        // File.Delete does not throw for a missing file, so this is also safe after a failed zip.
        // Only IO and access errors are swallowed; any other exception propagates.
        try { File.Delete(zipPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leftover temp zip is ignored.
        }
    }

    /// <summary>
    /// Zips a generated package folder and uploads it to blob storage as a single file.
    /// Best-effort: returns false on any failure (no upload URL, network error, upload
    /// rejected).
    /// </summary>
    public virtual async Task<bool> UploadPackageAsync(string cloudSessionId, string packageFolderPath)
    {
        // The random suffix keeps two uploads of the same package from writing the same temp file.
        var zipFileName = RunZipFileName(FolderNameOf(packageFolderPath));
        var zipPath = Path.Combine(Path.GetTempPath(), zipFileName);
        try
        {
            // The zip is built before the upload URL is requested. A missing URL therefore still
            // pays for zipping, and the finally block removes the file.
            await _runInBackground(() => CreatePackageZip(packageFolderPath, Path.GetTempPath(), zipFileName));

            // A null target or an empty URL means nothing can be uploaded, and the method reports
            // false without throwing.
            var target = await _cloudApi.RequestReportPackageUploadUrlAsync(cloudSessionId);
            if (target == null || string.IsNullOrEmpty(target.UploadUrl)) return false;

            // The stream is disposed when the try block ends, before the finally runs, so the
            // delete is not blocked by an open handle.
            await using var zipStream = File.OpenRead(zipPath);
            using var content = new StreamContent(zipStream);
            // The body is streamed from disk rather than loaded into memory.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

            using var request = new HttpRequestMessage(HttpMethod.Put, target.UploadUrl) { Content = content };
            // Azure Blob Storage's Put Blob operation requires this header to say which blob type
            // to create.
            request.Headers.Add("x-ms-blob-type", "BlockBlob");

            // The shared client without credentials is used because the URL's own query string
            // authorizes the PUT. Only the status code decides the return value.
            var response = await BlobHttpClient.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Every exception becomes false, matching the best-effort contract; the temp zip is
            // still removed in the finally block.
            return false;
        }
        finally
        {
            DeleteTempZip(zipPath);
        }
    }

    /// <summary>
    /// Downloads a completed session's stored package as one zip and extracts it into a
    /// folder under <paramref name="targetFolder"/>. When no package is stored, reports that
    /// without creating anything.
    /// </summary>
    public virtual async Task<PackageDownloadResult> DownloadPackageAsync(CloudStocktakeSession session, string targetFolder)
    {
        // The result's second flag marks "no package stored", which callers can tell apart from a
        // failed check.
        ReportPackageInfo? info;
        try
        {
            info = await _cloudApi.GetReportPackageInfoAsync(session.SessionId);
        }
        catch (Exception ex)
        {
            // A failed lookup is prefixed so the message says the storage check, not the download,
            // went wrong.
            return new(false, false, null, "Could not check cloud storage: " + ex.Message);
        }

        // No stored package: stop before creating a folder or writing a file.
        if (info == null) return new(false, true, null, null);

        try
        {
            // The folder name is built the same way as a generated package's folder, using the
            // session's local completion date.
            var folderName = PackageFolderName(session.Name, LocalCompletedAt(session));
            var outputFolder = Path.Combine(targetFolder, folderName);
            // Unique per call, so two downloads of the same session never share a temp file.
            var tempZip = Path.Combine(Path.GetTempPath(), RunZipFileName(folderName));

            // The inner finally removes the temp zip on both success and failure. Any exception
            // then reaches the outer catch and becomes a failed result.
            try
            {
                // The blob URL's read-only SAS token is its own authorization.
                await using (var download = await BlobHttpClient.GetStreamAsync(info.DownloadUrl))
                await using (var file = File.Create(tempZip))
                    await download.CopyToAsync(file);

                // Extraction runs on the background delegate because ZipFile's extraction API is
                // synchronous.
                await _runInBackground(() =>
                {
                    // An existing folder is reused; overwriteFiles replaces files of the same name
                    // and leaves any other files there untouched.
                    Directory.CreateDirectory(outputFolder);
                    System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, outputFolder, overwriteFiles: true);
                });
            }
            finally
            {
                // Removal is best-effort, so a locked temp file never hides the download's real
                // outcome.
                DeleteTempZip(tempZip);
            }

            // On success the first flag is true and the folder path points at the extracted
            // workbooks.
            return new(true, false, outputFolder, null);
        }
        catch (Exception ex)
        {
            return new(false, false, null, ex.Message);
        }
    }

    /// <summary>Header block with the report name, session name, completion and generation dates.</summary>
    private static void WriteHeader(IXLWorksheet ws, string reportName, string sessionName, DateTime completedAt)
    {
        // Header rows 1, 3, 5 and 7 are filled and the rest stay blank, which is why every caller
        // starts its table at row 9.
        ws.Cell(1, 2).Value = reportName;
        ws.Cell(1, 2).Style.Font.Bold = true;
        ws.Cell(1, 2).Style.Font.FontSize = 16;

        ws.Cell(3, 1).Value = "Session:";
        ws.Cell(3, 1).Style.Font.Bold = true;
        ws.Cell(3, 2).Value = sessionName;

        ws.Cell(5, 1).Value = "Completed:";
        ws.Cell(5, 1).Style.Font.Bold = true;
        // The completion time passed in has already been converted to local time by
        // LocalCompletedAt.
        ws.Cell(5, 2).Value = ExportDates.DateAndShortTime(completedAt);

        ws.Cell(7, 1).Value = "Report Generated:";
        ws.Cell(7, 1).Style.Font.Bold = true;
        // The generation time is read at write time and converted to local, so it can differ
        // slightly between the sheets of one workbook.
        ws.Cell(7, 2).Value = ExportDates.DateAndTime(TimezoneService.ConvertUtcToLocal(DateTime.UtcNow));

        // This fixed width for the label column is overridden wherever a later AdjustToContents or
        // table sizing runs over column 1.
        ws.Column(1).Width = 22;
    }

    /// <summary>
    /// Writes a bold header row, the data rows beneath it, and an AutoFilter over the
    /// table. Column widths are fitted to their content except "Long Text" columns,
    /// which get a fixed 60 plus text wrap.
    /// </summary>
    private static void WriteTable<T>(IXLWorksheet ws, int headerRow, IReadOnlyList<T> rows, IReadOnlyList<ReportColumn<T>> columns)
    {
        // Columns are written left to right in list order, so the order of each column list sets
        // the sheet layout.
        for (var c = 0; c < columns.Count; c++)
        {
            ws.Cell(headerRow, c + 1).Value = columns[c].Header;
            ws.Cell(headerRow, c + 1).Style.Font.Bold = true;
        }

        // Data starts on the row just below the header, and r ends one past the last data row.
        var r = headerRow + 1;
        foreach (var row in rows)
        {
            for (var c = 0; c < columns.Count; c++)
            {
                var col = columns[c];
                var raw = col.Value(row);
                var cell = ws.Cell(r, c + 1);

                // A null number leaves the cell empty and unformatted rather than writing 0.
                if (col.Kind == ColumnKind.Number)
                {
                    if (raw is not null)
                    {
                        // Ints and decimals are both stored as decimal, so every numeric column
                        // has the same cell type.
                        cell.Value = Convert.ToDecimal(raw);

                        if (col.NumberFormat is not null) cell.Style.NumberFormat.Format = col.NumberFormat;
                    }
                }
                else
                {
                    // Text cells never hold null; a null value becomes an empty string.
                    var text = raw?.ToString() ?? "";
                    if (col.Kind == ColumnKind.LongText)
                    {
                        // Long text is passed through FitExcelCell before being written, and the
                        // cell wraps instead of widening its column.
                        text = StocktakeNoteText.FitExcelCell(text);
                        cell.Style.Alignment.WrapText = true;
                    }
                    cell.Value = text;
                }
            }
            r++;
        }

        // With no data rows there is no filter, so an empty sheet shows just the header row.
        if (rows.Count > 0)
            ws.Range(headerRow, 1, r - 1, columns.Count).SetAutoFilter();

        // Auto-fit also measures the header block above the table; long-text columns are then
        // forced back to a width of 60.
        ws.Columns().AdjustToContents();
        for (var c = 0; c < columns.Count; c++)
        {
            if (columns[c].Kind == ColumnKind.LongText)
                ws.Column(c + 1).Width = 60;
        }
    }

    /// <summary>
    /// The Starting and Ending sheets share this column list, so the two sheets line up column for
    /// column.
    /// </summary>
    private static IReadOnlyList<ReportColumn<InventoryRow>> InventoryColumns() =>
    [
        new("Location", r => r.Location, ColumnKind.Text),
        new("Store", r => r.Store, ColumnKind.Text),
        new("PC", r => r.ProdCode, ColumnKind.Text),
        new("Roll/Item #", r => r.RollItemNum, ColumnKind.Text),
        new("Style/Desc", r => r.StyleDesc, ColumnKind.Text),
        new("Color", r => r.Color, ColumnKind.Text),
        new("Supplier", r => r.Supplier, ColumnKind.Text),
        new("Manufacturer", r => r.Manufacturer, ColumnKind.Text),
        new("Sidemark", r => r.Sidemark, ColumnKind.Text),
        new("PO Number", r => r.PoNum, ColumnKind.Text),
        new("Run Lot", r => r.RunLot, ColumnKind.Text),
        new("Comments", r => r.Comments, ColumnKind.Text),
        new("Unit", r => r.Unit, ColumnKind.Text),
        new("Received", r => r.Received, ColumnKind.Number, QtyFormat),
        new("Reserved", r => r.Reserved, ColumnKind.Number, QtyFormat),
        new("Available", r => r.Available, ColumnKind.Number, QtyFormat),
        new("Used", r => r.Used, ColumnKind.Number, QtyFormat),
        new("On Hand", r => r.OnHand, ColumnKind.Number, QtyFormat),
        new("Pkg Qty", r => PkgQty(r), ColumnKind.Number, QtyFormat),
        new("Units/Pkg", r => r.UnitConversion, ColumnKind.Number, QtyFormat),
        new("Gross Cost", r => r.GrossCost, ColumnKind.Number, "$#,##0.00"),
        new("Inventory Value", r => r.GrossValue, ColumnKind.Number, "$#,##0.00"),
    ];

    /// <summary>
    /// The two pieces-per-package columns use the "0" format, showing whole numbers with no
    /// thousands separator.
    /// </summary>
    private static IReadOnlyList<ReportColumn<PackageCheckRow>> PackageCheckColumns() =>
    [
        new("Item #", r => r.Item.RollItemNum, ColumnKind.Text),
        new("Store", r => r.Store, ColumnKind.Text),
        new("Location", r => r.Item.Location, ColumnKind.Text),
        new("PC", r => r.Item.ProdCode, ColumnKind.Text),
        new("Style/Desc", r => r.Item.StyleDesc, ColumnKind.Text),
        new("Color", r => r.Item.Color, ColumnKind.Text),
        new("Supplier", r => r.Item.Supplier, ColumnKind.Text),
        new("Unit", r => r.Item.Unit, ColumnKind.Text),
        new("Units/Pkg", r => r.Item.UnitConversion, ColumnKind.Number, QtyFormat),
        new("Issue", r => r.Issue, ColumnKind.Text),
        new("Detail", r => r.Detail, ColumnKind.LongText),
        new("ZENLAVO Pieces/Pkg", r => r.Item.ZenlavoPiecesPerPackage, ColumnKind.Number, "0"),
        new("Counted Pieces/Pkg", r => r.CountedPieces, ColumnKind.Number, "0"),
    ];

    // Package quantity is not shown for product codes 01/02 or when a unit is its own package.
    private static decimal? PkgQty(InventoryRow r) =>
        r.ProdCode is "01" or "02" || r.UnitConversion is 0m or 1m
            ? null
            : UnitPackageMath.UnitsToPackages(r.OnHand, r.UnitConversion);

    /// <summary>
    /// This list has no Pkg Qty or Units/Pkg columns and ends with the skip reason; its On Hand
    /// reads OnHandQty.
    /// </summary>
    private static IReadOnlyList<ReportColumn<SkippedItemDto>> SkippedColumns() =>
    [
        new("Location", r => r.Location, ColumnKind.Text),
        new("Store", r => r.Store, ColumnKind.Text),
        new("PC", r => r.ProdCode, ColumnKind.Text),
        new("Roll/Item #", r => r.RollItemNum, ColumnKind.Text),
        new("Style/Desc", r => r.StyleDesc, ColumnKind.Text),
        new("Color", r => r.Color, ColumnKind.Text),
        new("Supplier", r => r.Supplier, ColumnKind.Text),
        new("Manufacturer", r => r.Manufacturer, ColumnKind.Text),
        new("Sidemark", r => r.Sidemark, ColumnKind.Text),
        new("PO Number", r => r.PoNum, ColumnKind.Text),
        new("Run Lot", r => r.RunLot, ColumnKind.Text),
        new("Comments", r => r.Comments, ColumnKind.Text),
        new("Unit", r => r.Unit, ColumnKind.Text),
        new("Received", r => r.Received, ColumnKind.Number, QtyFormat),
        new("Reserved", r => r.Reserved, ColumnKind.Number, QtyFormat),
        new("Available", r => r.Available, ColumnKind.Number, QtyFormat),
        new("Used", r => r.Used, ColumnKind.Number, QtyFormat),
        new("On Hand", r => r.OnHandQty, ColumnKind.Number, QtyFormat),
        new("Gross Cost", r => r.GrossCost, ColumnKind.Number, "$#,##0.00"),
        new("Inventory Value", r => r.GrossValue, ColumnKind.Number, "$#,##0.00"),
        new("Skip Reason", r => r.SkipReason, ColumnKind.Text),
    ];

    /// <summary>
    /// Added is shown as "Yes" or an empty string, so that column stays text and is never boolean.
    /// </summary>
    private static IReadOnlyList<ReportColumn<ComparisonChange>> ChangeColumns() =>
    [
        new("PC", r => r.ProdCode, ColumnKind.Text),
        new("Roll/Item #", r => r.RollItemNum, ColumnKind.Text),
        new("Style/Desc", r => r.StyleDesc, ColumnKind.Text),
        new("Color", r => r.Color, ColumnKind.Text),
        new("Start Location", r => r.StartLocation, ColumnKind.Text),
        new("End Location", r => r.EndLocation, ColumnKind.Text),
        new("Start On Hand", r => r.StartOnHand, ColumnKind.Number, QtyFormat),
        new("End On Hand", r => r.EndOnHand, ColumnKind.Number, QtyFormat),
        new("Qty Delta", r => r.QtyDelta, ColumnKind.Number, QtyFormat),
        new("Start Value", r => r.StartValue, ColumnKind.Number, "$#,##0.00"),
        new("End Value", r => r.EndValue, ColumnKind.Number, "$#,##0.00"),
        new("Value Delta", r => r.ValueDelta, ColumnKind.Number, "$#,##0.00"),
        new("Added", r => r.IsAdded ? "Yes" : "", ColumnKind.Text),
    ];

    /// <summary>
    /// The sheet order is Starting, Skipped, Ending, Comparison-Changes, Package Check and then
    /// Comparison-Totals. The file is saved only after every sheet has been built.
    /// </summary>
    internal static void WriteInventoryWorkbook(string path, string sessionName, DateTime completedAt,
        IReadOnlyList<InventoryRow> starting, IReadOnlyList<InventoryRow> ending,
        List<SkippedItemDto> skipped, ComparisonResult comparison,
        IReadOnlyList<PackageCheckRow> packageChecks,
        DateTime? abortedAt = null)
    {
        using var wb = new XLWorkbook();

        var startingSheet = wb.Worksheets.Add("Starting");
        WriteHeader(startingSheet, "Starting Inventory", sessionName, completedAt);
        // Header row 9 matches the layout from WriteHeader; data begins on row 10.
        WriteTable(startingSheet, 9, starting, InventoryColumns());

        var skippedSheet = wb.Worksheets.Add("Skipped");
        WriteHeader(skippedSheet, "Skipped Inventory", sessionName, completedAt);
        WriteTable(skippedSheet, 9, skipped, SkippedColumns());

        var endingSheet = wb.Worksheets.Add("Ending");
        WriteHeader(endingSheet, "Ending Inventory", sessionName, completedAt);
        WriteTable(endingSheet, 9, ending, InventoryColumns());

        var changesSheet = wb.Worksheets.Add("Comparison-Changes");
        WriteHeader(changesSheet, "Comparison - Changes", sessionName, completedAt);
        WriteTable(changesSheet, 9, comparison.Changes, ChangeColumns());

        var pcSheet = wb.Worksheets.Add("Package Check");
        WriteHeader(pcSheet, "Package Check", sessionName, completedAt);
        WriteTable(pcSheet, 9, packageChecks, PackageCheckColumns());
        // An empty list leaves only the header row from WriteTable, so this notice fills the first
        // data cell.
        if (packageChecks.Count == 0)
            pcSheet.Cell(10, 1).Value = "No package issues";

        // The totals sheet is written last, so it is the final tab of the workbook.
        WriteTotalsSheet(wb, comparison.Totals, sessionName, completedAt, abortedAt);
        wb.SaveAs(path);
    }

    /// <summary>
    /// The Comparison - Totals sheet: one labelled value per row, then an aborted notice when
    /// the session was aborted.
    /// </summary>
    private static void WriteTotalsSheet(XLWorkbook wb, ComparisonTotals t, string sessionName, DateTime completedAt, DateTime? abortedAt)
    {
        // This sheet gets a two-column label and value list instead of a table.
        var ws = wb.Worksheets.Add("Comparison-Totals");
        WriteHeader(ws, "Comparison - Totals", sessionName, completedAt);

        // The (object) cast lets int counts and decimal amounts share one tuple array. The
        // (string?)null casts let the format element type-check for the unformatted count rows.
        var rows = new[]
        {
            ("Starting On Hand Qty", (object)t.StartOnHand, QtyFormat),
            ("Ending On Hand Qty", t.EndOnHand, QtyFormat),
            ("On Hand Qty Delta", t.OnHandDelta, QtyFormat),
            ("Starting Inventory Value", t.StartValue, "$#,##0.00"),
            ("Ending Inventory Value", t.EndValue, "$#,##0.00"),
            ("Inventory Value Delta", t.ValueDelta, "$#,##0.00"),
            ("Starting Line Count", t.StartLineCount, (string?)null),
            ("Ending Line Count", t.EndLineCount, (string?)null),
            ("Line Count Delta", t.LineCountDelta, (string?)null),
            ("Items Changed", t.ItemsChanged, (string?)null),
            ("Items Added (Found)", t.ItemsAdded, (string?)null),
            ("Items Written Off", t.ItemsWrittenOff, (string?)null),
            ("Items Moved", t.ItemsMoved, (string?)null)
        };

        // Row 9 lines up with the other sheets' table start below the header block.
        var r = 9;
        foreach (var (label, value, format) in rows)
        {
            ws.Cell(r, 1).Value = label;
            ws.Cell(r, 1).Style.Font.Bold = true;
            var valueCell = ws.Cell(r, 2);
            // Each value is stored as decimal, so counts and amounts are the same cell type.
            valueCell.Value = Convert.ToDecimal(value);
            if (format is not null) valueCell.Style.NumberFormat.Format = format;
            r++;
        }

        if (abortedAt is DateTime aborted)
        {
            // With 13 rows written at 9 to 21, r is 22 here, so row 22 stays blank and the notice
            // goes on row 23.
            r++; // one blank row, then the aborted notice
            ws.Cell(r, 1).Value = "Stocktake Aborted";
            ws.Cell(r, 1).Style.Font.Bold = true;
            ws.Cell(r, 2).Value = ExportDates.DateAndShortTime(TimezoneService.ConvertUtcToLocal(aborted));
        }

        ws.Columns().AdjustToContents();
    }

    internal static void WriteFoundAndVariancesWorkbook(string path, string sessionName, DateTime completedAt,
        List<SessionItemData> sessionItems, List<ResolutionData> resolutions,
        Dictionary<string, List<EvidencePhoto>>? photosByItem = null, string? photosNotice = null,
        IReadOnlyDictionary<int, string>? storeDisplay = null)
    {
        // The workbook holds three sheets in order: Found, Variances and Notes & Photos.
        using var wb = new XLWorkbook();
        // Callers that pass no photos get an empty case-insensitive map, so the lookups below work
        // without null checks.
        photosByItem ??= new Dictionary<string, List<EvidencePhoto>>(StringComparer.OrdinalIgnoreCase);

        // An item is Found when its resolution added a new record and was not handled on the primary.
        var foundResolutionItemIds = resolutions
            .Where(r => FoundResolutions.Contains(r.SelectedResolution) && string.IsNullOrEmpty(r.Outcome))
            .Select(r => r.ItemId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Any HANDLED-ON-PRIMARY resolution on an item removes that item from the Found sheet,
        // whatever its other resolutions are.
        var subsumedItemIds = resolutions
            .Where(r => string.Equals(r.SelectedResolution, "HANDLED-ON-PRIMARY", StringComparison.OrdinalIgnoreCase))
            .Select(r => r.ItemId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When an item has several resolutions the last one wins; it supplies Found's cost and
        // value and the evidence outcome label.
        var resolutionByItemId = resolutions
            .GroupBy(r => r.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

        // An item is listed only when it is extra, has an outcome-less add-new-record resolution
        // and is not subsumed.
        var found = sessionItems
            .Where(i => i.IsExtra && foundResolutionItemIds.Contains(i.Id) && !subsumedItemIds.Contains(i.Id))
            .Select(i => new FoundRow(i, resolutionByItemId.GetValueOrDefault(i.Id)))
            .ToList();

        var foundSheet = wb.Worksheets.Add("Found");
        WriteHeader(foundSheet, "Found Inventory", sessionName, completedAt);
        WriteTable(foundSheet, 9, found, FoundColumns());

        // The first session item wins for a repeated id, so the variance rows have a single item
        // to read notes and extra fields from.
        var workbookSessionItemById = sessionItems
            .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var resolutionsById = IndexById(resolutions);

        // There is one row per resolution carrying a variance type, so an item with several such
        // resolutions appears several times.
        var variances = resolutions
            .Where(r => !string.IsNullOrEmpty(r.VarianceType))
            .Select(r => new VarianceRow(r, workbookSessionItemById.GetValueOrDefault(r.ItemId)))
            .ToList();

        var variancesSheet = wb.Worksheets.Add("Variances");
        WriteHeader(variancesSheet, "Variances", sessionName, completedAt);
        WriteTable(variancesSheet, 9, variances, VarianceColumns(resolutionsById));

        // Any item with a note, a notes list or a photo entry is included, sorted by location and
        // then roll/item number, both ignoring case. The outcome comes from the item's last
        // resolution, or is blank when there is none.
        var evidenceRows = sessionItems
            .Where(i => (i.Notes is { Count: > 0 }) || !string.IsNullOrWhiteSpace(i.Note) || photosByItem.ContainsKey(i.Id))
            .OrderBy(i => i.Location, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.RollItemNum, StringComparer.OrdinalIgnoreCase)
            .Select(i => new EvidenceRow(
                i,
                DisplayStore(i.Store, storeDisplay),
                resolutionByItemId.TryGetValue(i.Id, out var res) ? OutcomeLabel(res, resolutionsById) : string.Empty,
                LatestCount(i),
                ItemNotes(i),
                photosByItem.GetValueOrDefault(i.Id) ?? []))
            .ToList();

        var evidenceSheet = wb.Worksheets.Add("Notes & Photos");
        WriteHeader(evidenceSheet, "Notes & Photos", sessionName, completedAt);
        // The notice is null when photos loaded, so the sheet writer gets text only when the
        // photos were missing or not ready.
        StocktakeEvidenceSheet.Write(evidenceSheet, 9, evidenceRows, photosNotice);

        wb.SaveAs(path);
    }

    /// <summary>
    /// One sheet per resolution kind. "Not Processed" (every resolution with an outcome that
    /// is not a landed move destination) is written only when such rows exist.
    /// </summary>
    internal static void WriteResolutionsWorkbook(string path, string sessionName, DateTime completedAt,
        List<ResolutionData> resolutions,
        List<SessionItemData>? sessionItems = null)
    {
        // The Automated and Manual sheets are always written. Not Processed is added only when
        // such rows exist.
        using var wb = new XLWorkbook();

        // && binds tighter than ||, so a move-without-adjustment appears here even when it was not
        // submitted or has no ZENLAVO method.
        var autoData = resolutions
            .Where(r => r.SuccessfulSubmit && AutomatedResolutions.Contains(r.SelectedResolution) &&
                        !string.IsNullOrEmpty(r.ZenlavoMethod1) ||
                        IsMoveWithoutAdjustment(r))
            .ToList();
        // Columns come from ResolutionData directly, since automated rows do not show item notes.
        var autoSheet = wb.Worksheets.Add("Automated");
        WriteHeader(autoSheet, "Automated Resolutions", sessionName, completedAt);
        WriteTable(autoSheet, 9, autoData, AutomatedColumns());

        // A MANUAL row recorded after a move also meets the Automated filter, so it is listed on
        // both sheets with the combined move label.
        var manualData = resolutions
            .Where(r => ManualResolutions.Contains(r.SelectedResolution) && string.IsNullOrEmpty(r.Outcome))
            .ToList();

        var manualSheet = wb.Worksheets.Add("Manual");
        WriteHeader(manualSheet, "Manual Resolutions", sessionName, completedAt);

        // The item list is optional; without it every note cell on these sheets is empty.
        var sessionItemById = (sessionItems ?? [])
            .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var manualRows = manualData.Select(r => new ResolutionItemRow(r, sessionItemById.GetValueOrDefault(r.ItemId))).ToList();
        WriteTable(manualSheet, 9, manualRows, ManualColumns());

        // This map lets a row with an outcome be checked against its pair, so landed move
        // destinations stay off the Not Processed sheet.
        var resolutionsById = IndexById(resolutions);
        var unprocessedOutcomes = resolutions
            .Where(r => !string.IsNullOrEmpty(r.Outcome) && !IsLandedMoveDestination(r, resolutionsById))
            .ToList();
        // When no row qualifies, the sheet is omitted entirely rather than written empty.
        if (unprocessedOutcomes.Count > 0)
        {
            var niSheet = wb.Worksheets.Add("Not Processed");
            WriteHeader(niSheet, "Not Processed Resolutions", sessionName, completedAt);
            var niRows = unprocessedOutcomes.Select(r => new ResolutionItemRow(r, sessionItemById.GetValueOrDefault(r.ItemId))).ToList();
            WriteTable(niSheet, 9, niRows, NotProcessedColumns());
        }
        // The workbook is saved only after every sheet is built, so a failure leaves no partly
        // written Resolutions file.
        wb.SaveAs(path);
    }

    /// <summary>
    /// Found Qty is the latest recorded count. Cost and value prefer the resolution's updated
    /// figures and fall back to the item's snapshot.
    /// </summary>
    private static IReadOnlyList<ReportColumn<FoundRow>> FoundColumns() =>
    [
        new("Location", r => r.Item.Location, ColumnKind.Text),
        new("PC", r => r.Item.ProdCode, ColumnKind.Text),
        new("Roll/Item #", r => r.Item.RollItemNum, ColumnKind.Text),
        new("Style/Desc", r => r.Item.StyleDesc, ColumnKind.Text),
        new("Color", r => r.Item.Color, ColumnKind.Text),
        new("Supplier", r => r.Item.Supplier, ColumnKind.Text),
        new("Manufacturer", r => r.Item.Manufacturer, ColumnKind.Text),
        new("Sidemark", r => r.Item.Sidemark, ColumnKind.Text),
        new("PO Number", r => r.Item.PoNum, ColumnKind.Text),
        new("Run Lot", r => r.Item.RunLot, ColumnKind.Text),
        new("Comments", r => r.Item.Comments, ColumnKind.Text),
        new("Unit", r => r.Item.Unit, ColumnKind.Text),
        new("Found Qty", r => LatestCount(r.Item), ColumnKind.Number, QtyFormat),
        new("Gross Cost", r => r.Resolution?.UpdatedCost ?? r.Item.GrossCost, ColumnKind.Number, "$#,##0.00"),
        new("Gross Value", r => r.Resolution?.UpdatedGrossValue ?? r.Item.GrossValue, ColumnKind.Number, "$#,##0.00"),
        new("Found By", r => r.Item.Count1ByUserName, ColumnKind.Text),
        new("Found At", r => FormatLocal(r.Item.LastCountSubmittedAt), ColumnKind.Text),
        new("Notes", r => ItemNotes(r.Item), ColumnKind.LongText),
    ];

    /// <summary>
    /// Most fields come from the resolution itself. Only sidemark, PO, run lot, comments and notes
    /// need the matched item and are blank when there is none.
    /// </summary>
    private static IReadOnlyList<ReportColumn<VarianceRow>> VarianceColumns(
        IReadOnlyDictionary<string, ResolutionData> resolutionsById) =>
    [
        new("Location", r => r.Resolution.Location, ColumnKind.Text),
        new("PC", r => r.Resolution.ProdCode, ColumnKind.Text),
        new("Roll/Item #", r => r.Resolution.RollItemNum, ColumnKind.Text),
        new("Style/Desc", r => r.Resolution.StyleDesc, ColumnKind.Text),
        new("Color", r => r.Resolution.Color, ColumnKind.Text),
        new("Sidemark", r => r.Item?.Sidemark, ColumnKind.Text),
        new("PO Number", r => r.Item?.PoNum, ColumnKind.Text),
        new("Run Lot", r => r.Item?.RunLot, ColumnKind.Text),
        new("Comments", r => r.Item?.Comments, ColumnKind.Text),
        new("Unit", r => r.Resolution.Unit, ColumnKind.Text),
        new("Expected Qty", r => r.Resolution.ExpectedQty, ColumnKind.Number, QtyFormat),
        new("Counted Qty", r => r.Resolution.CountedQty, ColumnKind.Number, QtyFormat),
        new("Variance Qty", r => r.Resolution.VarianceQty, ColumnKind.Number, QtyFormat),
        new("Unit Cost", r => r.Resolution.OriginalCost, ColumnKind.Number, "$#,##0.00"),
        new("Orig Value", r => r.Resolution.OrigGrossValue, ColumnKind.Number, "$#,##0.00"),
        new("Variance $", r => r.Resolution.VarianceDollars, ColumnKind.Number, "$#,##0.00"),
        new("Classification", r => ResolutionLabels.ForVarianceType(r.Resolution.VarianceType), ColumnKind.Text),
        new("Suggested Resolution", r => ResolutionLabels.ForResolution(r.Resolution.DefaultResolution), ColumnKind.Text),
        new("Outcome", r => OutcomeLabel(r.Resolution, resolutionsById), ColumnKind.Text),
        new("Notes", r => ItemNotes(r.Item), ColumnKind.LongText),
    ];

    /// <summary>
    /// Method names are joined into one text cell, and submit times are shown in local time.
    /// </summary>
    private static IReadOnlyList<ReportColumn<ResolutionData>> AutomatedColumns() =>
    [
        new("Location", r => r.Location, ColumnKind.Text),
        new("PC", r => r.ProdCode, ColumnKind.Text),
        new("Roll/Item #", r => r.RollItemNum, ColumnKind.Text),
        new("Style/Desc", r => r.StyleDesc, ColumnKind.Text),
        new("Accepted Resolution", r => AutomatedResolutionLabel(r), ColumnKind.Text),
        new("Expected Qty", r => r.ExpectedQty, ColumnKind.Number, QtyFormat),
        new("Counted Qty", r => r.CountedQty, ColumnKind.Number, QtyFormat),
        new("Submitted Qty", r => r.SubmittedQty, ColumnKind.Number, QtyFormat),
        new("Variance $", r => r.VarianceDollars, ColumnKind.Number, "$#,##0.00"),
        new("ZENLAVO Method(s)", r => JoinMethods(r), ColumnKind.Text),
        new("Updated Value", r => r.UpdatedGrossValue, ColumnKind.Number, "$#,##0.00"),
        new("Submitted At", r => FormatLocal(r.SubmittedAt), ColumnKind.Text),
    ];

    /// <summary>
    /// The accepted label here uses the combined move label for a MANUAL row recorded after a move.
    /// </summary>
    private static IReadOnlyList<ReportColumn<ResolutionItemRow>> ManualColumns() =>
    [
        new("Location", r => r.Resolution.Location, ColumnKind.Text),
        new("PC", r => r.Resolution.ProdCode, ColumnKind.Text),
        new("Roll/Item #", r => r.Resolution.RollItemNum, ColumnKind.Text),
        new("Style/Desc", r => r.Resolution.StyleDesc, ColumnKind.Text),
        new("Expected Qty", r => r.Resolution.ExpectedQty, ColumnKind.Number, QtyFormat),
        new("Counted Qty", r => r.Resolution.CountedQty, ColumnKind.Number, QtyFormat),
        new("Variance Qty", r => r.Resolution.VarianceQty, ColumnKind.Number, QtyFormat),
        new("Variance $", r => r.Resolution.VarianceDollars, ColumnKind.Number, "$#,##0.00"),
        new("Accepted Resolution", r => AcceptedResolutionLabel(r.Resolution), ColumnKind.Text),
        new("System Comment", r => r.Resolution.SystemComment, ColumnKind.Text),
        new("Notes", r => ItemNotes(r.Item), ColumnKind.LongText),
    ];

    /// <summary>
    /// Last Failure Reason shows the resolution's system comment alongside the raw outcome label.
    /// </summary>
    private static IReadOnlyList<ReportColumn<ResolutionItemRow>> NotProcessedColumns() =>
    [
        new("Location", r => r.Resolution.Location, ColumnKind.Text),
        new("PC", r => r.Resolution.ProdCode, ColumnKind.Text),
        new("Roll/Item #", r => r.Resolution.RollItemNum, ColumnKind.Text),
        new("Style/Desc", r => r.Resolution.StyleDesc, ColumnKind.Text),
        new("Color", r => r.Resolution.Color, ColumnKind.Text),
        new("Unit", r => r.Resolution.Unit, ColumnKind.Text),
        new("Expected Qty", r => r.Resolution.ExpectedQty, ColumnKind.Number, QtyFormat),
        new("Counted Qty", r => r.Resolution.CountedQty, ColumnKind.Number, QtyFormat),
        new("Variance Qty", r => r.Resolution.VarianceQty, ColumnKind.Number, QtyFormat),
        new("Variance $", r => r.Resolution.VarianceDollars, ColumnKind.Number, "$#,##0.00"),
        new("Classification", r => ResolutionLabels.ForVarianceType(r.Resolution.VarianceType), ColumnKind.Text),
        new("Selected Resolution", r => ResolutionLabels.ForResolution(r.Resolution.SelectedResolution), ColumnKind.Text),
        new("Outcome", r => ResolutionLabels.ForOutcome(r.Resolution.Outcome), ColumnKind.Text),
        new("Last Failure Reason", r => r.Resolution.SystemComment, ColumnKind.Text),
        new("Notes", r => ItemNotes(r.Item), ColumnKind.LongText),
    ];

    /// <summary>
    /// Empty method names are skipped, so one method shows without a trailing separator and none
    /// gives an empty cell.
    /// </summary>
    private static string JoinMethods(ResolutionData r) =>
        string.Join(", ", new[] { r.ZenlavoMethod1, r.ZenlavoMethod2 }.Where(m => !string.IsNullOrEmpty(m)));

    // The most recent count recorded for the item: the highest count attempt that has a qty.
    private static decimal? LatestCount(SessionItemData i) =>
        i.Count4Qty ?? i.Count3Qty ?? i.Count2Qty ?? i.Count1Qty;

    /// <summary>
    /// A resolution with no matching item gets an empty notes cell instead of failing on null.
    /// </summary>
    private static string ItemNotes(SessionItemData? item) =>
        item is null ? string.Empty : StocktakeNoteText.Compose(item.Notes, item.Note);

    /// <summary>
    /// Number writes a decimal with an optional format, LongText wraps at a fixed width, and Text
    /// writes a plain string.
    /// </summary>
    private enum ColumnKind { Text, LongText, Number }

    /// <summary>
    /// One report column: its header text, a function pulling the value off the source row,
    /// a display kind and, for numeric columns, an optional number format applied on every row.
    /// </summary>
    private sealed record ReportColumn<T>(string Header, Func<T, object?> Value, ColumnKind Kind, string? NumberFormat = null);

    /// <summary>
    /// A found item (<c>IsExtra</c>) and the resolution that carried it in — kept together so
    /// Found's columns can read the resolution's own cost/value.
    /// </summary>
    private sealed record FoundRow(SessionItemData Item, ResolutionData? Resolution);

    /// <summary>
    /// A resolution paired with its session item, where one resolves.
    /// </summary>
    private sealed record ResolutionItemRow(ResolutionData Resolution, SessionItemData? Item);

    /// <summary>
    /// A resolution carrying a variance type, paired with its session item where one resolves.
    /// </summary>
    private sealed record VarianceRow(ResolutionData Resolution, SessionItemData? Item);
}
