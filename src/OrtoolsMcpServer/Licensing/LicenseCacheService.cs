using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace OrtoolsMcpServer.Licensing;

/// <summary>
/// Keeps the last successful validation in one JSON file, so that the server can start offline
/// within the same grace period that a running server allows between heartbeats. It never throws:
/// an unreadable entry counts as none, and a failed write is logged.
/// </summary>
public class LicenseCacheService
{
    /// <summary>Offline time allowed since the last contact with the licence server (LicenseService's grace period).</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromHours(48);

    private readonly ILogger<LicenseCacheService> _logger;
    private CachedLicense? _license;

    public LicenseCacheService(ILogger<LicenseCacheService> logger)
    {
        _logger = logger;
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        CacheFilePath = Path.Combine(string.IsNullOrEmpty(root) ? Path.GetTempPath() : root,
            "BrareVia", "OR-Tools MCP Server", "license-cache.json");
    }

    public string CacheFilePath { get; }

    public async Task<CachedLicense?> LoadLicenseAsync()
    {
        try
        {
            _license = File.Exists(CacheFilePath)
                ? JsonSerializer.Deserialize<CachedLicense>(await File.ReadAllTextAsync(CacheFilePath))
                : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the license cache {Path}", CacheFilePath);
            _license = null;
        }
        return _license;
    }

    public Task<bool> IsCachedLicenseValidAsync() => Task.FromResult(IsValid(_license, DateTime.UtcNow));

    /// <summary>
    /// An entry is valid when it holds a key and fingerprint, the licence has not expired, and the
    /// last validation or heartbeat is within the grace period. The fingerprint itself is compared
    /// by LicenseService.
    /// </summary>
    public static bool IsValid(CachedLicense? license, DateTime utcNow)
    {
        if (license == null || string.IsNullOrEmpty(license.LicenseKey) || string.IsNullOrEmpty(license.Fingerprint))
        {
            return false;
        }
        var lastContact = license.LastValidated > license.LastHeartbeat ? license.LastValidated : license.LastHeartbeat;
        return license.ValidUntil > utcNow && utcNow - lastContact <= GracePeriod;
    }

    public async Task SaveLicenseAsync(CachedLicense license)
    {
        _license = license;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFilePath)!);
            await File.WriteAllTextAsync(CacheFilePath, JsonSerializer.Serialize(license));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not write the license cache {Path}", CacheFilePath);
        }
    }

    public async Task UpdateLastHeartbeatAsync()
    {
        if (_license == null)
        {
            return;
        }
        _license.LastHeartbeat = DateTime.UtcNow;
        await SaveLicenseAsync(_license);
    }

    public Task ClearCacheAsync()
    {
        _license = null;
        try
        {
            File.Delete(CacheFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete the license cache {Path}", CacheFilePath);
        }
        return Task.CompletedTask;
    }
}
