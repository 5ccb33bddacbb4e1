/*
 * Gates the server on a machine-locked license key and keeps that license alive while the host
 * runs. InitializeLicenseAsync first tries a cached license, which must match the current hardware
 * fingerprint. If there is no usable cache, it finds a key from the registry, environment,
 * configuration or console and passes it to ValidateAndActivateLicenseAsync, which validates it
 * remotely, activates this machine when asked to and saves the result to the cache. The fields
 * _licenseKey, _fingerprint, _currentLicense and _isLicenseValid are shared state written by those
 * paths and read by the heartbeat loop in ExecuteAsync, by GetLicenseStatus and by
 * RevalidateLicenseAsync, so initialization must run first for the others to have anything to work
 * with. Fatal outcomes go through ExitWithError, which asks the host to stop rather than throwing.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace OrtoolsMcpServer.Licensing;

/// <summary>
/// Runs as a hosted background service, so the host starts ExecuteAsync for heartbeats; the
/// one-time startup check is the separate public InitializeLicenseAsync and is not started by the
/// base class.
/// </summary>
public class LicenseService : BackgroundService
{
    /// <summary>
    /// Collaborators supplied by dependency injection; _lifetime is what lets ExitWithError stop
    /// the application.
    /// </summary>
    private readonly KeygenClient _keygenClient;
    private readonly FingerprintService _fingerprintService;
    private readonly LicenseCacheService _cacheService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<LicenseService> _logger;
    private readonly IHostApplicationLifetime _lifetime;

    /// <summary>
    /// _licenseKey and _fingerprint stay null until InitializeLicenseAsync reaches them, and
    /// RevalidateLicenseAsync refuses to run while either is null or empty.
    /// </summary>
    private string? _licenseKey;
    private string? _fingerprint;
    /// <summary>
    /// _currentLicense holds the record last loaded from or written to the cache; the heartbeat
    /// loop reads its MachineId, LicenseKey, LastHeartbeat and LastValidated.
    /// </summary>
    private CachedLicense? _currentLicense;
    /// <summary>
    /// Set true only after a cached or online validation succeeds; no path in this class sets it
    /// back to false, so later failures show up as a host shutdown rather than through this flag.
    /// </summary>
    private bool _isLicenseValid = false;

    /// <summary>
    /// These three are fixed in the constructor and are not read from configuration.
    /// </summary>
    private readonly TimeSpan _heartbeatInterval;
    private readonly TimeSpan _gracePeriod;
    private readonly bool _requireLicense;

    public LicenseService(
        KeygenClient keygenClient,
        FingerprintService fingerprintService,
        LicenseCacheService cacheService,
        IConfiguration configuration,
        ILogger<LicenseService> logger,
        IHostApplicationLifetime lifetime)
    {
        _keygenClient = keygenClient;
        _fingerprintService = fingerprintService;
        _cacheService = cacheService;
        _configuration = configuration;
        _logger = logger;
        _lifetime = lifetime;

        // The heartbeat loop sleeps this long before each attempt, so the first heartbeat goes out
        // 12 hours after ExecuteAsync starts.
        _heartbeatInterval = TimeSpan.FromHours(12); // 12 hours default
        // A failed heartbeat only shuts the server down once more than 48 hours have passed since
        // the last recorded heartbeat or validation.
        _gracePeriod = TimeSpan.FromHours(48);       // 48 hours grace for network outages

        // License enforcement: Always enabled
        _requireLicense = true;

        _logger.LogInformation($"License service initialized. Heartbeat: {_heartbeatInterval.TotalHours}h, Grace: {_gracePeriod.TotalHours}h, Required: {_requireLicense}");
    }

    /// <summary>
    /// Read-only views of the shared state; they reflect whatever the latest initialization,
    /// validation or revalidation wrote.
    /// </summary>
    public bool IsLicenseValid => _isLicenseValid;
    public string? LicenseKey => _licenseKey;
    public CachedLicense? CurrentLicense => _currentLicense;

    /// <summary>
    /// Initializes license validation on startup
    /// </summary>
    public async Task<bool> InitializeLicenseAsync()
    {
        // Any exception here, for example from fingerprinting or cache loading, is logged and
        // turned into false without calling ExitWithError, so the caller decides what happens
        // next.
        try
        {
            _logger.LogInformation("🔐 Initializing license validation...");

            // Get hardware fingerprint
            _fingerprint = _fingerprintService.GetFingerprint();
            // Only the first eight characters of the fingerprint are logged.
            _logger.LogInformation($"🖨️ Hardware fingerprint: {_fingerprint[..8]}...");

            // Check for cached license first
            _currentLicense = await _cacheService.LoadLicenseAsync();
            // The cache is used only when a record exists and the cache service also reports it
            // valid; otherwise control falls through to key discovery and online validation.
            if (_currentLicense != null && await _cacheService.IsCachedLicenseValidAsync())
            {
                // Security: Verify cached license fingerprint matches current hardware
                // This prevents license reuse on different machines
                if (_currentLicense.Fingerprint != _fingerprint)
                {
                    // Both fingerprints are cut to at most eight characters before logging, so a
                    // three-character value is logged whole.
                    _logger.LogError("Cached license fingerprint does not match this machine. " +
                        "License is locked to another device. Cached: {CachedFP}... Current: {CurrentFP}...",
                        _currentLicense.Fingerprint[..Math.Min(8, _currentLicense.Fingerprint.Length)],
                        _fingerprint[..Math.Min(8, _fingerprint!.Length)]);

                    // The mismatching cache is wiped before shutdown so that a restart does not
                    // find it again.
                    await _cacheService.ClearCacheAsync();
                    _currentLicense = null;
                    ExitWithError("Cached license is for a different machine (hardware fingerprint mismatch). " +
                        "If you recently changed hardware components, please contact support@brarevia.example to transfer your license.");
                    return false;
                }

                _logger.LogInformation("✅ Valid cached license found - starting offline");
                // Starting from cache makes no network call here; the key is taken from the cached
                // record so that status and revalidation still have it.
                _licenseKey = _currentLicense.LicenseKey;
                _isLicenseValid = true;

                return true;
            }

            // Get license key
            _licenseKey = await PromptForLicenseKeyAsync();
            // Null (no source found, console read failed, or non-interactive mode) and an empty
            // line both end here with false, without stopping the host.
            if (string.IsNullOrEmpty(_licenseKey))
            {
                _logger.LogError("❌ No license key provided");
                return false;
            }

            // Validate and activate license
            return await ValidateAndActivateLicenseAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ License initialization failed");
            return false;
        }
    }

    /// <summary>
    /// Validates and activates license with Keygen.sh
    /// </summary>
    private async Task<bool> ValidateAndActivateLicenseAsync()
    {
        // Expects _licenseKey and _fingerprint to be set. Every failure path below ends in
        // ExitWithError and false, while success caches the license and sets _isLicenseValid.
        try
        {
            _logger.LogInformation("🔍 Validating license key...");

            // Validate license
            var validationResponse = await _keygenClient.ValidateLicenseAsync(_licenseKey!, _fingerprint!);

            // A null response or missing Meta is treated as a protocol error and routed to the
            // LicenseException handler below.
            if (validationResponse?.Meta == null)
            {
                throw new LicenseException("Invalid license validation response");
            }

            // Check for license not found (404 - NOT_FOUND)
            if (!validationResponse.Meta.Valid && validationResponse.Meta.Code == "NOT_FOUND")
            {
                // Checked before the activation branch, so an unknown key shuts the host down at
                // once instead of attempting a lookup or activation.
                _logger.LogError($"❌ License validation failed: {validationResponse.Meta.Detail}");
                _logger.LogError($"❌ License key '{_licenseKey![..Math.Min(8, _licenseKey.Length)]}...' does not exist or is not associated with:");
                _logger.LogError($"   - Product ID: {_keygenClient.GetType().GetField("_productId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_keygenClient)}");
                _logger.LogError($"   - Policy ID: {_keygenClient.GetType().GetField("_policyId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_keygenClient)}");
                ExitWithError("License not found: The provided license key is not registered or not associated with this product/policy");
                return false;
            }

            // Check for machine-locked license on wrong machine
            if (!validationResponse.Meta.Valid && _keygenClient.IsLockedToAnotherMachine(validationResponse.Meta.Code))
            {
                // Previews keep logs short. A key longer than six characters becomes its first six
                // plus an ellipsis, so a ten-character key shows six; shorter keys are logged
                // whole.
                var keyPreview = _licenseKey!.Length > 6 ? _licenseKey[..6] + "..." : _licenseKey;
                var fpPreview = _fingerprint!.Length > 8 ? _fingerprint[..8] : _fingerprint;
                _logger.LogError("LICENSE LOCKED TO ANOTHER MACHINE. License {KeyPreview} is already activated on a different computer. " +
                    "This machine's fingerprint ({FpPrefix}...) does not match. " +
                    "RESOLUTION: Contact support to deactivate the old machine, or use a different license key for this computer.",
                    keyPreview, fpPreview);
                ExitWithError("License is locked to another machine (FINGERPRINT_SCOPE_MISMATCH). Contact support@brarevia.example to deactivate the old machine or use a different license key.");
                return false;
            }

            // Check if activation is needed
            if (!validationResponse.Meta.Valid && _keygenClient.NeedsActivation(validationResponse.Meta.Code))
            {
                // Activation needs the license ID. When the validation response lacks it, a lookup
                // by key supplies it, and a failed lookup throws into the LicenseException
                // handler.
                var licenseId = validationResponse.Data?.Id;
                if (licenseId == null)
                {
                    // Try to lookup license ID if not found in validation response
                    _logger.LogInformation("🔍 License ID not available from validation - attempting license lookup...");
                    var lookupResponse = await _keygenClient.LookupLicenseAsync(_licenseKey!);
                    if (lookupResponse.Data?.Id != null)
                    {
                        licenseId = lookupResponse.Data.Id;
                        _logger.LogInformation($"✅ License lookup successful: {licenseId}");
                    }
                    else
                    {
                        _logger.LogError($"❌ License lookup failed: {lookupResponse.Error}");
                        throw new LicenseException($"License lookup failed: {lookupResponse.Error}");
                    }
                }

                _logger.LogInformation("🔄 License needs activation - attempting device activation...");
                // Registers this machine's fingerprint against the license; a returned machine ID
                // is the only thing taken as success.
                var activationResponse = await _keygenClient.ActivateDeviceAsync(licenseId, _licenseKey!, _fingerprint!);

                if (activationResponse.Data?.Id != null)
                {
                    _logger.LogInformation($"✅ Device activated successfully - Machine ID: {activationResponse.Data.Id}");

                    // Re-validate after activation to get proper license data
                    var machineId = activationResponse.Data.Id;
                    // Validation is repeated because the first response was the pre-activation
                    // result and cannot be cached as valid.
                    validationResponse = await _keygenClient.ValidateLicenseAsync(_licenseKey!, _fingerprint!);

                    // Caching here requires both a valid result and a license ID; anything else
                    // leads to shutdown.
                    if (validationResponse.Meta.Valid && validationResponse.Data?.Id != null)
                    {
                        // Cache successful validation with machine ID
                        var platform = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "Windows" :
                                     System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "macOS" :
                                     System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? "Linux" : "Unknown";

                        // Unlike the plain-validation path below, this record takes its machine ID
                        // straight from the activation, so heartbeats can start without a lookup.
                        // ValidUntil falls back to 30 days from now when the server gives no
                        // expiry.
                        _currentLicense = new CachedLicense
                        {
                            LicenseKey = _licenseKey!,
                            LicenseId = validationResponse.Data.Id,
                            MachineId = machineId, // Store the machine ID from activation
                            Fingerprint = _fingerprint!,
                            ValidUntil = validationResponse.Data.Attributes?.Expiry ?? DateTime.UtcNow.AddDays(30),
                            LastValidated = DateTime.UtcNow,
                            LastHeartbeat = DateTime.UtcNow,
                            CachedAt = DateTime.UtcNow,
                            MachineName = Environment.MachineName,
                            Platform = platform,
                            LastValidationResponse = validationResponse
                        };

                        await _cacheService.SaveLicenseAsync(_currentLicense);
                        _logger.LogInformation($"💾 License cached with Machine ID: {machineId}");

                        _isLicenseValid = true;
                        return true;
                    }
                    else
                    {
                        _logger.LogError("❌ Re-validation after activation failed or missing license data");
                        ExitWithError("License re-validation failed after device activation");
                        return false;
                    }
                }
                else
                {
                    _logger.LogError("❌ Device activation failed - no machine ID returned");
                    ExitWithError("Device activation failed - unable to register machine");
                    return false;
                }
            }

            // Reached for any invalid code not handled above. Known codes map to a user-facing
            // message, and any other code falls to the default arm, which shows the raw code and
            // detail.
            if (!validationResponse.Meta.Valid)
            {
                var errorMessage = validationResponse.Meta.Code switch
                {
                    "EXPIRED" => "License has expired. Please renew your subscription.",
                    "SUSPENDED" => "License has been suspended. Please contact support.",
                    "BANNED" => "License has been banned. Please contact support.",
                    "OVERDUE" => "License payment is overdue. Please update your billing.",
                    "NOT_FOUND" => "License key not recognized. Please verify the key is correct.",
                    "HEARTBEAT_DEAD" => "Machine heartbeat lost. The server will attempt recovery.",
                    "MACHINE_LIMIT_EXCEEDED" => "Maximum machines reached. Deactivate another machine first.",
                    _ => $"License validation failed with code: {validationResponse.Meta.Code} - {validationResponse.Meta.Detail}"
                };

                _logger.LogError($"❌ {errorMessage}");
                ExitWithError(errorMessage);
                return false;
            }

            // A valid result without a license ID cannot be cached, so it is fatal too.
            if (validationResponse.Data?.Id == null)
            {
                _logger.LogError("❌ License validation response missing license data");
                ExitWithError("License validation response is missing required license data");
                return false;
            }

            // Cache successful validation
            var validationPlatform = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "Windows" :
                                   System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "macOS" :
                                   System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? "Linux" : "Unknown";

            // A plain validation gives no machine ID, so the record starts with an empty MachineId
            // that is filled in below if possible.
            _currentLicense = new CachedLicense
            {
                LicenseKey = _licenseKey!,
                LicenseId = validationResponse.Data.Id,
                MachineId = string.Empty, // Will be populated later if possible
                Fingerprint = _fingerprint!,
                ValidUntil = validationResponse.Data.Attributes?.Expiry ?? DateTime.UtcNow.AddDays(30),
                LastValidated = DateTime.UtcNow,
                LastHeartbeat = DateTime.UtcNow,
                CachedAt = DateTime.UtcNow,
                MachineName = Environment.MachineName,
                Platform = validationPlatform,
                LastValidationResponse = validationResponse
            };

            // Try to get machine ID from existing validation or look it up
            if (string.IsNullOrEmpty(_currentLicense.MachineId))
            {
                _logger.LogInformation("🔍 Attempting to find machine ID for heartbeats...");
                // Looks the machine up by key and fingerprint. If none is found, the record is
                // still cached and the heartbeat loop's missing-ID branch takes over.
                var machineId = await _keygenClient.GetMachineIdAsync(_licenseKey!, _fingerprint!);
                if (!string.IsNullOrEmpty(machineId))
                {
                    _currentLicense.MachineId = machineId;
                    _logger.LogInformation($"✅ Machine ID found: {machineId}");
                }
                else
                {
                    _logger.LogWarning("⚠️ Could not find machine ID - heartbeats may not work until next activation");
                }
            }

            // Saved whether or not a machine ID was found, so the next start can use the cache.
            await _cacheService.SaveLicenseAsync(_currentLicense);

            _logger.LogInformation("✅ License validation successful");
            _isLicenseValid = true;

            return true;
        }
        catch (LicenseException ex)
        {
            // LicenseException comes from the missing-Meta check and the failed lookup; like every
            // other error here, it stops the host.
            _logger.LogError(ex, "❌ License validation error");
            ExitWithError($"License error: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception from the client calls or the cache save also stops the host.
            _logger.LogError(ex, "❌ Unexpected error during license validation");
            ExitWithError($"License validation failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Background service to handle license heartbeats
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation($"💓 Starting license heartbeat service (interval: {_heartbeatInterval.TotalHours}h)");

        // Each pass waits first and then acts. The loop ends when cancellation interrupts the wait
        // or a grace period runs out.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation during the wait throws OperationCanceledException, which is caught
                // below to leave the loop quietly.
                await Task.Delay(_heartbeatInterval, stoppingToken);

                // Heartbeats need a machine ID; a license cached without one goes to the else
                // branch instead.
                if (_currentLicense != null && !string.IsNullOrEmpty(_currentLicense.MachineId))
                {
                    _logger.LogInformation($"💓 Sending heartbeat for machine: {_currentLicense.MachineId}");

                    var heartbeatSuccess = await _keygenClient.SendHeartbeatAsync(_currentLicense.MachineId, _currentLicense.LicenseKey);

                    if (heartbeatSuccess)
                    {
                        // On success only the cache service's stored heartbeat time is updated,
                        // through its own method.
                        await _cacheService.UpdateLastHeartbeatAsync();
                        _logger.LogInformation("💓 License heartbeat successful - machine is active in Keygen");
                    }
                    else
                    {
                        _logger.LogWarning("⚠️ License heartbeat failed");

                        // Check grace period
                        var timeSinceLastHeartbeat = DateTime.UtcNow - _currentLicense.LastHeartbeat;

                        if (timeSinceLastHeartbeat > _gracePeriod)
                        {
                            _logger.LogError($"❌ License heartbeat grace period ({_gracePeriod.TotalHours}h) exceeded - shutting down");
                            ExitWithError("License heartbeat failed for too long");
                            // Leaves the loop after requesting shutdown, so no further heartbeats
                            // are attempted.
                            break;
                        }
                        else
                        {
                            var timeRemaining = _gracePeriod - timeSinceLastHeartbeat;
                            _logger.LogWarning($"⚠️ Grace period active. Time remaining: {timeRemaining.TotalHours:F1}h");
                        }
                    }
                }
                else
                {
                    // Log more information to help diagnose heartbeat issues
                    _logger.LogError("❌ Cannot send heartbeat - no machine ID available. License is not properly activated.");

                    // Apply same grace period logic for missing machine ID as for heartbeat failures
                    var timeSinceLastValidation = _currentLicense != null
                        ? DateTime.UtcNow - _currentLicense.LastValidated
                        : TimeSpan.Zero;

                    // Uses LastValidated instead of LastHeartbeat. With no license record at all,
                    // the elapsed time is zero, so that case never causes shutdown here and is
                    // only logged once per interval.
                    if (timeSinceLastValidation > _gracePeriod)
                    {
                        _logger.LogError($"❌ No machine ID and grace period ({_gracePeriod.TotalHours}h) exceeded — shutting down");
                        ExitWithError("License not properly activated — no machine ID for heartbeat");
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal exit path when the host is stopping.
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged and the loop carries on to the next interval.
                _logger.LogError(ex, "Error in license heartbeat service");
            }
        }
    }

    /// <summary>
    /// Prompts user for license key
    /// </summary>
    private async Task<string?> PromptForLicenseKeyAsync()
    {
        // Sources are tried in a fixed order and the first non-empty value wins: two registry keys
        // under the local machine hive, the ORTOOLS_LICENSE_KEY environment variable, the
        // Licensing:LicenseKey setting, and finally the console.
        _logger.LogInformation("🔍 Looking for license key...");

        // Check Windows Registry first (for MSI installations)
        // Try both possible registry locations for compatibility
        try
        {
            // First, check the installer's registry key
            using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BrareVia\OR-Tools MCP Server"))
            {
                // OpenSubKey returns null for a missing key, which is skipped rather than treated
                // as an error.
                if (registryKey != null)
                {
                    var registryLicenseKey = registryKey.GetValue("LicenseKey")?.ToString();
                    if (!string.IsNullOrEmpty(registryLicenseKey))
                    {
                        _logger.LogInformation("✅ Using license key from Windows registry (MSI installation)");
                        return registryLicenseKey;
                    }
                }
            }

            // Second, check the License subfolder
            using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BrareVia\OR-Tools MCP Server\License"))
            {
                if (registryKey != null)
                {
                    var registryLicenseKey = registryKey.GetValue("LicenseKey")?.ToString();
                    if (!string.IsNullOrEmpty(registryLicenseKey))
                    {
                        _logger.LogInformation("✅ Using license key from Windows registry (License subfolder)");
                        return registryLicenseKey;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any registry error is logged at debug level only, and the search moves on to the
            // environment.
            _logger.LogDebug(ex, "Could not read from registry, trying other sources");
        }

        // Check environment variable (for MSI installations or custom setups)
        var envLicenseKey = Environment.GetEnvironmentVariable("ORTOOLS_LICENSE_KEY");
        // An empty variable counts as unset, so configuration is checked next.
        if (!string.IsNullOrEmpty(envLicenseKey))
        {
            _logger.LogInformation("✅ Using license key from environment variable ORTOOLS_LICENSE_KEY");
            return envLicenseKey;
        }

        // Check configuration
        var configLicenseKey = _configuration["Licensing:LicenseKey"];
        if (!string.IsNullOrEmpty(configLicenseKey))
        {
            _logger.LogInformation("✅ Using license key from configuration file");
            return configLicenseKey;
        }

        // Check if we're running in MCP server mode (non-interactive)
        if (IsMcpServerMode())
        {
            // In non-interactive mode no console prompt is attempted; returning null makes
            // initialization fail with a logged error.
            _logger.LogError("❌ MCP Server Mode: No license key found");
            _logger.LogError("❌ Please install using the MSI installer which will prompt for a license key");
            _logger.LogError("❌ Or set environment variable: ORTOOLS_LICENSE_KEY");
            return null;
        }

        // Only prompt for license key if running interactively (not in MCP server mode)
        _logger.LogInformation("🔑 Please enter your license key:");

        try
        {
            // ReadLine runs on a thread-pool thread so the call can be awaited. The line is
            // trimmed, and end of input gives null.
            return await Task.Run(() => Console.ReadLine()?.Trim());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read license key from console");
            return null;
        }
    }

    /// <summary>
    /// Detect if running as an MCP server (non-interactive mode)
    /// Works on Windows, macOS, and Linux
    /// </summary>
    private bool IsMcpServerMode()
    {
        // Check if we have any arguments that might indicate MCP mode
        var args = Environment.GetCommandLineArgs();
        // Any command-line argument containing mcp, protocol or stdio, ignoring case, counts,
        // including the program path in element zero.
        var isMcpArgs = args.Any(arg => arg.Contains("mcp", StringComparison.OrdinalIgnoreCase) ||
                                       arg.Contains("protocol", StringComparison.OrdinalIgnoreCase) ||
                                       arg.Contains("stdio", StringComparison.OrdinalIgnoreCase));

        // Check for MCP-related environment variables
        var hasMcpEnv = Environment.GetEnvironmentVariable("MCP_SERVER") == "true" ||
                       !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MCP_CLIENT")) ||
                       !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CLAUDE_MCP"));

        // Check if stdin is redirected (common for MCP servers) - works on all platforms
        var isStdinRedirected = Console.IsInputRedirected;

        // Check if we're in a non-interactive session - works on all platforms
        var isNonInteractive = !Environment.UserInteractive;

        // Check if parent process seems to be Claude/MCP client - works on Windows/macOS/Linux
        var hasParentProcess = false;
        // The parent is fetched through reflection; any failure leaves the flag false.
        try
        {
            var parentProcess = System.Diagnostics.Process.GetCurrentProcess().GetType().GetProperty("Parent")?.GetValue(System.Diagnostics.Process.GetCurrentProcess())
                                as System.Diagnostics.Process;
            if (parentProcess != null)
            {
                var parentName = parentProcess.ProcessName.ToLowerInvariant();
                hasParentProcess = parentName.Contains("claude") || parentName.Contains("mcp") || parentName.Contains("copilot");
            }
        }
        catch
        {
            // Parent process detection may not work on all platforms - ignore errors
        }

        // Any single signal is enough. Redirected stdin alone, for example, selects
        // non-interactive mode and suppresses the console prompt.
        var isMcpMode = isMcpArgs || hasMcpEnv || isStdinRedirected || isNonInteractive || hasParentProcess;

        _logger.LogDebug($"MCP Mode Detection: Args={isMcpArgs}, Env={hasMcpEnv}, Stdin={isStdinRedirected}, NonInteractive={isNonInteractive}, Parent={hasParentProcess} => Result={isMcpMode}");

        return isMcpMode;
    }

    /// <summary>
    /// Exits the application with license error
    /// </summary>
    private void ExitWithError(string message)
    {
        // Logs at critical level and then calls StopApplication, which only requests shutdown and
        // returns, so callers still return false themselves.
        _logger.LogCritical($"🛑 Fatal license error: {message}");
        _logger.LogCritical("Application will now exit");

        // Request graceful shutdown
        _lifetime.StopApplication();
    }

    /// <summary>
    /// Gets current license status info
    /// </summary>
    public Dictionary<string, object> GetLicenseStatus()
    {
        // Key and fingerprint are shortened to eight characters plus an ellipsis, so ABCDEFGHIJ
        // becomes ABCDEFGH...; a null key or fingerprint becomes an empty string.
        var status = new Dictionary<string, object>
        {
            ["IsValid"] = _isLicenseValid,
            ["IsRequired"] = _requireLicense,
            ["LicenseKey"] = _licenseKey != null ? _licenseKey[..Math.Min(8, _licenseKey.Length)] + "..." : "",
            ["Fingerprint"] = _fingerprint != null ? _fingerprint[..8] + "..." : "",
            ["HasCachedLicense"] = _currentLicense != null,
            ["HeartbeatInterval"] = _heartbeatInterval.TotalHours
        };

        // Date and machine entries are added only when a license record exists, so callers cannot
        // count on those keys being present.
        if (_currentLicense != null)
        {
            status["ValidUntil"] = _currentLicense.ValidUntil;
            status["LastValidated"] = _currentLicense.LastValidated;
            status["LastHeartbeat"] = _currentLicense.LastHeartbeat;
            status["MachineName"] = _currentLicense.MachineName;
            status["Platform"] = _currentLicense.Platform;
        }

        return status;
    }

    /// <summary>
    /// Manually triggers license revalidation
    /// </summary>
    public async Task<bool> RevalidateLicenseAsync()
    {
        try
        {
            _logger.LogInformation("🔄 Forcing license revalidation...");

            // Both values come from a prior successful pass through InitializeLicenseAsync.
            if (string.IsNullOrEmpty(_licenseKey) || string.IsNullOrEmpty(_fingerprint))
            {
                _logger.LogError("Cannot revalidate - missing license key or fingerprint");
                return false;
            }

            // Clear cache to force online validation
            await _cacheService.ClearCacheAsync();

            // Re-validate
            return await ValidateAndActivateLicenseAsync();
        }
        catch (Exception ex)
        {
            // Errors from clearing the cache end here as false; errors inside validation are
            // handled there and also stop the host.
            _logger.LogError(ex, "License revalidation failed");
            return false;
        }
    }

    /// <summary>
    /// Sets license key environment variable (Windows only - requires admin privileges)
    /// </summary>
    public static void SetLicenseKeyEnvironmentVariable(string licenseKey, EnvironmentVariableTarget target = EnvironmentVariableTarget.User)
    {
        // Writes the variable at the given scope, User by default. Processes already running keep
        // their old environment, which is why a restart is requested.
        Environment.SetEnvironmentVariable("ORTOOLS_LICENSE_KEY", licenseKey, target);
        // Both messages are written to standard error rather than standard output.
        Console.Error.WriteLine($"✅ License key set in {target} environment variables");
        Console.Error.WriteLine("📝 Please restart Claude Desktop or your MCP client to pick up the new environment variable");
    }

    /// <summary>
    /// Checks if license key is set via environment variable
    /// </summary>
    public static bool IsLicenseKeyInEnvironment()
    {
        // Reads only the current process environment, so a value set at User or Machine scope
        // after this process started is not seen.
        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ORTOOLS_LICENSE_KEY"));
    }
}
