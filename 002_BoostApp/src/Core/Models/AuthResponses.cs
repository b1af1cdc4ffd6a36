/*
 * Defines the JSON shapes for the authentication calls using System.Text.Json key mappings. Each
 * request derives from AuthRequest, and its constructor fixes the "function" name that tells the
 * endpoint which operation to run. Login, token validation and the heartbeat's PermissionsData
 * return the same group of entitlement lists: active, expired and trial features and sub-features.
 * Each trial entry also carries its own expiry. Every list starts empty, so a key missing from the
 * JSON leaves an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Boost.App.Core.Models;

// --- Requests ---

public class AuthRequest {
    /// <summary>
    /// Subclass constructors overwrite this empty default, so a bare AuthRequest would serialize
    /// with an empty function name.
    /// </summary>
    [JsonPropertyName( "function" )]
    public string Function { get; set; } = string.Empty;
}

public class LogoutRequest : AuthRequest {
    /// <summary>
    /// Set in the constructor so every new instance carries "logout" without the caller having to
    /// remember it.
    /// </summary>
    public LogoutRequest() => Function = "logout";

    [JsonPropertyName( "sessionId" )]
    public long SessionId { get; set; }
}

/// <summary>
/// Adds no fields of its own, so its body carries only the function name "validate".
/// </summary>
public class ValidateTokenRequest : AuthRequest {
    public ValidateTokenRequest() => Function = "validate";
}

public class HeartbeatRequest : AuthRequest {
    /// <summary>
    /// Like logout, it sends the function name together with a SessionId.
    /// </summary>
    public HeartbeatRequest() => Function = "heartbeat";

    [JsonPropertyName( "sessionId" )]
    public long SessionId { get; set; }
}

// --- Responses ---

public class LoginResponse {
    /// <summary>
    /// Success, ErrorCode and UserMessage are init-only, which System.Text.Json can still fill
    /// during deserialization.
    /// </summary>
    [JsonPropertyName( "success" )]
    public bool Success { get; init; }

    [JsonPropertyName( "token" )]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName( "temporaryToken" )]
    public string TemporaryToken { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an absent or null sessionId stays null instead of being read as 0.
    /// </summary>
    [JsonPropertyName( "sessionId" )]
    public long? SessionId { get; set; }

    [JsonPropertyName( "features" )]
    public List<string> Features { get; set; } = new();

    [JsonPropertyName( "subFeatures" )]
    public List<string> SubFeatures { get; set; } = new();

    [JsonPropertyName( "requiresPasswordChange" )]
    public bool RequiresPasswordChange { get; set; }

    [JsonPropertyName( "expiredFeatures" )]
    public List<string> ExpiredFeatures { get; set; } = new();

    [JsonPropertyName( "expiredSubFeatures" )]
    public List<string> ExpiredSubFeatures { get; set; } = new();

    /// <summary>
    /// Trial entries are objects with an expiry date rather than the plain codes used by Features.
    /// </summary>
    [JsonPropertyName( "trialFeatures" )]
    public List<TrialEntitlementInfo> TrialFeatures { get; set; } = new();

    [JsonPropertyName( "trialSubFeatures" )]
    public List<TrialEntitlementInfo> TrialSubFeatures { get; set; } = new();

    [JsonPropertyName( "user" )]
    public UserInfo? User { get; set; }

    [JsonPropertyName( "organization" )]
    public OrganizationInfo? Organization { get; set; }

    [JsonPropertyName( "storeIds" )]
    public List<int> StoreIds { get; set; } = new();

    [JsonPropertyName( "guiStores" )]
    public List<string> GuiStores { get; set; } = new();

    /// <summary>
    /// Typed as object, so with default serializer options the value arrives as a raw JsonElement
    /// for the caller to inspect.
    /// </summary>
    [JsonPropertyName( "additionalInfo" )]
    public object? AdditionalInfo { get; set; }

    [JsonPropertyName( "errorCode" )]
    public string ErrorCode { get; init; } = string.Empty;

    [JsonPropertyName( "errorMessage" )]
    public string ErrorMessage { get; set; } = string.Empty;

    [JsonPropertyName( "userMessage" )]
    public string UserMessage { get; init; } = string.Empty;

    [JsonPropertyName( "featureEnforcement" )]
    public List<FeatureEnforcementInfo> FeatureEnforcement { get; set; } = new();
}

/// <summary>
/// As a sealed record it compares by value across Code, Name and ExpiresAt.
/// </summary>
public sealed record TrialEntitlementInfo {
    [JsonPropertyName( "code" )]
    public string Code { get; init; } = string.Empty;

    [JsonPropertyName( "name" )]
    public string Name { get; init; }

    [JsonPropertyName( "expiresAt" )]
    public DateTime ExpiresAt { get; init; }
}

public class FeatureEnforcementInfo {
    [JsonPropertyName( "featureCode" )]
    public string FeatureCode { get; set; } = string.Empty;

    [JsonPropertyName( "enforcementType" )]
    public string EnforcementType { get; set; } = string.Empty;

    [JsonPropertyName( "enforceUserLimit" )]
    public bool EnforceUserLimit { get; set; }

    /// <summary>
    /// Both counts default to 0 when absent and are read together with EnforceUserLimit.
    /// </summary>
    [JsonPropertyName( "maxUsers" )]
    public int MaxUsers { get; set; }

    [JsonPropertyName( "currentUsers" )]
    public int CurrentUsers { get; set; }
}

public class ValidateTokenResponse {
    [JsonPropertyName( "isValid" )]
    public bool IsValid { get; set; }

    /// <summary>
    /// These ids are nullable, so a missing id can be told apart from 0.
    /// </summary>
    [JsonPropertyName( "userId" )]
    public long? UserId { get; set; }

    [JsonPropertyName( "orgId" )]
    public long? OrgId { get; set; }

    [JsonPropertyName( "sessionId" )]
    public long? SessionId { get; set; }

    [JsonPropertyName( "zenlavoSalesRep" )]
    public string ZenlavoSalesRep { get; set; } = string.Empty;

    [JsonPropertyName( "features" )]
    public List<string> Features { get; set; } = new();

    [JsonPropertyName( "expiredFeatures" )]
    public List<string> ExpiredFeatures { get; set; } = new();

    [JsonPropertyName( "subFeatures" )]
    public List<string> SubFeatures { get; set; } = new();

    [JsonPropertyName( "expiredSubFeatures" )]
    public List<string> ExpiredSubFeatures { get; set; } = new();

    [JsonPropertyName( "trialFeatures" )]
    public List<TrialEntitlementInfo> TrialFeatures { get; set; } = new();

    [JsonPropertyName( "trialSubFeatures" )]
    public List<TrialEntitlementInfo> TrialSubFeatures { get; set; } = new();
}

/// <summary>
/// Unlike the other types here it has no JSON key mappings, and all its members are init-only, so
/// it cannot change once constructed.
/// </summary>
public class SessionValidationResult {
    public bool IsValid { get; init; }

    public SessionValidationStatus Status { get; init; }

    public string Message { get; init; } = string.Empty;
}

// --- Heartbeat ---

public class HeartbeatData {
    [JsonPropertyName( "lastActivityAt" )]
    public DateTime LastActivityAt { get; set; }

    /// <summary>
    /// Stays null when the heartbeat reply has no permissions block.
    /// </summary>
    [JsonPropertyName( "permissions" )]
    public PermissionsData? Permissions { get; set; }
}

/// <summary>
/// Repeats the six entitlement lists of ValidateTokenResponse, so both can be handled the same way.
/// </summary>
public class PermissionsData {
    [JsonPropertyName( "features" )]
    public List<string> Features { get; set; } = new();

    [JsonPropertyName( "expiredFeatures" )]
    public List<string> ExpiredFeatures { get; set; } = new();

    [JsonPropertyName( "subFeatures" )]
    public List<string> SubFeatures { get; set; } = new();

    [JsonPropertyName( "expiredSubFeatures" )]
    public List<string> ExpiredSubFeatures { get; set; } = new();

    [JsonPropertyName( "trialFeatures" )]
    public List<TrialEntitlementInfo> TrialFeatures { get; set; } = new();

    [JsonPropertyName( "trialSubFeatures" )]
    public List<TrialEntitlementInfo> TrialSubFeatures { get; set; } = new();
}

// --- Feature usage ---

public class FeatureUsageRequest {
    /// <summary>
    /// Does not derive from AuthRequest, so its body carries no function field.
    /// </summary>
    [JsonPropertyName( "createRecord" )]
    public bool CreateRecord { get; set; }

    [JsonPropertyName( "sessionId" )]
    public long SessionId { get; set; }

    [JsonPropertyName( "featureCode" )]
    public string FeatureCode { get; set; } = string.Empty;
}
