namespace OrtoolsMcpServer.Licensing;

/// <summary>
/// Raised for licence validation, activation and creation failures that the caller must not
/// mistake for an ordinary refusal.
/// </summary>
public class LicenseException : Exception
{
    public LicenseException(string message) : base(message)
    {
    }

    public LicenseException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
