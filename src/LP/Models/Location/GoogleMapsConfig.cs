namespace LP.Models.Location;

/// <summary>
/// Google Maps API configuration
/// </summary>
public static class GoogleMapsConfig
{
    /// <summary>
    /// API base URLs
    /// </summary>
    public const string BaseUrl = "https://maps.googleapis.com/maps/api";
    public const string PlacesBaseUrl = "https://places.googleapis.com/v1";
    public const string RoutesBaseUrl = "https://routes.googleapis.com/v1";

    /// <summary>
    /// The Maps web services base URL: GOOGLE_MAPS_BASE_URL when set (e.g. a local replacement),
    /// else BaseUrl.
    /// </summary>
    public static string GetBaseUrl()
    {
        var url = Environment.GetEnvironmentVariable("GOOGLE_MAPS_BASE_URL");
        return string.IsNullOrWhiteSpace(url) ? BaseUrl : url.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Load API key from environment variable
    /// Set GOOGLE_MAPS_API_KEY environment variable to your API key
    /// </summary>
    public static string? GetApiKeyFromEnvironment()
    {
        // Returns null when the variable is unset.
        return Environment.GetEnvironmentVariable("GOOGLE_MAPS_API_KEY");
    }
    
    /// <summary>
    /// Get API key from environment or provided key
    /// </summary>
    public static string? GetApiKey(string? providedKey = null)
    {
        // The environment variable wins over a passed key; whitespace-only values count as
        // missing, and null is returned when neither is usable.
        var envKey = GetApiKeyFromEnvironment();
        if (!string.IsNullOrWhiteSpace(envKey))
            return envKey;
        
        if (!string.IsNullOrWhiteSpace(providedKey))
            return providedKey;
        
        return null;
    }
}
