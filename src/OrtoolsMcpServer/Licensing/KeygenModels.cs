/*
 * Plain data classes that System.Text.Json fills from the licence server's JSON:API bodies, one of
 * which CachedLicense also stores. Most properties map to lower-case JSON names through
 * JsonPropertyName. Every property is nullable except the bool Valid, so absent members leave null
 * or false instead of failing. Responses nest a data object holding id, type and attributes, and
 * error bodies carry an errors list.
 */
using System.Text.Json.Serialization;

namespace OrtoolsMcpServer.Licensing;

// Keygen's JSON:API bodies, with the member names that real responses carry.

public class ValidationResponse
{
    [JsonPropertyName("meta")] public ValidationMeta? Meta { get; set; }
    [JsonPropertyName("data")] public LicenseData? Data { get; set; }
}

public class ValidationMeta
{
    /// <summary>
    /// Defaults to false when the member is absent, so a meta object without valid reads as
    /// invalid.
    /// </summary>
    [JsonPropertyName("valid")] public bool Valid { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
}

public class LicenseData
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("attributes")] public LicenseAttributes? Attributes { get; set; }
}

public class LicenseAttributes
{
    [JsonPropertyName("key")] public string? Key { get; set; }
    /// <summary>
    /// Null when the member is absent or is JSON null.
    /// </summary>
    [JsonPropertyName("expiry")] public DateTime? Expiry { get; set; }
    [JsonPropertyName("created")] public DateTime? Created { get; set; }
    [JsonPropertyName("updated")] public DateTime? Updated { get; set; }
}

public class ActivationResponse
{
    [JsonPropertyName("data")] public MachineData? Data { get; set; }
    [JsonPropertyName("errors")] public List<ApiError>? Errors { get; set; }
}

public class MachineData
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("attributes")] public MachineAttributes? Attributes { get; set; }
}

public class MachineAttributes
{
    [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("platform")] public string? Platform { get; set; }
}

public class ApiError
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
}

public class UserResponse
{
    [JsonPropertyName("data")] public UserData? Data { get; set; }
    [JsonPropertyName("errors")] public List<ApiError>? Errors { get; set; }
}

public class UserData
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
}

public class LicenseCreateResponse
{
    [JsonPropertyName("data")] public LicenseData? Data { get; set; }
    [JsonPropertyName("errors")] public List<ApiError>? Errors { get; set; }
}

/// <summary>
/// Reads the top-level included array as machine records, alongside the meta and data inherited
/// from ValidationResponse.
/// </summary>
public class ValidationResponseWithMachines : ValidationResponse
{
    [JsonPropertyName("included")] public List<MachineData>? Included { get; set; }
}

/// <summary>
/// Unlike the classes above, the lookup types carry no JsonPropertyName, so binding depends on the
/// serializer options; with plain defaults matching is case-sensitive and "data" would not bind to
/// Data. Error here is a single string, not an errors list.
/// </summary>
public class LicenseLookupResponse
{
    public LicenseLookupData? Data { get; set; }
    public string? Error { get; set; }
}

public class LicenseLookupData
{
    public string? Id { get; set; }
    public string? Type { get; set; }
    public LicenseLookupAttributes? Attributes { get; set; }
}

public class LicenseLookupAttributes
{
    public string? Key { get; set; }
    public string? Name { get; set; }
    public string? Status { get; set; }
}
