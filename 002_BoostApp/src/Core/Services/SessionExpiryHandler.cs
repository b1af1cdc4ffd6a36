/*
 * Watches every response that passes through this HTTP pipeline handler. On a 401 it asks the
 * authentication service to handle the expired session, then passes the response on unchanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Boost.App.Core.Services
{
    /// <summary>
    /// Intercepts 401 responses from the Cloud API and hands them to the
    /// authentication service.
    /// </summary>
    public class SessionExpiryHandler : DelegatingHandler
    {
        private readonly IServiceProvider _serviceProvider;

        public SessionExpiryHandler(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The authentication service is resolved from the provider at the moment a 401
                // arrives.
                var authService = _serviceProvider.GetRequiredService<IAuthenticationService>();
                await authService.HandleUnauthorizedResponseAsync();
            }

            // The 401 still reaches the caller, which is why OrganizationApiClient checks for it
            // and returns an empty list.
            return response;
        }
    }
}
