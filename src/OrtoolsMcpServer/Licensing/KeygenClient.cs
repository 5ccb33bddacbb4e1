/*
 * Wraps a remote licensing REST API that uses the JSON:API media type. It validates keys,
 * registers, pings and removes machines identified by a fingerprint, looks up licenses, and
 * creates users and licenses with an admin token. Validation, lookup and creation go through the
 * shared _client built in the constructor. Each machine operation builds its own RestClient
 * against the same account URL and authenticates with the license key itself. Activation,
 * GetExistingMachineAsync and GetMachineIdAsync return machine ids of the kind that the ping and
 * delete calls address. Failures surface three ways: as a thrown LicenseException, as an error
 * carried in a returned response object, or as a false or null result.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace OrtoolsMcpServer.Licensing;

#pragma warning disable IL2026, IL3050 // JSON serialization for MCP responses is AOT-safe with our known types

/// <summary>
/// Every identifier below is copied once at construction and never reassigned, so all calls on one
/// instance target the same account, product and policy.
/// </summary>
public class KeygenClient
{
  private readonly string _accountSlug;
  /// <summary>
  /// The product id scopes ValidateLicenseAsync. The policy id becomes the policy relationship of
  /// every license that CreateLicenseAsync creates.
  /// </summary>
  private readonly string _productId;
  private readonly string _policyId;
  /// <summary>
  /// Every client here uses this as its base URL, so relative paths such as "machines" or
  /// "licenses/{id}/machines" resolve under it.
  /// </summary>
  private readonly string _accountUrl;
  /// <summary>
  /// May be null. Only LookupLicenseAsync sends it, as a Bearer token.
  /// </summary>
  private readonly string? _productToken;
  /// <summary>
  /// Carries the JSON:API headers but no credential. Each request on it adds its own Authorization
  /// header, or none in ValidateLicenseAsync.
  /// </summary>
  private readonly RestClient _client;
  private readonly ILogger<KeygenClient> _logger;

  public KeygenClient(IConfiguration configuration, ILogger<KeygenClient> logger)
  {

    _logger = logger;

    // The account, product, policy, URL and token values are copied from a KeygenConfig created
    // here.
    var keygenConfig = new KeygenConfig();
    _accountSlug = keygenConfig.AccountSlug;
    _productId = keygenConfig.ProductId;
    _policyId = keygenConfig.PolicyId;
    _accountUrl = keygenConfig.AccountUrl;
    _productToken = keygenConfig.ProductToken;

    _client = new RestClient(_accountUrl);
    // Setting these as defaults means every request on _client, the creation calls included, sends
    // the JSON:API headers without per-request setup.
    _client.AddDefaultHeader("Accept", "application/vnd.api+json");
    _client.AddDefaultHeader("Content-Type", "application/vnd.api+json");

    _logger.LogDebug("Keygen client initialized for account: {AccountSlug}", _accountSlug);
    _logger.LogDebug("Using Product ID: {ProductId}, Policy ID: {PolicyId}", _productId, _policyId);
  }

  /// <summary>
  /// Posts the key with a product-and-fingerprint scope to validate-key through _client, with no
  /// Authorization header, and returns the service's verdict in Meta. A null deserialization result
  /// is replaced by an empty ValidationResponse, so callers never receive null.
  /// </summary>
  public async Task<ValidationResponse> ValidateLicenseAsync(string licenseKey, string fingerprint)
  {
    try
    {
      // The [..8] range throws for a key or fingerprint shorter than 8 characters. That exception
      // lands in the catch below and is rethrown as LicenseException before any request is sent.
      _logger.LogInformation("Validating license key: {LicenseKey}... for fingerprint: {Fingerprint}...",
          licenseKey[..8], fingerprint[..8]);

      _logger.LogDebug("🔍 License key being sent: '{LicenseKey}...'", licenseKey[..8]);
      _logger.LogDebug("🔍 License key length: {Length}", licenseKey.Length);
      _logger.LogDebug("🔍 Account: {Account}", _accountSlug);
      _logger.LogDebug("🔍 Product ID: {ProductId}", _productId);
      _logger.LogDebug("🔍 Policy ID: {PolicyId}", _policyId);
      _logger.LogDebug("🔍 Full fingerprint: {Fingerprint}", fingerprint);

      // Use the generic validate-key endpoint
      var request = new RestRequest("licenses/actions/validate-key", Method.Post);

      // Including the fingerprint in the scope ties the check to this machine rather than to the
      // key alone.
      var requestBody = new
      {
        meta = new
        {
          key = licenseKey,
          scope = new
          {
            product = _productId,
            fingerprint = fingerprint  // Include fingerprint for machine-specific validation
          }
        }
      };

      _logger.LogDebug("🔍 Request URL: {BaseUrl}/licenses/actions/validate-key", _client.Options.BaseUrl);
      _logger.LogDebug("🔍 Request scope: {Payload}", JsonSerializer.Serialize(requestBody.meta.scope));

      request.AddJsonBody(requestBody);

      var response = await _client.ExecuteAsync(request);

      _logger.LogInformation("HTTP Response Status: {Status}", response.StatusCode);
      _logger.LogInformation("HTTP Response Content: {Content}", response.Content);

      // A non-2xx status or a transport error is returned, not thrown. Callers then see
      // Valid=false, Code HTTP_ERROR and the status in Detail.
      if (!response.IsSuccessful)
      {
        _logger.LogError("HTTP Error: {Status} - {Error}", response.StatusCode, response.ErrorMessage);
        return new ValidationResponse
        {
          Meta = new ValidationMeta
          {
            Valid = false,
            Code = "HTTP_ERROR",
            Detail = $"HTTP {response.StatusCode}: {response.ErrorMessage}"
          }
        };
      }

      // A null body is parsed as "{}", yielding whatever defaults ValidationResponse has. An empty
      // but non-null body is not replaced, so Deserialize throws and the catch turns that into
      // LicenseException.
      var validationResult = JsonSerializer.Deserialize<ValidationResponse>(response.Content ?? "{}");
      _logger.LogDebug("🔍 Deserialized ValidationResponse: {Response}", JsonSerializer.Serialize(validationResult));
      _logger.LogDebug("🔍 ValidationResponse.Meta is null: {MetaNull}", validationResult?.Meta == null);
      _logger.LogDebug("🔍 ValidationResponse.Data is null: {DataNull}", validationResult?.Data == null);

      if (validationResult?.Meta != null)
      {
        _logger.LogInformation("License validation result: {Valid} (Code: {Code})",
            validationResult.Meta.Valid, validationResult.Meta.Code);

        if (!validationResult.Meta.Valid)
        {
          _logger.LogWarning("License validation failed: {Detail}", validationResult.Meta.Detail);
        }
      }

      return validationResult ?? new ValidationResponse();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "License validation failed");
      // Every exception, including a JsonException from a malformed body, is wrapped, so this
      // method only ever throws LicenseException.
      throw new LicenseException($"License validation error: {ex.Message}", ex);
    }
  }

  /// <summary>
  /// Registers this machine under licenseId by posting a JSON:API machines resource, authenticated
  /// as the license. A 409 whose first error code is MACHINE_UNIQUENESS_CONFLICT counts as already
  /// activated and is answered by GetExistingMachineAsync. Other non-2xx replies return one HTTP
  /// Error entry, while a 2xx body carrying errors throws LicenseException.
  /// </summary>
  public async Task<ActivationResponse> ActivateDeviceAsync(string licenseId, string licenseKey, string fingerprint)
  {
    try
    {
      _logger.LogInformation("Activating device for license: {LicenseId}", licenseId);

      // Use v1 API with accounts path
      var v1Client = new RestClient(_accountUrl);
      v1Client.AddDefaultHeader("Accept", "application/vnd.api+json");
      v1Client.AddDefaultHeader("Content-Type", "application/vnd.api+json");

      var request = new RestRequest("machines", Method.Post);
      // The License scheme authenticates with the key itself, so adding a machine needs no admin
      // or product token.
      request.AddHeader("Authorization", $"License {licenseKey}");

      // Determine platform on server
      var platform = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "Windows" :
                   System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "macOS" :
                   System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? "Linux" : "Unknown";

      // Sends the fingerprint, the host name and an OS label: "Linux" on a Linux host, or
      // "Unknown" when none of the three checks match. The relationship binds the new machine to
      // licenseId.
      var activationData = new
      {
        data = new
        {
          type = "machines",
          attributes = new
          {
            fingerprint = fingerprint,
            name = Environment.MachineName,
            platform = platform
          },
          relationships = new
          {
            license = new
            {
              data = new
              {
                type = "licenses",
                id = licenseId
              }
            }
          }
        }
      };

      _logger.LogDebug("🔍 Activation payload: {Payload}", JsonSerializer.Serialize(activationData));
      request.AddJsonBody(activationData);

      var response = await v1Client.ExecuteAsync(request);

      _logger.LogInformation("Activation HTTP Response Status: {Status}", response.StatusCode);
      _logger.LogDebug("Activation HTTP Response Content: {Content}", response.Content);

      // Only a 409 is inspected. Parsing sits in its own try, so an unexpected body shape just
      // logs a warning and falls through to the generic failure path below.
      if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
      {
        // Parse the conflict response to get information about the existing machine
        try
        {
          // A null body becomes "", which Deserialize rejects with a JsonException. The inner
          // catch handles it.
          var conflictResponse = JsonSerializer.Deserialize<JsonElement>(response.Content ?? "");
          // A missing errors array, an empty array or a missing code throws here, and the inner
          // catch handles it as well.
          var errorCode = conflictResponse.GetProperty("errors")[0].GetProperty("code").GetString();

          if (errorCode == "MACHINE_UNIQUENESS_CONFLICT")
          {
            _logger.LogInformation("Machine already activated (uniqueness conflict) - retrieving existing machine...");

            // This call also sits inside the inner try. An exception from the machine listing is
            // therefore logged as a parse warning, and the 409 then falls to the HTTP Error return
            // below.
            var existingMachine = await GetExistingMachineAsync(licenseId, licenseKey, fingerprint);

            // Return the existing machine info instead of failing
            return existingMachine;
          }
        }
        catch (Exception parseEx)
        {
          _logger.LogWarning(parseEx, "Could not parse conflict response");
        }
      }

      // A 409 with any other code, or with an unreadable body, also ends here as an HTTP Error
      // entry rather than an exception.
      if (!response.IsSuccessful)
      {
        _logger.LogError("Activation HTTP Error: {Status} - {Error}", response.StatusCode, response.ErrorMessage);
        return new ActivationResponse
        {
          Errors = new List<ApiError>
          {
            new ApiError
            {
              Title = "HTTP Error",
              Detail = $"HTTP {response.StatusCode}: {response.ErrorMessage}"
            }
          }
        };
      }

      var activationResult = JsonSerializer.Deserialize<ActivationResponse>(response.Content ?? "{}");

      // Data takes precedence: when Data is present, any errors are ignored. A body with neither
      // Data nor Errors is returned as parsed, without throwing.
      if (activationResult?.Data != null)
      {
        _logger.LogInformation("Device activated successfully: {MachineId}", activationResult.Data.Id);
        _logger.LogDebug("Machine fingerprint: {Fingerprint}", activationResult.Data.Attributes?.Fingerprint);
        _logger.LogDebug("Machine name: {Name}", activationResult.Data.Attributes?.Name);
        _logger.LogDebug("Machine platform: {Platform}", activationResult.Data.Attributes?.Platform);
      }
      else if (activationResult?.Errors?.Any() == true)
      {
        var error = activationResult.Errors.First();
        _logger.LogError("Device activation failed: {Detail} (Code: {Code})", error.Detail, error.Code);
        // Only the first error's detail is carried into the exception.
        throw new LicenseException($"Activation failed: {error.Detail}");
      }

      return activationResult ?? new ActivationResponse();
    }
    catch (LicenseException)
    {
      // Rethrown unchanged so the generic handler below does not wrap this exception a second
      // time.
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Device activation failed");
      throw new LicenseException($"Device activation error: {ex.Message}", ex);
    }
  }

  /// <summary>
  /// Get existing machine ID when activation fails due to uniqueness conflict
  /// This indicates the machine was already activated previously
  /// </summary>
  private async Task<ActivationResponse> GetExistingMachineAsync(string licenseId, string licenseKey, string fingerprint)
  {
    // Use the v1 API with accounts path to get machines for this license
    var v1Client = new RestClient(_accountUrl);
    // Only Accept is set because this GET sends no body.
    v1Client.AddDefaultHeader("Accept", "application/vnd.api+json");

    var request = new RestRequest($"licenses/{licenseId}/machines", Method.Get);
    request.AddHeader("Authorization", $"License {licenseKey}");

    var response = await v1Client.ExecuteAsync(request);

    // A failed or empty reply skips the scan and falls through to the warning and an empty
    // response.
    if (response.IsSuccessful && !string.IsNullOrEmpty(response.Content))
    {
      var machinesResponse = JsonSerializer.Deserialize<JsonElement>(response.Content);
      if (machinesResponse.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
      {
        // Find the machine that matches our fingerprint
        foreach (var machine in data.EnumerateArray())
        {
          // GetProperty throws if an entry lacks attributes or fingerprint. That exception reaches
          // ActivateDeviceAsync's inner catch, which then reports the 409 as an HTTP Error entry.
          var attributes = machine.GetProperty("attributes");
          var machineFingerprint = attributes.GetProperty("fingerprint").GetString();

          if (machineFingerprint == fingerprint)
          {
            // The rebuilt response holds only the id, type, fingerprint and local machine name.
            // Unlike a fresh activation, Platform is left unset.
            var machineId = machine.GetProperty("id").GetString();
            _logger.LogInformation("Found existing machine: {MachineId}", machineId);

            // Return a successful response with the existing machine ID
            return new ActivationResponse
            {
              Data = new MachineData
              {
                Id = machineId,
                Type = "machines",
                Attributes = new MachineAttributes
                {
                  Fingerprint = fingerprint,
                  Name = Environment.MachineName
                }
              }
            };
          }
        }
      }
    }

    _logger.LogWarning("Could not find existing machine after uniqueness conflict");
    // The returned response has no Data and no Errors, so ActivateDeviceAsync passes it on without
    // throwing, and the caller sees a null Data.
    return new ActivationResponse(); // Return empty response
  }

  /// <summary>
  /// Deletes the machine resource by id, authenticated as the license. The result is true on
  /// success and false otherwise; exceptions also become false, so this method never throws.
  /// </summary>
  public async Task<bool> DeactivateMachineAsync(string machineId, string licenseKey)
  {
    try
    {
      _logger.LogInformation("Deactivating machine: {MachineId}", machineId);

      // Use v1 API for machine operations
      var v1Client = new RestClient(_accountUrl);
      v1Client.AddDefaultHeader("Accept", "application/vnd.api+json");

      // machineId is inserted into the path unchanged, so it must be the id the service assigned,
      // not the fingerprint.
      var request = new RestRequest($"machines/{machineId}", Method.Delete);
      request.AddHeader("Authorization", $"License {licenseKey}");

      var response = await v1Client.ExecuteAsync(request);

      if (response.StatusCode == System.Net.HttpStatusCode.NoContent || response.IsSuccessful)
      {
        _logger.LogInformation("✅ Machine {MachineId} deactivated successfully", machineId);
        return true;
      }
      else
      {
        _logger.LogWarning("❌ Machine deactivation failed: {Status} - {Response}",
          response.StatusCode, response.Content);
        return false;
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Machine deactivation failed");
      return false;
    }
  }

  /// <summary>
  /// Posts a ping action for the machine. The result is true on 2xx and false on any other status
  /// or exception, so a missed heartbeat never throws.
  /// </summary>
  public async Task<bool> SendHeartbeatAsync(string machineId, string licenseKey)
  {
    try
    {
      _logger.LogDebug("Sending heartbeat for machine: {MachineId}", machineId);

      // Use v1 API for machine operations (same as other machine endpoints)
      var v1Client = new RestClient(_accountUrl);
      v1Client.AddDefaultHeader("Accept", "application/vnd.api+json");

      var request = new RestRequest($"machines/{machineId}/actions/ping", Method.Post);
      request.AddHeader("Authorization", $"License {licenseKey}");

      // Substring(0, 8) throws for a key shorter than 8 characters. The catch turns that into
      // false before any request is sent.
      _logger.LogDebug("🔍 Heartbeat using license auth: {LicenseKey}...", licenseKey.Substring(0, 8));

      var response = await v1Client.ExecuteAsync(request);

      _logger.LogDebug("Heartbeat HTTP Response Status: {Status}", response.StatusCode);

      if (response.IsSuccessful)
      {
        _logger.LogDebug("✅ Heartbeat sent successfully - machine ping recorded in Keygen");
        return true;
      }
      else
      {
        _logger.LogWarning("❌ Heartbeat failed: {Status} - {Content}", response.StatusCode, response.Content);
        return false;
      }
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "❌ Heartbeat failed with exception");
      return false;
    }
  }

  /// <summary>
  /// Both the singular and plural codes count. Any other code, including null, matches the discard
  /// and yields false.
  /// </summary>
  public bool NeedsActivation(string code)
  {
    // These codes indicate the license exists but needs device activation
    return code switch
    {
      "NO_MACHINE" => true,
      "NO_MACHINES" => true,
      _ => false
    };
  }

  public bool IsLockedToAnotherMachine(string code)
  {
    // Exact, case-sensitive comparison. A null code yields false.
    return code == "FINGERPRINT_SCOPE_MISMATCH";
  }

  // License Creation Methods
  public async Task<UserResponse> CreateUserAsync(string email, string fullName, string? adminToken = null)
  {
    // Creates a user through _client with a Bearer admin token, taken from adminToken or else from
    // KEYGEN_ADMIN_TOKEN.
    try
    {
      _logger.LogInformation("Creating user: {Email}", email);

      // API Key should be sent as: Authorization: Bearer <API_TOKEN>
      var request = new RestRequest("users", Method.Post);

      // Add authorization header with admin token (prefer parameter over environment variable)
      var apiToken = adminToken ?? Environment.GetEnvironmentVariable("KEYGEN_ADMIN_TOKEN");
      // An empty adminToken is not null, so it does not fall back to the environment variable and
      // is rejected here. The ArgumentException is thrown inside the try and reaches callers
      // wrapped as LicenseException.
      if (!string.IsNullOrEmpty(apiToken))
      {
        request.AddHeader("Authorization", $"Bearer {apiToken}");
      }
      else
      {
        throw new System.ArgumentException("Admin token is required for user creation (set KEYGEN_ADMIN_TOKEN environment variable)");
      }

      var requestBody = new
      {
        data = new
        {
          type = "users",
          attributes = new
          {
            email = email,
            fullName = fullName
          }
        }
      };

      request.AddJsonBody(requestBody);

      // The HTTP status is not checked. The outcome is read from the body's data or errors member,
      // and a body with neither is returned as parsed.
      var response = await _client.ExecuteAsync(request);
      var result = JsonSerializer.Deserialize<UserResponse>(response.Content ?? "{}");

      if (result?.Data != null)
      {
        _logger.LogInformation("User created successfully: {UserId}", result.Data.Id);
      }
      else if (result?.Errors?.Any() == true)
      {
        var error = result.Errors.First();
        _logger.LogError("User creation failed: {Detail}", error.Detail);
        throw new LicenseException($"User creation failed: {error.Detail}");
      }

      return result ?? new UserResponse();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "User creation failed");
      // No LicenseException rethrow clause precedes this catch, so an errors-branch failure is
      // wrapped again. Its message then reads "User creation error: User creation failed:
      // <detail>".
      throw new LicenseException($"User creation error: {ex.Message}", ex);
    }
  }

  /// <summary>
  /// Creates a license for userId under the configured policy through _client, using the same
  /// admin-token rule as CreateUserAsync. When no value is given, name falls back to the server
  /// license name and maxMachines to 1, and a null expiry stays null in the body.
  /// </summary>
  public async Task<LicenseCreateResponse> CreateLicenseAsync(string userId, string? name = null, DateTime? expiry = null, int? maxMachines = null, string? adminToken = null)
  {
    try
    {
      _logger.LogInformation("Creating license for user: {UserId}", userId);

      // POST /licenses with admin token
      var request = new RestRequest("licenses", Method.Post);

      // Use provided admin token or fall back to environment variable
      var apiToken = adminToken ?? Environment.GetEnvironmentVariable("KEYGEN_ADMIN_TOKEN");
      if (!string.IsNullOrEmpty(apiToken))
      {
        request.AddHeader("Authorization", $"Bearer {apiToken}");
      }
      else
      {
        throw new System.ArgumentException("Admin token is required for license creation (set KEYGEN_ADMIN_TOKEN environment variable)");
      }

      // The expiry format writes Z literally and does not convert the value, so callers must pass
      // UTC. Both wrappers below pass DateTime.UtcNow-based values.
      var requestBody = new
      {
        data = new
        {
          type = "licenses",
          attributes = new
          {
            name = name ?? "OR-Tools MCP Server License",
            expiry = expiry?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            maxMachines = maxMachines ?? 1
          },
          relationships = new
          {
            policy = new
            {
              data = new
              {
                type = "policies",
                id = _policyId
              }
            },
            user = new
            {
              data = new
              {
                type = "users",
                id = userId
              }
            }
          }
        }
      };

      request.AddJsonBody(requestBody);

      var response = await _client.ExecuteAsync(request);
      // As in user creation, the status is not checked, and an errors-branch LicenseException is
      // wrapped a second time by the catch below.
      var result = JsonSerializer.Deserialize<LicenseCreateResponse>(response.Content ?? "{}");

      if (result?.Data != null)
      {
        _logger.LogInformation("License created successfully: {LicenseId}", result.Data.Id);
      }
      else if (result?.Errors?.Any() == true)
      {
        var error = result.Errors.First();
        _logger.LogError("License creation failed: {Detail}", error.Detail);
        throw new LicenseException($"License creation failed: {error.Detail}");
      }

      return result ?? new LicenseCreateResponse();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "License creation failed");
      throw new LicenseException($"License creation error: {ex.Message}", ex);
    }
  }

  /// <summary>
  /// Create a trial license (free, 14-day trial with 1 machine)
  /// </summary>
  public async Task<LicenseCreateResponse> CreateTrialLicenseAsync(string userId, string? adminToken = null)
  {
    // Fixed trial terms: 14 days from the current UTC time and one machine. The trial name
    // overrides CreateLicenseAsync's default.
    var trialExpiry = DateTime.UtcNow.AddDays(14); // 14-day trial
    return await CreateLicenseAsync(userId, "OR-Tools MCP Server Trial License", trialExpiry, 1, adminToken);
  }

  /// <summary>
  /// Create a commercial license (paid, configurable machines)
  /// </summary>
  public async Task<LicenseCreateResponse> CreateCommercialLicenseAsync(string userId, int maxMachines = 1, string? adminToken = null)
  {
    // One year from the current UTC time. maxMachines passes through unchanged, so a caller's 5
    // becomes maxMachines 5 in the body.
    var expiry = DateTime.UtcNow.AddYears(1); // 1-year commercial license
    return await CreateLicenseAsync(userId, "OR-Tools MCP Server Commercial License", expiry, maxMachines, adminToken);
  }

  /// <summary>
  /// Resolves a key to its license id, name and status through validate-key, authenticated with the
  /// product token and sent without any fingerprint scope. Unlike ValidateLicenseAsync, this method
  /// never throws: every failure is reported through Error with a null Data.
  /// </summary>
  public async Task<LicenseLookupResponse> LookupLicenseAsync(string licenseKey)
  {
    try
    {
      // A key shorter than 8 characters throws here. The catch returns it as an Error beginning
      // "Exception:".
      _logger.LogInformation("Looking up license: {LicenseKey}...", licenseKey[..8]);

      var request = new RestRequest("licenses/actions/validate-key", Method.Post);

      // Add product token authentication
      request.AddHeader("Authorization", $"Bearer {_productToken}");

      // Simple request body with only the key
      var requestBody = new
      {
        meta = new
        {
          key = licenseKey
        }
      };

      request.AddJsonBody(requestBody);

      var response = await _client.ExecuteAsync(request);

      _logger.LogInformation("License lookup HTTP Response Status: {Status}", response.StatusCode);
      _logger.LogDebug("License lookup HTTP Response Content: {Content}", response.Content);

      if (!response.IsSuccessful)
      {
        _logger.LogError("License lookup HTTP Error: {Status} - {Error}", response.StatusCode, response.ErrorMessage);
        return new LicenseLookupResponse
        {
          Data = null,
          Error = $"HTTP {response.StatusCode}: {response.ErrorMessage}"
        };
      }

      // Parse response and extract only the data we need
      var responseJson = JsonSerializer.Deserialize<JsonElement>(response.Content ?? "{}");

      // Extract just the license data we need, ignoring the included machines
      LicenseLookupData? licenseData = null;
      // Fields are read with TryGetProperty, so a missing id or missing attributes yield nulls
      // instead of exceptions. A data value that is not an object leaves licenseData null.
      if (responseJson.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object)
      {
        string? id = null;
        if (dataElement.TryGetProperty("id", out var idElement))
        {
          id = idElement.GetString();
        }

        // default(JsonElement) has ValueKind Undefined, so the ValueKind checks below skip every
        // attribute read when attributes is absent.
        var attributes = dataElement.TryGetProperty("attributes", out var attrElement) ? attrElement : default(JsonElement);

        licenseData = new LicenseLookupData
        {
          Id = id,
          Type = "licenses",
          Attributes = new LicenseLookupAttributes
          {
            Key = attributes.ValueKind == JsonValueKind.Object && attributes.TryGetProperty("key", out var keyElement) ? keyElement.GetString() : null,
            Name = attributes.ValueKind == JsonValueKind.Object && attributes.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null,
            Status = attributes.ValueKind == JsonValueKind.Object && attributes.TryGetProperty("status", out var statusElement) ? statusElement.GetString() : null
          }
        };
      }

      if (licenseData?.Id != null)
      {
        _logger.LogInformation("License lookup successful: ID={LicenseId}", licenseData.Id);
      }

      // Data null together with Error null means the request succeeded but the body held no
      // license object.
      return new LicenseLookupResponse { Data = licenseData };
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "License lookup failed");
      return new LicenseLookupResponse
      {
        Data = null,
        Error = $"Exception: {ex.Message}"
      };
    }
  }

  /// <summary>
  /// Finds this fingerprint's machine id by validating as the license with a fingerprint scope and
  /// asking for machines to be included. It picks the first included entry whose type is machines
  /// and whose fingerprint matches exactly. Any failure, including a 2xx reply with no matching
  /// entry, returns null.
  /// </summary>
  public async Task<string?> GetMachineIdAsync(string licenseKey, string fingerprint)
  {
    try
    {
      // A fingerprint shorter than 8 characters throws here, and the catch returns null.
      _logger.LogDebug("Getting machine ID for fingerprint: {Fingerprint}...", fingerprint[..8]);

      var v1Client = new RestClient(_accountUrl);
      v1Client.AddDefaultHeader("Accept", "application/vnd.api+json");
      v1Client.AddDefaultHeader("Content-Type", "application/vnd.api+json");

      var request = new RestRequest("licenses/actions/validate", Method.Post);
      request.AddHeader("Authorization", $"License {licenseKey}");

      var validateData = new
      {
        meta = new
        {
          scope = new
          {
            fingerprint = fingerprint
          }
        },
        include = new[] { "machines" }
      };

      request.AddJsonBody(validateData);

      var response = await v1Client.ExecuteAsync(request);

      if (response.IsSuccessful && !string.IsNullOrEmpty(response.Content))
      {
        // The id is taken from the included entries alone, whatever the validation meta in the
        // same reply says.
        var validationResponse = JsonSerializer.Deserialize<ValidationResponseWithMachines>(response.Content);
        var machine = validationResponse?.Included?.FirstOrDefault(i => i.Type == "machines" && i.Attributes?.Fingerprint == fingerprint);

        if (machine?.Id != null)
        {
          _logger.LogDebug("Found machine ID: {MachineId}", machine.Id);
          return machine.Id;
        }
      }

      _logger.LogWarning("Could not find machine ID for fingerprint");
      return null;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Failed to get machine ID");
      return null;
    }
  }

}

#pragma warning restore IL2026, IL3050
