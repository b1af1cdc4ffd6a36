/*
 * Sends a feedback request as JSON and turns the reply into a success flag, an error message and
 * the ticket number the server assigned. A network failure, cancellation or unreadable reply
 * becomes an error message too.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.Stocktake;

namespace Boost.App.Core.Services;

/// <summary>Posts user feedback to the cloud API's <c>feedback.submit</c> endpoint.</summary>
public sealed class FeedbackApiClient : IFeedbackApiClient
{
    private const string SubmitPath = "feedback.submit";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IAuthenticationService _authService;

    public FeedbackApiClient(HttpClient httpClient, IAuthenticationService authService)
    {
        _httpClient = httpClient;
        _authService = authService;
    }

    public async Task<(bool Success, string? Error, int? FeedbackId)> SubmitFeedbackAsync(FeedbackSubmitRequest request)
    {
        try
        {
            using var response = await _httpClient.PostAsJsonAsync($"{_authService.ApiBaseUrl}/{SubmitPath}", request, JsonOptions);
            // The body is read even on an error status, so its message can be shown. A body that
            // is not JSON ends in the catch below.
            var envelope = await response.Content.ReadFromJsonAsync<ApiResponse<FeedbackSubmitResult>>(JsonOptions);
            if (response.IsSuccessStatusCode && envelope is { Success: true })
                return (true, null, envelope.Data?.TicketNumber);
            // Without a message, the status code is quoted instead, e.g. "The server answered
            // 500."
            return (false, envelope?.Message is { Length: > 0 } message ? message : $"The server answered {(int)response.StatusCode}.", null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            return (false, "Feedback could not be sent: " + ex.Message, null);
        }
    }
}
