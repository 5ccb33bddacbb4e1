/*
 * Request and result shapes for place searches and place details. GoogleMapsService builds the
 * query from the requests, and both result types derive from MapsResult, so they carry Success and
 * ErrorMessage. Each found place comes back as a PlaceInfo.
 */
namespace LP.Models.Location;

public class NearbySearchRequest
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>
    /// Defaults to 1000 and is always sent as the radius parameter of a nearby search.
    /// </summary>
    public int RadiusMeters { get; set; } = 1000;
    public string? Type { get; set; }
    public string? Keyword { get; set; }
    public bool OpenNow { get; set; }
    public bool Compact { get; set; } = true;
    public string Language { get; set; } = "en";
    public string? ApiKey { get; set; }
}

/// <summary>
/// Text search request; a location (and radius) only biases the results.
/// </summary>
public class TextSearchRequest
{
    public string Query { get; set; } = string.Empty;
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    /// <summary>
    /// Sent only when both Latitude and Longitude are set; on its own it is dropped.
    /// </summary>
    public int? RadiusMeters { get; set; }
    public string? Type { get; set; }
    public bool OpenNow { get; set; }
    /// <summary>
    /// GoogleMapsService keeps at most this many places from the single response page it reads.
    /// </summary>
    public int MaxResults { get; set; } = 20;
    public bool Compact { get; set; } = true;
    public string Language { get; set; } = "en";
    public string? ApiKey { get; set; }
}

public class PlaceDetailsRequest
{
    public string PlaceId { get; set; } = string.Empty;
    /// <summary>
    /// Null or empty sends the service's default field list instead.
    /// </summary>
    public string[]? Fields { get; set; }
    public string Language { get; set; } = "en";
    public string? ApiKey { get; set; }
}

public class PlaceSearchResult : MapsResult
{
    public PlaceInfo[] Places { get; set; } = Array.Empty<PlaceInfo>();
    /// <summary>
    /// Copied from the response; it is null when the response carries no token.
    /// </summary>
    public string? NextPageToken { get; set; }
}

public class PlaceDetailsResult : MapsResult
{
    public PlaceInfo? Place { get; set; }
}

public class PlaceInfo
{
    public string PlaceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FormattedAddress { get; set; } = string.Empty;
    /// <summary>
    /// Both stay 0 when the response has no geometry.
    /// </summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? Rating { get; set; }
    public int? UserRatingsTotal { get; set; }
    public PriceLevel? PriceLevel { get; set; }
    public string? BusinessStatus { get; set; }
    /// <summary>
    /// The same value as OpeningHours.OpenNow, read once from opening_hours.open_now.
    /// </summary>
    public bool? OpenNow { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Website { get; set; }
    public string? Url { get; set; }
    public PlaceOpeningHours? OpeningHours { get; set; }
    public string[]? Types { get; set; }
    public PlaceReview[]? Reviews { get; set; }
}

public class PlaceOpeningHours
{
    public bool? OpenNow { get; set; }
    public string[]? WeekdayText { get; set; }
}

public class PlaceReview
{
    public string AuthorName { get; set; } = string.Empty;
    /// <summary>
    /// Set to 0 when the review carries no rating.
    /// </summary>
    public int Rating { get; set; }
    public string RelativeTimeDescription { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}
