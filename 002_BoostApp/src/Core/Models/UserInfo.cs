using System.Text.Json.Serialization;

namespace Boost.App.Core.Models;

/// <summary>The signed-in user as the login reply and the cached session carry it.</summary>
public sealed class UserInfo {
    [JsonPropertyName( "id" )]
    public long Id { get; set; }

    [JsonPropertyName( "fullName" )]
    public string FullName { get; set; } = string.Empty;

    [JsonPropertyName( "email" )]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName( "isZenlavoStaff" )]
    public bool IsZenlavoStaff { get; set; }

    /// <summary>The user's preferred time zone (a Windows time zone id); null for the machine's own.</summary>
    [JsonPropertyName( "timezoneId" )]
    public string? TimezoneId { get; set; }
}

/// <summary>The organisation the signed-in user belongs to.</summary>
public sealed class OrganizationInfo {
    [JsonPropertyName( "id" )]
    public long Id { get; set; }

    [JsonPropertyName( "name" )]
    public string Name { get; set; } = string.Empty;

    /// <summary>Two-letter country code, e.g. "AU".</summary>
    [JsonPropertyName( "country" )]
    public string Country { get; set; } = string.Empty;
}
