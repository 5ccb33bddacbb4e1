/*
 * Plain data holders for geocoding: a forward request built around an address, a reverse request
 * built around coordinates, and one result type, extending MapsResult, that carries coordinates, a
 * formatted address and optional address parts.
 */
namespace LP.Models.Location;

/// <summary>
/// Geocoding request
/// </summary>
public class GeocodeRequest
{
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// When the caller sets no language, requests use "en".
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
    public string Language { get; set; } = "en";
    public string? ApiKey { get; set; }
}

/// <summary>
/// Geocoding result, for both directions
/// </summary>
public class GeocodeResult : MapsResult
{
    public string FormattedAddress { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>
    /// Starts as an empty instance rather than null, so its fields can be read without a null
    /// check; each field stays null until set.
    /// </summary>
    public AddressComponents Components { get; set; } = new();
}

public class AddressComponents
{
    public string? Locality { get; set; }
    public string? AdministrativeAreaLevel1 { get; set; }
    public string? AdministrativeAreaLevel2 { get; set; }
    public string? Country { get; set; }
    public string? CountryCode { get; set; }
    public string? PostalCode { get; set; }
}
