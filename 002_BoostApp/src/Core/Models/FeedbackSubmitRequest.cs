/*
 * JSON shapes for submitting feedback and reading the reply. The request carries a type, a
 * message, optional feature and sub-feature codes, and optional attachments, each holding base64
 * data, a content type and a file name. The result holds only a ticket number.
 */
using System.Text.Json.Serialization;

namespace Boost.App.Core.Models;

public class FeedbackSubmitRequest
{
    [JsonPropertyName("applicationCode")]
    public string ApplicationCode { get; set; } = "BOOST";

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// FeatureCode, SubFeatureCode and Attachments have no default and stay null when unset.
    /// </summary>
    [JsonPropertyName("featureCode")]
    public string FeatureCode { get; set; }

    [JsonPropertyName("subFeatureCode")]
    public string SubFeatureCode { get; set; }

    [JsonPropertyName("attachments")]
    public List<FeedbackAttachmentRequest> Attachments { get; set; }
}

public class FeedbackAttachmentRequest
{
    [JsonPropertyName("base64Data")]
    public string Base64Data { get; set; } = string.Empty;

    [JsonPropertyName("contentType")]
    public string ContentType { get; set; } = "image/jpeg";

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;
}

public class FeedbackSubmitResult
{
    [JsonPropertyName("ticketNumber")]
    public int TicketNumber { get; set; }
}
