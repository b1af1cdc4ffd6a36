using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Boost.App.Stocktake;

// Outcome of an abort request.
//
//   StatusCode         the response's status code, known even when Success is false
//   IsTransportFailure the request could not be sent
//   IsUnconfirmed      the outcome of the request isn't known
public class AbortSessionResult
{
    /// <summary>
    /// Success and the Is* flags are independent; callers check the specific flags to tell failure
    /// kinds apart.
    /// </summary>
    public bool Success { get; init; }
    public int? StatusCode { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public bool IsTransportFailure { get; init; }
    public string? ErrorCode { get; init; }
    /// <summary>
    /// Filled when the abort is blocked, listing what must be resolved first.
    /// </summary>
    public List<ResolutionBlocker> Blockers { get; init; } = new();
    public string Status { get; init; } = string.Empty;
    public DateTime? CompletedAt { get; init; }
    public DateTime? AbortedAt { get; init; }
    public bool IsUnconfirmed { get; init; }
    /// <summary>
    /// These compare ErrorCode exactly; a null or differently cased code matches none of them.
    /// </summary>
    public bool IsBlocked => ErrorCode == "ABORT_BLOCKED";
    public bool IsLockNotHeld => ErrorCode == "LOCK_NOT_HELD";
    public bool IsInvalidSessionStatus => ErrorCode == "INVALID_SESSION_STATUS";
}

// Mirrors the backend ApiResponse<T>. AdditionalInfo carries extra information the
// Message alone can't express.
public class ApiResponse<T>
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Empty rather than null when the server sends no code.
    /// </summary>
    public string ErrorCode { get; init; } = string.Empty;
    public T? Data { get; init; }
    /// <summary>
    /// Null when absent; read as an object by ResolutionBlocker.ReadFrom.
    /// </summary>
    public JsonElement? AdditionalInfo { get; init; }
}
