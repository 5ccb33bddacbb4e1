/*
 * Exposes license and machine-identity operations as MCP tools, each a static method that returns
 * a string to the client. The methods read from or call into LicenseService, FingerprintService
 * and KeygenClient. They turn the returned dictionaries or responses into emoji-headed text
 * reports and print fallback text for absent entries. Every method wraps its work in a try block
 * and returns a failure message instead of throwing, so a tool call always yields text. The class
 * holds no state; only the heartbeat tool depends on earlier work, because it needs a current
 * license already held by LicenseService.
 */
using System.ComponentModel;
using System.Text;
using ModelContextProtocol.Server;
using OrtoolsMcpServer.Licensing;

namespace LP.Tools;

/// <summary>
/// MCP tools for license management and status reporting
/// </summary>
[McpServerToolType]
public static class LicenseTools
{
    /// <summary>
    /// Builds the report from two dictionaries. Validity, key, fingerprint, heartbeat and cache
    /// entries come from the license status, while machine name and OS version come from the
    /// hardware info. Each line checks ContainsKey first, so a missing entry prints a fallback such
    /// as "Unknown" instead of failing on the indexer.
    /// </summary>
    [McpServerTool, Description("🔐 Get comprehensive license status information including validity, heartbeat status, machine fingerprint, and license details")]
    public static Task<string> or_GetLicenseStatus(
        LicenseService licenseService,
        FingerprintService fingerprintService,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var licenseStatus = licenseService.GetLicenseStatus();
            var hardwareInfo = fingerprintService.GetHardwareInfo();
            
            var sb = new StringBuilder();
            sb.AppendLine("🔐 License Status Report");
            sb.AppendLine("========================");
            sb.AppendLine();
            
            // License validity
            sb.AppendLine($"📄 License Information:");
            sb.AppendLine($"   Valid: {(licenseStatus.ContainsKey("IsValid") ? licenseStatus["IsValid"] : "Unknown")}");
            sb.AppendLine($"   Required: {(licenseStatus.ContainsKey("IsRequired") ? licenseStatus["IsRequired"] : "Unknown")}");
            sb.AppendLine($"   License Key: {(licenseStatus.ContainsKey("LicenseKey") ? licenseStatus["LicenseKey"] : "Not Set")}");
            sb.AppendLine();
            
            // Hardware fingerprint
            sb.AppendLine($"🖨️ Hardware Fingerprint:");
            // The fingerprint here is read from the license status, not from hardwareInfo, so it
            // shows the value the license service holds.
            sb.AppendLine($"   Fingerprint: {(licenseStatus.ContainsKey("Fingerprint") ? licenseStatus["Fingerprint"] : "Not Generated")}");
            sb.AppendLine($"   Machine Name: {(hardwareInfo.ContainsKey("MachineName") ? hardwareInfo["MachineName"] : "Unknown")}");
            sb.AppendLine($"   OS Version: {(hardwareInfo.ContainsKey("OSVersion") ? hardwareInfo["OSVersion"] : "Unknown")}");
            sb.AppendLine();
            
            // Heartbeat status
            sb.AppendLine($"💓 Heartbeat Status:");
            // The " hours" suffix is added only when the entry exists; a stored 24 prints
            // "Interval: 24 hours", while a missing entry prints "Unknown" with no units.
            sb.AppendLine($"   Interval: {(licenseStatus.ContainsKey("HeartbeatInterval") ? licenseStatus["HeartbeatInterval"] + " hours" : "Unknown")}");
            
            // This entry, ValidUntil and LastValidated produce no line at all when absent, unlike
            // the entries above, which print a fallback.
            if (licenseStatus.ContainsKey("LastHeartbeat"))
            {
                sb.AppendLine($"   Last Heartbeat: {licenseStatus["LastHeartbeat"]}");
            }
            sb.AppendLine();
            
            // Cache information
            sb.AppendLine($"💾 Cache Information:");
            sb.AppendLine($"   Has Cached License: {(licenseStatus.ContainsKey("HasCachedLicense") ? licenseStatus["HasCachedLicense"] : "Unknown")}");
            
            if (licenseStatus.ContainsKey("ValidUntil"))
            {
                sb.AppendLine($"   Valid Until: {licenseStatus["ValidUntil"]}");
            }
            if (licenseStatus.ContainsKey("LastValidated"))
            {
                sb.AppendLine($"   Last Validated: {licenseStatus["LastValidated"]}");
            }
            
            // The work is synchronous, so the finished text is wrapped in a completed task to fit
            // the asynchronous tool signature.
            return Task.FromResult(sb.ToString());
        }
        catch (Exception ex)
        {
            // A failure from either service is reported as text, so the client still receives a
            // result.
            return Task.FromResult($"❌ Error getting license status: {ex.Message}");
        }
    }

    /// <summary>
    /// Delegates entirely to RevalidateLicenseAsync and maps its boolean to a success or failure
    /// message; an exception from the call becomes an error message instead.
    /// </summary>
    [McpServerTool, Description("🔄 Force license revalidation against Keygen servers. This will clear local cache and validate license key online.")]
    public static async Task<string> or_RevalidateLicense(
        LicenseService licenseService,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var success = await licenseService.RevalidateLicenseAsync();
            
            if (success)
            {
                return $"✅ License revalidation successful. License is now valid and cached.";
            }
            else
            {
                return $"❌ License revalidation failed. Please check your license key and network connection.";
            }
        }
        catch (Exception ex)
        {
            return $"❌ Error during license revalidation: {ex.Message}";
        }
    }

    /// <summary>
    /// Reports the raw components and the combined fingerprint from a single GetHardwareInfo call.
    /// Missing components print "Not Available", and a missing Fingerprint entry prints "Failed to
    /// Generate".
    /// </summary>
    [McpServerTool, Description("🖨️ Get detailed hardware fingerprint information for this machine. Useful for license troubleshooting and machine identification.")]
    public static Task<string> or_GetHardwareFingerprint(
        FingerprintService fingerprintService,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var hardwareInfo = fingerprintService.GetHardwareInfo();
            
            var sb = new StringBuilder();
            sb.AppendLine("🖨️ Hardware Fingerprint Report");
            sb.AppendLine("==============================");
            sb.AppendLine();
            
            sb.AppendLine("🔧 Hardware Components:");
            sb.AppendLine($"   Machine GUID: {(hardwareInfo.ContainsKey("MachineGuid") ? hardwareInfo["MachineGuid"] : "Not Available")}");
            sb.AppendLine($"   CPU ID: {(hardwareInfo.ContainsKey("CpuId") ? hardwareInfo["CpuId"] : "Not Available")}");
            sb.AppendLine($"   Motherboard Serial: {(hardwareInfo.ContainsKey("MotherboardSerial") ? hardwareInfo["MotherboardSerial"] : "Not Available")}");
            sb.AppendLine();
            
            sb.AppendLine("🖨️ Generated Fingerprint:");
            sb.AppendLine($"   Full Fingerprint: {(hardwareInfo.ContainsKey("Fingerprint") ? hardwareInfo["Fingerprint"] : "Failed to Generate")}");
            sb.AppendLine();
            
            sb.AppendLine("💻 System Information:");
            sb.AppendLine($"   Machine Name: {(hardwareInfo.ContainsKey("MachineName") ? hardwareInfo["MachineName"] : "Unknown")}");
            sb.AppendLine($"   User Name: {(hardwareInfo.ContainsKey("UserName") ? hardwareInfo["UserName"] : "Unknown")}");
            sb.AppendLine($"   OS Version: {(hardwareInfo.ContainsKey("OSVersion") ? hardwareInfo["OSVersion"] : "Unknown")}");
            sb.AppendLine($"   Processor Count: {(hardwareInfo.ContainsKey("ProcessorCount") ? hardwareInfo["ProcessorCount"] : "Unknown")}");
            
            // An Error entry is appended as a trailing warning, while the rest of the report still
            // shows whatever entries were present.
            if (hardwareInfo.ContainsKey("Error"))
            {
                sb.AppendLine();
                sb.AppendLine($"⚠️ Error: {hardwareInfo["Error"]}");
            }
            
            return Task.FromResult(sb.ToString());
        }
        catch (Exception ex)
        {
            return Task.FromResult($"❌ Error getting hardware fingerprint: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks preconditions before any network call: a current license must exist and must carry a
    /// machine ID, because both the machine ID and the license key are passed to
    /// SendHeartbeatAsync. If either is missing, the method returns a message without contacting
    /// the client.
    /// </summary>
    [McpServerTool, Description("💓 Manually send a heartbeat ping to Keygen servers to verify machine is active. This is normally done automatically in the background.")]
    public static async Task<string> or_SendHeartbeat(
        LicenseService licenseService,
        KeygenClient keygenClient,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var currentLicense = licenseService.CurrentLicense;
            if (currentLicense == null)
            {
                return $"❌ No license available for heartbeat. Please validate license first.";
            }
            
            // IsNullOrEmpty treats an empty machine ID the same as null, so an empty string never
            // reaches the heartbeat call.
            if (string.IsNullOrEmpty(currentLicense.MachineId))
            {
                return $"❌ No machine ID available for heartbeat. License may not be properly activated.";
            }
            
            var success = await keygenClient.SendHeartbeatAsync(currentLicense.MachineId, currentLicense.LicenseKey);
            
            // Both outcomes name the machine ID that was used, so the result identifies which
            // activation was pinged.
            if (success)
            {
                return $"✅ Heartbeat sent successfully for machine: {currentLicense.MachineId}";
            }
            else
            {
                return $"❌ Heartbeat failed for machine: {currentLicense.MachineId}. Check network connection and license status.";
            }
        }
        catch (Exception ex)
        {
            return $"❌ Error sending heartbeat: {ex.Message}";
        }
    }

    /// <summary>
    /// Validates the given key together with this machine's fingerprint by calling KeygenClient
    /// directly. Nothing in this method touches LicenseService, so the key is only reported on and
    /// is not stored here.
    /// </summary>
    [McpServerTool, Description("🔍 Validate a specific license key against Keygen servers without changing the current active license. Useful for testing license keys.")]
    public static async Task<string> or_ValidateLicenseKey(
        KeygenClient keygenClient,
        FingerprintService fingerprintService,
        [Description("The license key to validate")] string licenseKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty or null key returns early, before the fingerprint is computed or any
            // request is made.
            if (string.IsNullOrEmpty(licenseKey))
            {
                return "❌ License key cannot be empty.";
            }

            var fingerprint = fingerprintService.GetFingerprint();
            var response = await keygenClient.ValidateLicenseAsync(licenseKey, fingerprint);
            
            var sb = new StringBuilder();
            sb.AppendLine("🔍 License Key Validation Report");
            sb.AppendLine("================================");
            sb.AppendLine();
            
            // Only the first eight characters of the key are shown. Math.Min keeps a shorter key
            // from throwing, so a five-character key prints in full followed by "...".
            sb.AppendLine($"🔑 License Key: {licenseKey.Substring(0, Math.Min(8, licenseKey.Length))}...");
            sb.AppendLine($"🖨️ Fingerprint: {fingerprint.Substring(0, 8)}...");
            sb.AppendLine();
            
            // A null response, or a response without Meta, skips the whole result section and
            // prints a single invalid-response line instead.
            if (response?.Meta != null)
            {
                sb.AppendLine("📋 Validation Result:");
                sb.AppendLine($"   Valid: {response.Meta.Valid}");
                // A null Code or Detail prints "N/A" rather than an empty value.
                sb.AppendLine($"   Code: {response.Meta.Code ?? "N/A"}");
                sb.AppendLine($"   Detail: {response.Meta.Detail ?? "N/A"}");
                sb.AppendLine();
                
                // License data is printed only when Data is present, and its attribute lines only
                // when Attributes is present, so a sparse response still yields the validation
                // result.
                if (response.Data != null)
                {
                    sb.AppendLine($"📄 License Data:");
                    sb.AppendLine($"   License ID: {response.Data.Id ?? "N/A"}");
                    sb.AppendLine($"   Type: {response.Data.Type ?? "N/A"}");
                    
                    if (response.Data.Attributes != null)
                    {
                        sb.AppendLine($"   Key: {response.Data.Attributes.Key ?? "N/A"}");
                        // The dates are nullable, so ?. followed by ?? prints "N/A" when a value
                        // is absent; otherwise the value's default ToString format is used.
                        sb.AppendLine($"   Created: {response.Data.Attributes.Created?.ToString() ?? "N/A"}");
                        sb.AppendLine($"   Updated: {response.Data.Attributes.Updated?.ToString() ?? "N/A"}");
                        sb.AppendLine($"   Expiry: {response.Data.Attributes.Expiry?.ToString() ?? "N/A"}");
                    }
                }
                
                sb.AppendLine();
                
                // Suggestions appear only for an invalid result; a valid one gets a single
                // confirmation line.
                if (!response.Meta.Valid)
                {
                    sb.AppendLine("💡 Suggested Actions:");
                    // Advice is chosen by the Meta code. A code outside the listed cases,
                    // including a null code, falls to the default branch, and "NO_MACHINES" gets
                    // the same activation advice as the two cases above it.
                    switch (response.Meta.Code)
                    {
                        case "NOT_FOUND":
                            sb.AppendLine("   - Verify the license key is correct");
                            sb.AppendLine("   - Check if the license is associated with the correct product");
                            break;
                        case "FINGERPRINT_SCOPE_MISMATCH":
                        case "NO_MACHINE":
                        case "NO_MACHINES":
                            sb.AppendLine("   - License needs device activation");
                            sb.AppendLine("   - Use the license initialization process to activate this machine");
                            break;
                        case "EXPIRED":
                            sb.AppendLine("   - License has expired");
                            sb.AppendLine("   - Contact support for license renewal");
                            break;
                        default:
                            sb.AppendLine("   - Check license status in Keygen dashboard");
                            sb.AppendLine("   - Contact support if issue persists");
                            break;
                    }
                }
                else
                {
                    sb.AppendLine("✅ License is valid and ready to use!");
                }
            }
            else
            {
                sb.AppendLine("❌ Invalid response from Keygen servers");
            }
            
            return sb.ToString();
        }
        catch (Exception ex)
        {
            return $"❌ Error validating license key: {ex.Message}";
        }
    }

    /// <summary>
    /// Rejects an empty key, parses the target name, and then hands both to
    /// LicenseService.SetLicenseKeyEnvironmentVariable.
    /// </summary>
    [McpServerTool, Description("🔧 Set license key in environment variable for MCP server usage. This allows the license to be used by the MCP server without interactive prompts.")]
    public static Task<string> or_SetLicenseKeyEnvironment(
        [Description("The license key to set in environment")] string licenseKey,
        [Description("Environment target: User, Machine, or Process (default: User)")] string target = "User",
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrEmpty(licenseKey))
            {
                return Task.FromResult($"❌ License key cannot be empty.");
            }

            // Parsing ignores case, so "user" and "USER" both give User. Enum.TryParse also
            // accepts numeric text, so "2" gives Machine and "0" gives Process.
            if (!Enum.TryParse<EnvironmentVariableTarget>(target, true, out var envTarget))
            {
                return Task.FromResult($"❌ Invalid target. Use: User, Machine, or Process");
            }

            LicenseService.SetLicenseKeyEnvironmentVariable(licenseKey, envTarget);
            
            // The message names the parsed enum value, not the raw input, so "machine" is echoed
            // as Machine. A client process that is already running keeps the environment it
            // started with, which is why the message asks for a restart.
            return Task.FromResult($"✅ License key set in {envTarget} environment variables.\n" +
                                 $"📝 Please restart Claude Desktop or your MCP client to pick up the new environment variable.");
        }
        catch (Exception ex)
        {
            return Task.FromResult($"❌ Error setting license key environment variable: {ex.Message}");
        }
    }

    /// <summary>
    /// Combines two checks: LicenseService.IsLicenseKeyInEnvironment, and a direct read of
    /// ORTOOLS_LICENSE_KEY. The key is reported as configured only when the first is true and the
    /// value read is non-empty.
    /// </summary>
    [McpServerTool, Description("🔍 Check if license key is available in environment variables. Useful for troubleshooting MCP server license issues.")]
    public static Task<string> or_CheckLicenseEnvironment(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var hasLicenseKey = LicenseService.IsLicenseKeyInEnvironment();
            // GetEnvironmentVariable without a target reads the current process's environment, so
            // the masked key comes from what this process sees.
            var licenseKey = Environment.GetEnvironmentVariable("ORTOOLS_LICENSE_KEY");
            
            var sb = new StringBuilder();
            sb.AppendLine("🔍 License Environment Check");
            sb.AppendLine("===========================");
            sb.AppendLine();
            
            sb.AppendLine($"📄 License Key Available: {hasLicenseKey}");
            
            // If the two checks disagree, for example the service reports true but this read
            // returns null, the else branch prints the setup instructions.
            if (hasLicenseKey && !string.IsNullOrEmpty(licenseKey))
            {
                // The key is masked the same way as in the validation report: at most eight
                // leading characters, then "...".
                sb.AppendLine($"🔑 License Key (masked): {licenseKey.Substring(0, Math.Min(8, licenseKey.Length))}...");
                sb.AppendLine($"✅ License key is properly configured for MCP server usage");
            }
            else
            {
                sb.AppendLine($"❌ No license key found in environment variables");
                sb.AppendLine();
                sb.AppendLine($"💡 To set license key for MCP server:");
                sb.AppendLine($"   1. Use the SetLicenseKeyEnvironment tool");
                sb.AppendLine($"   2. Or set ORTOOLS_LICENSE_KEY environment variable manually");
                sb.AppendLine($"   3. Restart Claude Desktop or your MCP client");
            }
            
            return Task.FromResult(sb.ToString());
        }
        catch (Exception ex)
        {
            return Task.FromResult($"❌ Error checking license environment: {ex.Message}");
        }
    }
}
