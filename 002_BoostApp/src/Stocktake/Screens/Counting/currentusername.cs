/*
 * Gives the signed-in user's full name, or the email when the full name is blank. It returns null
 * when the current application is not App or no one is authenticated.
 */
using Boost.App.Core.Services;

namespace Boost.App.Stocktake.Screens.Counting
{
    public static class CurrentUserName
    {
        public static string? Resolve()
        {
            if (System.Windows.Application.Current is not App)
            {
                return null;
            }

            var auth = App.GetService<IAuthenticationService>();
            if (!auth.IsAuthenticated)
            {
                return null;
            }

            var full = auth.CurrentUser.FullName;
            return string.IsNullOrWhiteSpace(full) ? auth.CurrentUser.Email : full;
        }
    }
}
