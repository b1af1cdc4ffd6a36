/*
 * Gates an inventory maintenance run on stocktake state, database permissions and the user's
 * confirmation, then runs it and reports the outcome. StocktakeBlock carries the reason a run
 * can't start, and GetBlockAsync builds one from the cloud API's list of in-progress stocktakes.
 * RunAsync drives a fixed sequence through the dialogs: block check, permission check with an
 * optional grant and re-read, other-session check, a second block check, confirmation, a last
 * block check, then the run behind a progress dialog. Once the run has returned a result, RunAsync
 * returns that result even when loading its details, showing the summary or exporting fails.
 */
using Boost.App.Core.Logging;
using Boost.App.Stocktake;
using Boost.App.Stocktake.Api;

namespace Boost.App.Tools.InventoryMaintenance;

/// <summary>
/// Inventory maintenance, like a stocktake's own actions, can't start while another stocktake
/// has already been cut from Boost but not closed off in ZENLAVO.
/// </summary>
public sealed record StocktakeBlock(string? Reason)
{
    /// <summary>
    /// The cast makes null select the string? constructor rather than the record's copy
    /// constructor, which would also accept a bare null.
    /// </summary>
    public static StocktakeBlock None { get; } = new((string?)null);

    public bool IsBlocked => Reason is not null;
}

public sealed class InventoryMaintenanceRunner(
    IInventoryMaintenanceService service,
    IStocktakeCloudApiClient apiClient,
    Func<string> boostUser)
{
    /// <summary>
    /// A transport failure counts as a block: without an answer, nothing confirms that no
    /// stocktake is in progress.
    /// </summary>
    public async Task<StocktakeBlock> GetBlockAsync()
    {
        var result = await apiClient.GetInProgressStocktakesAsync();
        // A failed call, a transport failure and missing data all produce the same retry message.
        if (!result.Success || result.IsTransportFailure || result.Data is null)
        {
            return new StocktakeBlock(
                "Boost couldn't confirm that no stocktake is in progress. Try again.");
        }

        // With two stocktakes in progress the block's text comes from both of them; an empty list
        // gives None, so IsBlocked is false.
        return result.Data.Count > 0
            ? new StocktakeBlock(InventoryMaintenanceText.BlockedByStocktakes(result.Data))
            : StocktakeBlock.None;
    }

    /// <summary>Null when the run was stopped or failed before it finished starting; the run's result otherwise.</summary>
    public async Task<MaintenanceRunResult?> RunAsync(IInventoryMaintenanceDialogs dialogs)
    {
        // Only assigned inside the try, and every path out of the try that doesn't assign it
        // returns null.
        MaintenanceRunResult result;
        try
        {
            if ((await GetBlockAsync()).Reason is { } block)
            {
                dialogs.ShowBlocked(block);
                return null;
            }

            var permissions = await service.GetPermissionsAsync();
            if (!permissions.CanUpdateInventory)
            {
                if (await dialogs.RequestGrantAsync(permissions) is null)
                {
                    return null;
                }

                // Permissions are read again because a non-null answer from the grant dialog isn't
                // taken as proof the login can now update inventory.
                permissions = await service.GetPermissionsAsync();
                if (!permissions.CanUpdateInventory)
                {
                    dialogs.ShowFailure(
                        "Boost still doesn't have permission to correct inventory figures. Contact your IT administrator.");
                    return null;
                }
            }

            // A failed check is treated the same as finding another session: the DBA, not the
            // probe, decides whether it's safe to continue.
            var otherSessions = await service.GetOtherSessionsAsync();
            // The run continues without asking only when the check ran and found no sessions; the
            // dialog also gets the probe so it can check again.
            if ((!otherSessions.CouldCheck || otherSessions.Sessions.Any())
                && !await dialogs.ConfirmOtherSessionsAsync(otherSessions, service.GetOtherSessionsAsync))
            {
                return null;
            }

            // Checked again because the grant and session dialogs can take a while.
            if ((await GetBlockAsync()).Reason is { } blockAgain)
            {
                dialogs.ShowBlocked(blockAgain);
                return null;
            }

            if (!dialogs.ConfirmRun())
            {
                return null;
            }

            // Once more, after the confirmation, in case a stocktake was cut while they were reading it.
            if ((await GetBlockAsync()).Reason is { } blockOnceMore)
            {
                dialogs.ShowBlocked(blockOnceMore);
                return null;
            }

            var windowsUser = $"{Environment.UserDomainName}\\{Environment.UserName}";

            // The Boost user is only read when the run actually starts, inside the lambda.
            result = await dialogs.RunWithProgressAsync(
                "Running inventory maintenance...",
                () => service.RunAsync(windowsUser, boostUser()));
        }
        catch (Exception ex)
        {
            // Any exception up to the end of the run, including from the run itself, ends here
            // without a result.
            dialogs.ShowFailure(InventoryMaintenanceText.Failed(ex.Message));
            return null;
        }

        if (result.Status == MaintenanceRunStatus.Unknown)
        {
            dialogs.ShowFailure(
                "Boost lost contact with the database while inventory maintenance was running, so it can't tell whether the run finished. " +
                "Check the run history on the Inventory Maintenance screen in a few minutes; if the run shows as Applied, you can export its change log there.");
            // The result is still returned so the caller sees the Unknown status.
            return result;
        }

        if (result.Status == MaintenanceRunStatus.Failed)
        {
            dialogs.ShowFailure(
                result.IsZenlavoBusy
                    ? "ZENLAVO is busy updating inventory. Try again in a few minutes."
                    : InventoryMaintenanceText.Failed(result.ErrorMessage));
            return result;
        }

        MaintenanceRunDetail detail;
        try
        {
            // The run has already finished here, so a failure only loses the change list, not the
            // run.
            detail = await service.GetRunDetailAsync(result.RunId);
        }
        catch (Exception)
        {
            dialogs.ShowFailure(
                "Inventory maintenance completed, but Boost couldn't load the list of changes. You can export the change log later from the run history on the Inventory Maintenance screen.");
            return result;
        }

        try
        {
            dialogs.ShowSummary(detail);
        }
        catch (Exception ex)
        {
            // Only logged, so the user is still offered the export.
            AppLog.Error("The inventory maintenance summary could not be shown", ex);
        }

        try
        {
            // The suggested name comes from the run's start time; a null path means nothing is
            // saved.
            var savePath = dialogs.PickExportPath(
                InventoryMaintenanceExporter.DefaultFileName(detail.Run.StartedAt));
            if (savePath is not null)
            {
                InventoryMaintenanceExporter.Save(detail, savePath);
            }
        }
        catch (Exception ex)
        {
            dialogs.ShowExportError(ex.Message);
        }

        return result;
    }
}
