/*
 * Contract for report controls: async initialization, an optional loading service, disposal, and a
 * null-default leave reason.
 */
using System.Threading.Tasks;
using Boost.App.Core.Services;

namespace Boost.App.Reports
{
    public interface IReportControl : System.IDisposable
    {
        Task InitializeControlAsync();
        void SetGlobalLoadingService(ILoadingService globalLoadingService);

        string LeaveBlockedReason => null;
    }
}
