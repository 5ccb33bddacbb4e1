/*
 * Exposes one MCP tool, "about", which dispatches on an action name to helpers that report server
 * version and capabilities or inspect and manage the license. Every helper except the info report
 * catches its own exceptions and returns them as a one-line error string, so a failed action still
 * comes back as text. Version strings are read from the executing assembly once, when the class is
 * first used. License helpers read state from LicenseService and FingerprintService and call
 * Keygen through KeygenClient. The two actions that take paramsJson bind it to small private
 * parameter classes through one shared case-insensitive options instance.
 */
using System.ComponentModel;
using System.Reflection;
using ModelContextProtocol.Server;
using OrtoolsMcpServer.Licensing;

namespace LP.Tools.Grouped;

/// <summary>
/// Marks the static class as a holder of MCP tool methods so the server SDK can register About. The
/// class keeps no per-call state; its only static state is the version strings and the JSON
/// options.
/// </summary>
[McpServerToolType]
public static class AboutTools
{
    /// <summary>
    /// Product name printed in the first line of the info report.
    /// </summary>
    private const string SERVER_NAME = "OR-Tools MCP Server";

    private static string GetAssemblyVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "0.0.0";
    }

    /// <summary>
    /// Prefers AssemblyInformationalVersionAttribute because it can hold prerelease text. When the
    /// attribute is absent, the null propagates to the final ?? and the three-part assembly version
    /// is used instead.
    /// </summary>
    private static string GetInformationalVersion()
    {
        var infoVersion = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Strip build metadata suffix if present
        if (infoVersion != null && infoVersion.Contains('+'))
        {
            // The slice ends just before the first '+', so "1.2.3-beta+abc123" becomes
            // "1.2.3-beta" and the prerelease label survives.
            infoVersion = infoVersion[..infoVersion.IndexOf('+')];
        }
        return infoVersion ?? GetAssemblyVersion();
    }

    /// <summary>
    /// Uses the assembly file's last write time, in local time, as the build date. When Location is
    /// empty (as it is for single-file deployments) or the file is missing, it falls back to the
    /// current time, so the report then shows today's date.
    /// </summary>
    private static DateTime GetBuildDate()
    {
        var assemblyLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
        return !string.IsNullOrEmpty(assemblyLocation) && File.Exists(assemblyLocation)
            ? File.GetLastWriteTime(assemblyLocation)
            : DateTime.Now;
    }

    private static readonly string VERSION = GetAssemblyVersion();
    /// <summary>
    /// Computed once during static initialization. The info header prints this value, so a changed
    /// version only shows after the process restarts with a new assembly.
    /// </summary>
    private static readonly string INFORMATIONAL_VERSION = GetInformationalVersion();

    /// <summary>
    /// The single tool entry point. Matching on action is case-insensitive, and any unrecognised
    /// name returns an error string that lists the valid actions instead of throwing. Only
    /// validate_license_key and set_license_key read paramsJson; the other actions ignore it.
    /// </summary>
    [McpServerTool(Name = "about")]
    [Description(@"Returns information about the server and manages licensing

ACTIONS:
- info: Get server version, capabilities, and changelog (no params)
- get_license_status: Get comprehensive license status including validity, heartbeat, fingerprint (no params)
- revalidate_license: Force license revalidation against Keygen servers (no params)
- get_hardware_fingerprint: Get detailed hardware fingerprint for this machine (no params)
- send_heartbeat: Manually send heartbeat ping to Keygen servers (no params)
- validate_license_key: Validate a specific license key without changing active license (licenseKey: string)
- set_license_key: Set license key in environment variable (licenseKey: string, target?: string)
- check_license_environment: Check if license key is available in environment (no params)

Example: action='info'
Example: action='get_license_status'
Example: action='validate_license_key', paramsJson='{""licenseKey"":""YOUR-KEY-HERE""}'
Example: action='set_license_key', paramsJson='{""licenseKey"":""YOUR-KEY"",""target"":""User""}'")]
    public static async Task<string> About(
        LicenseService licenseService,
        FingerprintService fingerprintService,
        KeygenClient keygenClient,
        [Description("Action name (default: 'info')")]
        string action = "info",
        [Description("JSON parameters for actions that require them")]
        string? paramsJson = null,
        CancellationToken cancellationToken = default)
    {
        // ToLowerInvariant normalises the action before matching, so "Get_License_Status" selects
        // "get_license_status". Asynchronous helpers are awaited inside their switch arms, while
        // synchronous ones return their string directly.
        return action.ToLowerInvariant() switch
        {
            "info" => GetInfo(),
            "get_license_status" => await GetLicenseStatus(licenseService, fingerprintService),
            "revalidate_license" => await RevalidateLicense(licenseService),
            "get_hardware_fingerprint" => GetHardwareFingerprint(fingerprintService),
            "send_heartbeat" => await SendHeartbeat(licenseService, keygenClient),
            "validate_license_key" => await ValidateLicenseKey(keygenClient, fingerprintService, paramsJson),
            "set_license_key" => SetLicenseKeyEnvironment(paramsJson),
            "check_license_environment" => CheckLicenseEnvironment(),
            _ => $"❌ Unknown action: '{action}'. Valid actions: info, get_license_status, revalidate_license, get_hardware_fingerprint, send_heartbeat, validate_license_key, set_license_key, check_license_environment"
        };
    }

    /// <summary>
    /// Builds the info report from a few live values (build date, runtime version, solver threading
    /// settings) followed by fixed capability, tool-group and changelog text.
    /// </summary>
    private static string GetInfo()
    {
        var buildDate = GetBuildDate();
        var runtimeVersion = Environment.Version.ToString();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"🚀 {SERVER_NAME} v{INFORMATIONAL_VERSION}");
        sb.AppendLine($"=====================================");
        // The format keeps only the date part of the build time.
        sb.AppendLine($"  • Build Date: {buildDate:yyyy-MM-dd}");
        sb.AppendLine($"  • Runtime: .NET {runtimeVersion}");
        sb.AppendLine();
        sb.AppendLine("⚡ **Threading Configuration:**");
        sb.AppendLine($"  • Available Processors: {LP.Services.SolverConfig.AvailableProcessors}");
        // P0 formats the fraction as a whole percentage, so a WorkerPercentage of 0.75 prints as
        // "75%" in an en-US culture. The exact spacing and symbol follow the current culture.
        sb.AppendLine($"  • Default Workers: {LP.Services.SolverConfig.NumWorkers} ({LP.Services.SolverConfig.WorkerPercentage:P0} of available)");
        // The mode label is chosen only by IsNumWorkersExplicitlySet; the auto-detection wording
        // is fixed text and is not computed.
        sb.AppendLine($"  • Mode: {(LP.Services.SolverConfig.IsNumWorkersExplicitlySet ? "Explicit override" : "Auto-detection (75% of cores)")}");
        // Derived as processors minus one, floored at 1, so 8 processors give 7 and 1 processor
        // gives max(1, 0) = 1.
        sb.AppendLine($"  • Max Allowed: {Math.Max(1, LP.Services.SolverConfig.AvailableProcessors - 1)} (reserves 1 for system)");
        sb.AppendLine();
        sb.AppendLine("  💡 Override threading per request with `numWorkers` parameter,");
        sb.AppendLine("     or use 0/null to use auto-detection.");
        sb.AppendLine();
        sb.AppendLine("📦 **Capabilities:**");
        sb.AppendLine("  • Linear Programming (LP) - GLOP, PDLP solvers");
        sb.AppendLine("  • Quadratic Programming (QP) - Diagonal and Full Matrix support");
        sb.AppendLine("  • Mixed Integer Programming (MIP) - SCIP, CBC, SAT solvers");
        sb.AppendLine("  • Constraint Programming (CP) - CP-SAT solver");
        sb.AppendLine("  • Assignment Problems - Hungarian algorithm");
        sb.AppendLine("  • Job Shop Scheduling - CP-SAT based");
        sb.AppendLine("  • Bin Packing & Knapsack - First-fit decreasing, CP-SAT");
        sb.AppendLine("  • Vehicle Routing (VRP/TSP) - OR-Tools routing library");
        sb.AppendLine("  • Network Flow - Max flow, Min cost flow");
        sb.AppendLine("  • Time Series Analysis - ML.NET based");
        sb.AppendLine("  • Forecasting - SSA, ARIMA-like methods");
        sb.AppendLine("  • Clustering - K-means with elbow method");
        sb.AppendLine("  • RGM Monte Carlo - Revenue Growth Management simulation");
        sb.AppendLine("  • Location Services - Google Maps geocoding, directions, places");
        sb.AppendLine();
        sb.AppendLine("🔧 **Grouped Tool Pattern:**");
        sb.AppendLine("  This server uses grouped tool dispatchers:");
        sb.AppendLine("  • `about` - Server info + license management");
        sb.AppendLine("  • `lp` - Linear programming operations");
        sb.AppendLine("  • `qp` - Quadratic programming operations");
        sb.AppendLine("  • `optimization` - CP, assignment, scheduling, packing, routing, network flow");
        sb.AppendLine("  • `analytics` - Time series, forecasting, clustering");
        sb.AppendLine("  • `rgm` - Revenue Growth Management Monte Carlo");
        sb.AppendLine("  • `location` - Google Maps geocoding, directions, places, distance matrix");
        sb.AppendLine();
        sb.AppendLine("📚 **Documentation:**");
        sb.AppendLine("  Use action='info' on each grouped tool to see available actions.");
        sb.AppendLine();
        // The changelog sections are literal text with no link to the assembly version, so each
        // release note has to be edited here by hand.
        sb.AppendLine("📅 **Changelog (v2.0.5):");
        sb.AppendLine("  • Upgraded ModelContextProtocol SDK to 0.8.0-preview.1");
        sb.AppendLine("  • Fixed node-locked licensing: FINGERPRINT_SCOPE_MISMATCH no longer triggers activation");
        sb.AppendLine("  • Added IsLockedToAnotherMachine() with support-friendly diagnostics");
        sb.AppendLine("  • Fixed LookupLicenseAsync to use POST /licenses/actions/validate-key");
        sb.AppendLine("  • Added DeactivateMachineAsync for node-locked license transfer");
        sb.AppendLine("  • Fixed MACHINE_UNIQUENESS_CONFLICT handling in activation");
        sb.AppendLine("  • Fixed hardcoded platform detection (now uses RuntimeInformation)");
        sb.AppendLine("  • Fixed RestSharp default header conflicts for License key auth");
        sb.AppendLine("  • Added Directory.Build.props for centralized version management");
        sb.AppendLine("  • Version now read from assembly at runtime (not hardcoded)");
        sb.AppendLine();
        sb.AppendLine("📅 **Changelog (v2.0.4):");
        sb.AppendLine("  • Upgraded ModelContextProtocol SDK to 0.7.0-preview.1");
        sb.AppendLine("  • Upgraded MathNet.Numerics to 6.0.0-beta2");
        sb.AppendLine("  • Prepared for MCP Task support (SEP-1686) for long-running operations");
        sb.AppendLine();
        sb.AppendLine("📅 **Changelog (v2.0.1):");
        sb.AppendLine("  • NEW: Location Services via Google Maps API");
        sb.AppendLine("    - Geocoding & reverse geocoding");
        sb.AppendLine("    - Distance matrix calculations");
        sb.AppendLine("    - Turn-by-turn directions");
        sb.AppendLine("    - Nearby search & text search");
        sb.AppendLine("    - Place details lookup");
        sb.AppendLine("  • Compact output mode for LLM token efficiency (~90% reduction)");
        sb.AppendLine("  • Fixed locale-dependent decimal formatting for coordinates");
        sb.AppendLine();
        sb.AppendLine("📅 **Changelog (v2.0.0):");
        sb.AppendLine("  • Consolidated tools into grouped dispatchers");
        sb.AppendLine("  • Reduced tool count for better LLM handling");
        sb.AppendLine("  • Full covariance matrix QP support");
        sb.AppendLine("  • Enhanced license management");
        sb.AppendLine("  • Improved error handling and diagnostics");
        return sb.ToString();
    }

    /// <summary>
    /// The work is synchronous, so the result is wrapped in Task.FromResult to fit the awaited
    /// switch arm. Each value is looked up with ContainsKey first, so a key missing from the
    /// service dictionaries prints a fallback word instead of throwing KeyNotFoundException. The
    /// key strings must match the ones the services write, otherwise the fallback is shown without
    /// any error.
    /// </summary>
    private static Task<string> GetLicenseStatus(LicenseService licenseService, FingerprintService fingerprintService)
    {
        try
        {
            var licenseStatus = licenseService.GetLicenseStatus();
            var hardwareInfo = fingerprintService.GetHardwareInfo();

            var result = new System.Text.StringBuilder();
            result.AppendLine("🔐 License Status Report");
            result.AppendLine("========================");
            result.AppendLine();

            result.AppendLine("📄 License Information:");
            result.AppendLine($"   Valid: {(licenseStatus.ContainsKey("IsValid") ? licenseStatus["IsValid"] : "Unknown")}");
            result.AppendLine($"   Required: {(licenseStatus.ContainsKey("IsRequired") ? licenseStatus["IsRequired"] : "Unknown")}");
            result.AppendLine($"   License Key: {(licenseStatus.ContainsKey("LicenseKey") ? licenseStatus["LicenseKey"] : "Not Set")}");
            result.AppendLine();

            result.AppendLine("🖨️ Hardware Fingerprint:");
            // The fingerprint here comes from the license status dictionary, not from
            // hardwareInfo, so it shows what the license service holds.
            result.AppendLine($"   Fingerprint: {(licenseStatus.ContainsKey("Fingerprint") ? licenseStatus["Fingerprint"] : "Not Generated")}");
            result.AppendLine($"   Machine Name: {(hardwareInfo.ContainsKey("MachineName") ? hardwareInfo["MachineName"] : "Unknown")}");
            result.AppendLine($"   OS Version: {(hardwareInfo.ContainsKey("OSVersion") ? hardwareInfo["OSVersion"] : "Unknown")}");
            result.AppendLine();

            result.AppendLine("💓 Heartbeat Status:");
            // A present value of 24 prints "24 hours". A present but null value makes ?.ToString()
            // yield null, which concatenates to just " hours".
            result.AppendLine($"   Interval: {(licenseStatus.ContainsKey("HeartbeatInterval") ? licenseStatus["HeartbeatInterval"]?.ToString() + " hours" : "Unknown")}");
            // Optional lines such as this one are written only when the key exists, so their
            // absence in the output means the service did not supply them.
            if (licenseStatus.ContainsKey("LastHeartbeat"))
            {
                result.AppendLine($"   Last Heartbeat: {licenseStatus["LastHeartbeat"]}");
            }
            result.AppendLine();

            result.AppendLine("💾 Cache Information:");
            result.AppendLine($"   Has Cached License: {(licenseStatus.ContainsKey("HasCachedLicense") ? licenseStatus["HasCachedLicense"] : "Unknown")}");
            if (licenseStatus.ContainsKey("ValidUntil"))
            {
                result.AppendLine($"   Valid Until: {licenseStatus["ValidUntil"]}");
            }
            if (licenseStatus.ContainsKey("LastValidated"))
            {
                result.AppendLine($"   Last Validated: {licenseStatus["LastValidated"]}");
            }

            return Task.FromResult(result.ToString());
        }
        catch (Exception ex)
        {
            // An exception from either service becomes a single line, still returned as a
            // completed task rather than a faulted one.
            return Task.FromResult($"❌ Error getting license status: {ex.Message}");
        }
    }

    /// <summary>
    /// Forces a fresh check through LicenseService and maps its boolean result to a success or
    /// failure message. Exceptions become an error line.
    /// </summary>
    private static async Task<string> RevalidateLicense(LicenseService licenseService)
    {
        try
        {
            var isValid = await licenseService.RevalidateLicenseAsync();

            return isValid
                ? "✅ License revalidation successful. License is now valid and cached."
                : "❌ License revalidation failed. Please check your license key and network connection.";
        }
        catch (Exception ex)
        {
            return $"❌ Error during license revalidation: {ex.Message}";
        }
    }

    /// <summary>
    /// Uses the same guarded dictionary lookups as the status report, with "Not Available" or
    /// "Unknown" as fallbacks. An "Error" entry from the service is appended at the end instead of
    /// aborting the report.
    /// </summary>
    private static string GetHardwareFingerprint(FingerprintService fingerprintService)
    {
        try
        {
            var hardwareInfo = fingerprintService.GetHardwareInfo();

            var result = new System.Text.StringBuilder();
            result.AppendLine("🖨️ Hardware Fingerprint Report");
            result.AppendLine("==============================");
            result.AppendLine();

            result.AppendLine("🔧 Hardware Components:");
            result.AppendLine($"   Machine GUID: {(hardwareInfo.ContainsKey("MachineGuid") ? hardwareInfo["MachineGuid"] : "Not Available")}");
            result.AppendLine($"   CPU ID: {(hardwareInfo.ContainsKey("CpuId") ? hardwareInfo["CpuId"] : "Not Available")}");
            result.AppendLine($"   Motherboard Serial: {(hardwareInfo.ContainsKey("MotherboardSerial") ? hardwareInfo["MotherboardSerial"] : "Not Available")}");
            result.AppendLine();

            result.AppendLine("🖨️ Generated Fingerprint:");
            result.AppendLine($"   Full Fingerprint: {(hardwareInfo.ContainsKey("Fingerprint") ? hardwareInfo["Fingerprint"] : "Failed to Generate")}");
            result.AppendLine();

            result.AppendLine("💻 System Information:");
            result.AppendLine($"   Machine Name: {(hardwareInfo.ContainsKey("MachineName") ? hardwareInfo["MachineName"] : "Unknown")}");
            result.AppendLine($"   User Name: {(hardwareInfo.ContainsKey("UserName") ? hardwareInfo["UserName"] : "Unknown")}");
            result.AppendLine($"   OS Version: {(hardwareInfo.ContainsKey("OSVersion") ? hardwareInfo["OSVersion"] : "Unknown")}");
            result.AppendLine($"   Processor Count: {(hardwareInfo.ContainsKey("ProcessorCount") ? hardwareInfo["ProcessorCount"] : "Unknown")}");

            if (hardwareInfo.ContainsKey("Error"))
            {
                result.AppendLine();
                result.AppendLine($"⚠️ Error: {hardwareInfo["Error"]}");
            }

            return result.ToString();
        }
        catch (Exception ex)
        {
            return $"❌ Error getting hardware fingerprint: {ex.Message}";
        }
    }

    /// <summary>
    /// Checks two things before any network call: a current license must exist, and it must carry a
    /// machine ID. Without a machine ID there is nothing to ping. The key sent is the one held by
    /// the current license, not the value in the environment.
    /// </summary>
    private static async Task<string> SendHeartbeat(LicenseService licenseService, OrtoolsMcpServer.Licensing.KeygenClient keygenClient)
    {
        try
        {
            var currentLicense = licenseService.CurrentLicense;
            if (currentLicense == null)
            {
                return "❌ No license available for heartbeat. Please validate license first.";
            }

            if (string.IsNullOrEmpty(currentLicense.MachineId))
            {
                return "❌ No machine ID available for heartbeat. License may not be properly activated.";
            }

            // The boolean result only selects the message; a thrown exception is caught below and
            // reported as text.
            var success = await keygenClient.SendHeartbeatAsync(currentLicense.MachineId, currentLicense.LicenseKey);

            return success
                ? $"✅ Heartbeat sent successfully for machine: {currentLicense.MachineId}"
                : $"❌ Heartbeat failed for machine: {currentLicense.MachineId}. Check network connection and license status.";
        }
        catch (Exception ex)
        {
            return $"❌ Error sending heartbeat: {ex.Message}";
        }
    }

    /// <summary>
    /// One options instance is shared by both parameter parses, which also lets System.Text.Json
    /// reuse the metadata it caches per options instance.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ParamsJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// LicenseKey defaults to empty, so a JSON object without that property binds to "" and is
    /// rejected by the empty-key check.
    /// </summary>
    private class ValidateLicenseKeyParams
    {
        public string LicenseKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// Checks an arbitrary key against Keygen using this machine's fingerprint. It never touches
    /// LicenseService, so the active license and its cache stay unchanged whatever the outcome.
    /// </summary>
    private static async Task<string> ValidateLicenseKey(KeygenClient keygenClient, FingerprintService fingerprintService, string? paramsJson)
    {
        try
        {
            // A null or empty paramsJson is caught before deserialization and answered with the
            // usage hint.
            if (string.IsNullOrEmpty(paramsJson))
            {
                return "❌ Missing required parameter. Use: paramsJson='{\"licenseKey\":\"YOUR-KEY\"}'";
            }

            // Names bind case-insensitively, so the camelCase "licenseKey" of the usage text binds.
            var parameters = System.Text.Json.JsonSerializer.Deserialize<ValidateLicenseKeyParams>(paramsJson, ParamsJsonOptions);
            // Deserialize returns null for the JSON literal null, so both that case and a missing
            // or empty key get the same message.
            if (parameters == null || string.IsNullOrEmpty(parameters.LicenseKey))
            {
                return "❌ License key cannot be empty. Use: paramsJson='{\"licenseKey\":\"YOUR-KEY\"}'";
            }

            // Get the current machine fingerprint
            var currentFingerprint = fingerprintService.GetFingerprint();

            // Validate the specific license key against Keygen with current fingerprint
            var validationResult = await keygenClient.ValidateLicenseAsync(parameters.LicenseKey, currentFingerprint);

            var result = new System.Text.StringBuilder();
            result.AppendLine("🔍 License Key Validation Report");
            result.AppendLine("================================");
            result.AppendLine();

            // Only the first 8 characters are shown. Math.Min prevents an out-of-range Substring
            // on short keys, so "ABC" prints as "ABC...".
            result.AppendLine($"🔑 License Key: {parameters.LicenseKey.Substring(0, Math.Min(8, parameters.LicenseKey.Length))}...");
            result.AppendLine($"🖨️ Fingerprint: {currentFingerprint.Substring(0, Math.Min(8, currentFingerprint.Length))}...");
            result.AppendLine();

            // A null result or a missing Meta block both produce the invalid-response line.
            // License data is printed only when Data is present, and its attribute lines only when
            // Attributes is present.
            if (validationResult?.Meta != null)
            {
                result.AppendLine("📋 Validation Result:");
                result.AppendLine($"   Valid: {validationResult.Meta.Valid}");
                result.AppendLine($"   Code: {validationResult.Meta.Code ?? "N/A"}");
                result.AppendLine($"   Detail: {validationResult.Meta.Detail ?? "N/A"}");
                result.AppendLine();

                if (validationResult.Data != null)
                {
                    result.AppendLine("📄 License Data:");
                    result.AppendLine($"   License ID: {validationResult.Data.Id ?? "N/A"}");
                    result.AppendLine($"   Type: {validationResult.Data.Type ?? "N/A"}");
                    if (validationResult.Data.Attributes != null)
                    {
                        result.AppendLine($"   Key: {validationResult.Data.Attributes.Key ?? "N/A"}");
                        // The dates are nullable, so a missing value prints "N/A" instead of an
                        // empty string.
                        result.AppendLine($"   Created: {validationResult.Data.Attributes.Created?.ToString() ?? "N/A"}");
                        result.AppendLine($"   Updated: {validationResult.Data.Attributes.Updated?.ToString() ?? "N/A"}");
                        result.AppendLine($"   Expiry: {validationResult.Data.Attributes.Expiry?.ToString() ?? "N/A"}");
                    }
                }

                result.AppendLine();

                // Suggested actions based on validation result
                if (!validationResult.Meta.Valid)
                {
                    result.AppendLine("💡 Suggested Actions:");
                    // The three activation-related codes share one piece of advice. Any code not
                    // listed here, including a null code, falls through to the generic default.
                    switch (validationResult.Meta.Code)
                    {
                        case "NOT_FOUND":
                            result.AppendLine("   - Verify the license key is correct");
                            result.AppendLine("   - Check if the license is associated with the correct product");
                            break;
                        case "FINGERPRINT_SCOPE_MISMATCH":
                        case "NO_MACHINE":
                        case "NO_MACHINES":
                            result.AppendLine("   - License needs device activation");
                            result.AppendLine("   - Use the license initialization process to activate this machine");
                            break;
                        case "EXPIRED":
                            result.AppendLine("   - License has expired");
                            result.AppendLine("   - Contact support for license renewal");
                            break;
                        default:
                            result.AppendLine("   - Check license status in Keygen dashboard");
                            result.AppendLine("   - Contact support if issue persists");
                            break;
                    }
                }
                else
                {
                    result.AppendLine("✅ License is valid and ready to use!");
                }
            }
            else
            {
                result.AppendLine("❌ Invalid response from Keygen servers");
            }
            return result.ToString();
        }
        catch (System.Text.Json.JsonException)
        {
            // The doubled braces in this interpolated string produce literal braces in the usage
            // hint.
            return $"❌ Invalid JSON format. Use: paramsJson='{{\"licenseKey\":\"YOUR-KEY\"}}'";
        }
        catch (Exception ex)
        {
            return $"❌ Error validating license key: {ex.Message}";
        }
    }

    /// <summary>
    /// Parses the parameters, requires a non-empty key, resolves the target scope, and then
    /// delegates the write to LicenseService. Each failure returns a message instead of throwing.
    /// </summary>
    private static string SetLicenseKeyEnvironment(string? paramsJson)
    {
        try
        {
            if (string.IsNullOrEmpty(paramsJson))
            {
                return "❌ Missing required parameter. Use: paramsJson='{\"licenseKey\":\"YOUR-KEY\"}'";
            }

            // Same case-insensitive binding as above for "licenseKey" and "target".
            var parameters = System.Text.Json.JsonSerializer.Deserialize<SetLicenseKeyParams>(paramsJson, ParamsJsonOptions);
            if (parameters == null || string.IsNullOrEmpty(parameters.LicenseKey))
            {
                return "❌ License key cannot be empty.";
            }

            // An omitted target defaults to "User". The parse ignores case, so "machine" maps to
            // Machine. Enum.TryParse also accepts numeric strings, so "1" parses as User.
            if (!Enum.TryParse<EnvironmentVariableTarget>(parameters.Target ?? "User", true, out var environmentTarget))
            {
                return "❌ Invalid target. Use: User, Machine, or Process";
            }

            LicenseService.SetLicenseKeyEnvironmentVariable(parameters.LicenseKey, environmentTarget);

            // The same restart advice is returned whichever target was used.
            return $"✅ License key set in {environmentTarget} environment variables.\n" +
                   $"📝 Please restart Claude Desktop or your MCP client to pick up the new environment variable.";
        }
        catch (System.Text.Json.JsonException)
        {
            // Same JSON hint as for validation, extended with the optional target field.
            return $"❌ Invalid JSON format. Use: paramsJson='{{\"licenseKey\":\"YOUR-KEY\",\"target\":\"User\"}}'";
        }
        catch (Exception ex)
        {
            return $"❌ Error setting license key environment variable: {ex.Message}";
        }
    }

    /// <summary>
    /// Target is nullable so that a missing property stays null and takes the "User" default above.
    /// </summary>
    private class SetLicenseKeyParams
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string? Target { get; set; }
    }

    /// <summary>
    /// Combines LicenseService's own check with a direct read of ORTOOLS_LICENSE_KEY. That read
    /// covers only this process's environment, so a variable just written to User or Machine scope
    /// appears here only after a restart.
    /// </summary>
    private static string CheckLicenseEnvironment()
    {
        try
        {
            var hasEnvVar = LicenseService.IsLicenseKeyInEnvironment();
            var envValue = Environment.GetEnvironmentVariable("ORTOOLS_LICENSE_KEY");

            var result = new System.Text.StringBuilder();
            result.AppendLine("🔍 License Environment Check");
            result.AppendLine("===========================");
            result.AppendLine();

            result.AppendLine($"📄 License Key Available: {hasEnvVar}");

            // The key counts as configured only when the service reports it and this process also
            // sees a non-empty value. Otherwise the setup advice is printed.
            if (hasEnvVar && !string.IsNullOrEmpty(envValue))
            {
                // Only the first 8 characters are printed, with Math.Min guarding keys shorter
                // than that.
                result.AppendLine($"🔑 License Key (masked): {envValue.Substring(0, Math.Min(8, envValue.Length))}...");
                result.AppendLine($"✅ License key is properly configured for MCP server usage");
            }
            else
            {
                result.AppendLine($"❌ No license key found in environment variables");
                result.AppendLine();
                result.AppendLine("💡 To set license key for MCP server:");
                result.AppendLine("   1. Use action='set_license_key' with paramsJson");
                result.AppendLine("   2. Or set ORTOOLS_LICENSE_KEY environment variable manually");
                result.AppendLine("   3. Restart Claude Desktop or your MCP client");
            }

            return result.ToString();
        }
        catch (Exception ex)
        {
            return $"❌ Error checking license environment: {ex.Message}";
        }
    }
}
