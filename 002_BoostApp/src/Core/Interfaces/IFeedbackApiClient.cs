using Boost.App.Core.Models;

namespace Boost.App.Core.Interfaces;

/// <summary>
/// Client for submitting user feedback to the ZENLAVO API.
/// </summary>
public interface IFeedbackApiClient
{
    /// <summary>
    /// Submits user feedback for admin review.
    /// Returns success status, error message on failure, and the feedback ID on success.
    /// </summary>
    Task<(bool Success, string? Error, int? FeedbackId)> SubmitFeedbackAsync(FeedbackSubmitRequest request);
}
