using System.Collections.ObjectModel;
using Boost.App.Core.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// The "Start Counting" step: the summary of what will be counted, then the start itself —
/// the master list uploaded to the draft session, the session activated, the items the checks left
/// out recorded as skipped — and the session opened in Counting. A Count by Location refusal
/// names the locations and offers the invalid-locations check.
/// </summary>
public sealed partial class StartStepViewModel : ObservableObject
{
    private readonly IStocktakeService _service;
    private CloudStocktakeSession? _session;
    private DataChecksStepViewModel? _checks;

    public StartStepViewModel(IStocktakeService service) => _service = service;

    /// <summary>Raised once the session is active, with the session to open.</summary>
    public event Func<CloudStocktakeSession, Task>? StartCompleted;

    /// <summary>Raised when the manager chooses to fix the locations Count by Location refused.</summary>
    public event Func<Task>? GoToInvalidLocationsRequested;

    /// <summary>Raised once the items are on the server, so the setup is not rebuilt under them.</summary>
    public event Action? UploadSucceeded;

    public ObservableCollection<string> SummaryLines { get; } = [];

    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private string? _progressText;
    [ObservableProperty] private bool _canGoToInvalidLocations;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool _isBusy;

    /// <summary>Takes the draft session, the summary of the setup and the checks whose items are counted or skipped.</summary>
    public void Prepare(CloudStocktakeSession? draft, StocktakeSessionOptions options, SetupSummaryInput input, DataChecksStepViewModel checks)
    {
        _session = draft;
        _checks = checks;
        SummaryLines.Clear();
        foreach (var line in SetupSummaryBuilder.Build(input))
            SummaryLines.Add(line);
        ErrorText = null;
        ProgressText = null;
        CanGoToInvalidLocations = false;
    }

    private bool CanStart() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        if (_session is null || _checks is null)
        {
            ErrorText = "Save the stocktake details before starting it.";
            return;
        }

        IsBusy = true;
        ErrorText = null;
        CanGoToInvalidLocations = false;
        try
        {
            var items = MasterListBuilder.Build(_checks.Review.IncludedItems);
            ProgressText = "Uploading the items to count...";
            var upload = await _service.UploadStocktakeItemsAsync(_session.SessionId, items,
                (done, total) => ProgressText = $"Uploaded {done:N0} of {total:N0} items...");
            if (upload.Success || upload.ActivationFailed)
                UploadSucceeded?.Invoke();
            if (!upload.Success)
            {
                CanGoToInvalidLocations = upload.EnforcementFailure is not null;
                ErrorText = upload.EnforcementFailure is { } failure
                    ? StocktakeApiErrors.DescribeEnforcementFailure(failure)
                    : upload.ErrorMessage;
                return;
            }

            ProgressText = "Recording the items left out...";
            if (!await _service.RecordSkippedItemsAsync(_session.SessionId, SkippedItems(_checks)))
                AppLog.Warn($"Stocktake start: the skipped items of {_session.SessionId} could not be recorded.");

            ProgressText = null;
            _session.Status = "Active";
            if (StartCompleted is { } started)
                await started(_session);
        }
        catch (Exception ex)
        {
            AppLog.Error("Stocktake setup: the stocktake could not be started", ex);
            ErrorText = "The stocktake couldn't be started. " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            ProgressText = null;
        }
    }

    [RelayCommand]
    private Task GoToInvalidLocationsAsync() => GoToInvalidLocationsRequested?.Invoke() ?? Task.CompletedTask;

    /// <summary>Every item a check leaves out, once, with the reason of the first check that left it out.</summary>
    private static List<SkippedItemDto> SkippedItems(DataChecksStepViewModel checks)
    {
        var skipped = new Dictionary<string, SkippedItemDto>();
        void Add(IEnumerable<InventoryPreviewItem> items, string reason)
        {
            foreach (var item in items)
                skipped.TryAdd(item.Key, new SkippedItemDto
                {
                    Location = item.Location, Store = item.StoreCode.ToString(), ProdCode = item.ProdCode, RollItemNum = item.RollItemNum,
                    Unit = item.Unit, Supplier = item.Supplier, Manufacturer = item.Manufacturer, StyleDesc = item.StyleDesc,
                    Color = item.Color, OnHandQty = item.AmtOnHand, UnitConversion = item.UnitConversion, GrossCost = item.GrossCost,
                    GrossValue = item.GrossValue, Received = item.AmtRcvd, Reserved = item.AmtResv, Available = item.AmtAvail,
                    Used = item.AmtUsed, Sidemark = item.Sidemark, PoNum = item.PoNum, RunLot = item.RunLot, Comments = item.Comments,
                    SkipReason = reason,
                });
        }
        Add(checks.Uncosted.Items, "No cost");
        if (checks.InvalidLocations.Applicable)
            Add(checks.InvalidLocations.UnfixedItems, "Invalid location");
        Add(checks.Review.ExcludedItems, "Excluded on review");
        return [.. skipped.Values];
    }
}
