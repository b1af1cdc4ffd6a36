// App/Stocktake/StartingServiceCodeSync.cs
// Keeps the cloud's Last Started Service Code fresh: reads the current starting
// sales order number from ZENLAVO and pushes it to both copies, cloud then local.
// Best-effort by contract: failures are logged and swallowed.

using System.Globalization;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;

namespace Boost.App.Stocktake;

public class StartingServiceCodeSync
{
    /// <summary>
    /// The BoostOptions key that holds the local copy, stored as an invariant-culture integer
    /// string.
    /// </summary>
    public const string OptionKey = "StartingServiceCode";

    private readonly IStartingServiceCodeReader m_reader;
    private readonly IStocktakeCloudApiClient m_cloudApiClient;
    private readonly IStocktakeRepository m_repository;

    public StartingServiceCodeSync(IStartingServiceCodeReader reader, IStocktakeCloudApiClient cloudApiClient, IStocktakeRepository repository)
    {
        m_reader = reader;
        m_cloudApiClient = cloudApiClient;
        m_repository = repository;
    }

    /// <summary>
    /// One best-effort pass: read ZENLAVO, push cloud, save locally. Read and
    /// local failures are dead ends (logged, swallowed); a cloud failure keeps
    /// the local save.
    /// </summary>
    public async Task RunAsync()
    {
        try
        {
            var code = await m_reader.ReadAsync();
            // A null read means there is nothing to sync, so neither copy is touched and nothing
            // is logged.
            if (code == null)
                return;

            // The cloud push goes first and swallows its own failures, so the local save below
            // still runs when the cloud is unreachable.
            await ReportToCloudAsync(code.Value);
            await m_repository.UpdateBoostOptionAsync(OptionKey,
                code.Value.ToString(CultureInfo.InvariantCulture));
            AppLog.Info($"Starting service code synced from ZENLAVO: {code.Value}");
        }
        catch (Exception ex)
        {
            // Catches reader and local-save failures so that a background sync never surfaces to
            // the caller.
            AppLog.Error("Starting service code sync failed", ex);
        }
    }

    // A failed cloud push is logged only: the local copy stays current even
    // when the cloud copy falls behind until the next push.
    private async Task ReportToCloudAsync(int code)
    {
        try
        {
            var apiResult = await m_cloudApiClient.UpdateStartingServiceCodeAsync(code);
            // A non-success result is logged with its error code; there is no retry here, so the
            // cloud catches up only on the next run.
            if (!apiResult.Success)
                AppLog.Error($"Could not report the starting service code to the cloud ({apiResult.ErrorCode}): " +
                    apiResult.Message);
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not report the starting service code to the cloud", ex);
        }
    }
}
