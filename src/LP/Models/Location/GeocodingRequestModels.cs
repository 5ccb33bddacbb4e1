namespace LP.Models.Location;

/// <summary>
/// Geocoding request
/// </summary>
public class GeocodeRequest
{
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// Language defaults to "en"; Region and ApiKey are optional.
    /// </summary>
    public string Language { get; set; } = "en";
    public string? Region { get; set; }
    public string? ApiKey { get; set; }
}

/// <summary>
/// Reverse geocoding request
/// </summary>
public class ReverseGeocodeRequest
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>
    /// Coordinates are in degrees and language defaults to "en".
    /// </summary>
    public string Language { get; set; } = "en";
    public string? ApiKey { get; set; }
}
