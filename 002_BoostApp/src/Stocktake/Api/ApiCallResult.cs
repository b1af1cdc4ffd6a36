using System.Text.Json;

namespace Boost.App.Stocktake.Api;

/// <summary>
/// Uniform result of a stocktake API call: carries the fields of the <c>ApiResponse&lt;T&gt;</c>
/// envelope (<c>data</c> / <c>errorCode</c> / <c>message</c> / <c>additionalInfo</c>) and the
/// HTTP status. <see cref="IsTransportFailure"/> is true when the server could not be reached at all.
/// </summary>
public sealed class ApiCallResult<T>
{
    /// <summary>True when the HTTP call returned a success status.</summary>
    public bool Success { get; init; }

    /// <summary>Raw HTTP status code, or <c>null</c> on a transport failure.</summary>
    public int? StatusCode { get; init; }

    /// <summary>The envelope's <c>data</c> payload when the call succeeded.</summary>
    public T? Data { get; init; }

    /// <summary>The envelope's machine-readable <c>errorCode</c>, if the call failed.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>The envelope's <c>message</c>, if the call failed.</summary>
    public string? Message { get; init; }

    /// <summary>The envelope's <c>additionalInfo</c>, if present.</summary>
    public JsonElement? AdditionalInfo { get; init; }

    /// <summary>True when the call could not reach the server at all (nothing was returned).</summary>
    public bool IsTransportFailure { get; init; }
}
