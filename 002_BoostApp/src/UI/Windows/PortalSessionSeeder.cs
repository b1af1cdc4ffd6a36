using System.Threading;

using Boost.App.Core.Logging;
using Boost.App.Core.Services;

using Microsoft.Web.WebView2.Core;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// Keeps the shared WebView2 environment on the same login as the desktop by seeding the bearer
    /// and the mirrored user record into the page.
    /// </summary>
    internal sealed class PortalSessionSeeder
    {
        private readonly IAuthenticationService _auth;
        private readonly Func<CoreWebView2> _core;
        private readonly string _expectedOrigin;

        /// <summary>
        /// Id of the currently registered document-created script, or null when none is registered;
        /// only touched while holding _gate.
        /// </summary>
        private string? _seedScriptId;

        // Serializes seed/clear so the injected script cannot have many generations live at once.
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public PortalSessionSeeder(IAuthenticationService auth, Func<CoreWebView2> core, string expectedOrigin)
        {
            _auth = auth;
            _core = core;
            _expectedOrigin = expectedOrigin;
        }

        /// <summary>
        /// Registers the seed script for new documents; with <paramref name="applyToCurrentDocument"/>
        /// it also runs it in the document that is already loaded.
        /// </summary>
        public async Task SeedAsync(bool applyToCurrentDocument = false)
        {
            await _gate.WaitAsync();
            try
            {
                // The provider can yield null, so seeding or clearing before a core exists is a
                // silent no-op.
                var core = _core();
                if (core == null)
                    return;

                var token = _auth.CurrentToken;
                // With no token nothing is seeded, and any previously registered script stays in
                // place.
                if (string.IsNullOrEmpty(token))
                    return;

                var script = AuthInjectionScript.Seed(
                    _expectedOrigin,
                    token,
                    _auth.CurrentUser,
                    _auth.Features,
                    _auth.SubFeatures,
                    _auth.ExpiredFeatures,
                    _auth.TrialFeatures,
                    _auth.TrialSubFeatures,
                    _auth.FeatureEnforcement,
                    _auth.SessionId);

                // Removing the old registration before adding keeps exactly one seed script live,
                // so new documents never run stale values alongside current ones.
                if (_seedScriptId != null)
                {
                    core.RemoveScriptToExecuteOnDocumentCreated(_seedScriptId);
                    _seedScriptId = null;
                }

                // If the add throws, the id stays null and no script is tracked, so a later clear
                // has nothing to remove.
                _seedScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);

                // Document-created scripts only run on later navigations; the page already loaded
                // needs the script run directly to pick up the new login.
                if (applyToCurrentDocument)
                    await core.ExecuteScriptAsync(script);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Unregisters the seed script and removes the seeded localStorage keys from the current
        /// document.
        /// </summary>
        public async Task ClearAsync()
        {
            await _gate.WaitAsync();
            try
            {
                var core = _core();
                if (core == null)
                    return;

                if (_seedScriptId != null)
                {
                    core.RemoveScriptToExecuteOnDocumentCreated(_seedScriptId);
                    _seedScriptId = null;
                }
                // These keys must match what the seed script writes, or a logout leaves values
                // behind in the page.
                await core.ExecuteScriptAsync("localStorage.removeItem('authToken');localStorage.removeItem('user');localStorage.removeItem('sessionId');localStorage.removeItem('featureEnforcement');");
            }
            finally
            {
                _gate.Release();
            }
        }

        // Async void is unavoidable for an event handler; wrap-and-log so an un-awaited exception
        // can never reach the dispatcher and take the process down.
        public async void OnAuthenticationStateChanged(object? sender, AuthenticationStateChangedEventArgs e)
        {
            try
            {
                // A logout clears the page; any authenticated change reseeds both future and
                // current documents.
                if (!e.IsAuthenticated)
                {
                    await ClearAsync();
                    return;
                }

                await SeedAsync(applyToCurrentDocument: true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Portal session seed failed", ex);
            }
        }
    }
}
