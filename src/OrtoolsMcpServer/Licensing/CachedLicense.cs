namespace OrtoolsMcpServer.Licensing;

/// <summary>
/// The last successful validation, kept on disk so that the server can start offline. All
/// timestamps are UTC.
/// </summary>
public class CachedLicense
{
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public DateTime ValidUntil { get; set; }
    public DateTime LastValidated { get; set; }
    public DateTime LastHeartbeat { get; set; }
    public DateTime CachedAt { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public ValidationResponse? LastValidationResponse { get; set; }
}
