/*
 * Calls Google's Maps web services for geocoding, reverse geocoding, distance matrices, directions
 * and place search or details. Each public method builds its query pairs and passes them to
 * GetAsync. GetAsync adds the language and key, drops empty values, sends one GET and returns the
 * parsed root, Google's status and any error. The caller then decides how to treat ZERO_RESULTS
 * and maps the JSON into model types through the Read* helpers and the Text and Strings accessors.
 * No state is kept between calls, and a new RestClient is made for each request.
 */
using System.Globalization;
using System.Text.Json;
using LP.Models.Location;
using RestSharp;

namespace LP.Services;

/// <summary>
/// Client of Google's Maps web services (geocoding, distance matrix, directions, places) under
/// GoogleMapsConfig.GetBaseUrl(). Failures come back as Success=false with a message; only
/// unreadable bodies throw.
/// </summary>
public class GoogleMapsService
{
    /// <summary>
    /// The comma-separated field list sent when a details request names no fields of its own.
    /// </summary>
    private const string DefaultDetailFields =
        "place_id,name,formatted_address,geometry,rating,user_ratings_total,price_level,business_status,opening_hours,formatted_phone_number,website,url,types,reviews";

    public async Task<GeocodeResult> GeocodeAsync(GeocodeRequest request)
    {
        // Null parameters, such as a missing Region, are dropped by GetAsync and never reach the
        // query.
        var (root, status, error) = await GetAsync("geocode/json", request.ApiKey, request.Language,
            ("address", request.Address), ("region", request.Region));
        // This check runs before the error check, so ZERO_RESULTS gets this message instead of the
        // generic one. The error == null guard keeps GetProperty off the default element that
        // comes back when the call failed.
        if (status == "ZERO_RESULTS" || (error == null && root.GetProperty("results").GetArrayLength() == 0))
            return new GeocodeResult { ErrorMessage = $"No results found for '{request.Address}'" };
        return error != null ? new GeocodeResult { ErrorMessage = error } : ReadGeocode(root.GetProperty("results")[0]);
    }

    public async Task<GeocodeResult> ReverseGeocodeAsync(ReverseGeocodeRequest request)
    {
        // Formatted once and reused in the message, e.g. "48.85,2.35".
        var latLng = LatLng(request.Latitude, request.Longitude);
        var (root, status, error) = await GetAsync("geocode/json", request.ApiKey, request.Language, ("latlng", latLng));
        if (status == "ZERO_RESULTS" || (error == null && root.GetProperty("results").GetArrayLength() == 0))
            return new GeocodeResult { ErrorMessage = $"No address found for {latLng}" };
        return error != null ? new GeocodeResult { ErrorMessage = error } : ReadGeocode(root.GetProperty("results")[0]);
    }

    public async Task<DistanceMatrixResult> GetDistanceMatrixAsync(DistanceMatrixRequest request)
    {
        // Origins and destinations are joined with '|', e.g. ["A", "B"] becomes "A|B".
        // ZERO_RESULTS comes back from GetAsync with an error set, so here it yields a failed
        // result.
        var (root, _, error) = await GetAsync("distancematrix/json", request.ApiKey, request.Language,
            ("origins", string.Join("|", request.Origins)), ("destinations", string.Join("|", request.Destinations)),
            ("mode", request.Mode.ToLowerInvariant()), ("avoid", Avoid(request.AvoidTolls, request.AvoidHighways, request.AvoidFerries)));
        if (error != null) return new DistanceMatrixResult { ErrorMessage = error };

        return new DistanceMatrixResult
        {
            Success = true,
            OriginAddresses = Strings(root, "origin_addresses"),
            DestinationAddresses = Strings(root, "destination_addresses"),
            Rows = root.GetProperty("rows").EnumerateArray()
                .Select(row => row.GetProperty("elements").EnumerateArray().Select(element => new DistanceMatrixElement
                {
                    Status = element.GetProperty("status").GetString() ?? string.Empty,
                    Distance = ReadTextValue(element, "distance"),
                    Duration = ReadTextValue(element, "duration")
                }).ToArray())
                .ToArray()
        };
    }

    public async Task<DirectionsResult> GetDirectionsAsync(DirectionsRequest request)
    {
        // With optimization on, ["A", "B"] becomes "optimize:true|A|B". An empty or null array
        // sends no waypoints.
        string? waypoints = request.Waypoints is { Length: > 0 }
            ? (request.OptimizeWaypoints ? "optimize:true|" : "") + string.Join("|", request.Waypoints)
            : null;
        var (root, status, error) = await GetAsync("directions/json", request.ApiKey, request.Language,
            ("origin", request.Origin), ("destination", request.Destination), ("waypoints", waypoints),
            ("mode", request.Mode.ToLowerInvariant()), ("avoid", Avoid(request.AvoidTolls, request.AvoidHighways, request.AvoidFerries)));
        // No route is a success with no routes set, checked before the error that GetAsync
        // attaches to ZERO_RESULTS.
        if (status == "ZERO_RESULTS") return new DirectionsResult { Success = true };
        if (error != null) return new DirectionsResult { ErrorMessage = error };

        var routes = root.GetProperty("routes").EnumerateArray().Select(route =>
        {
            var legs = route.GetProperty("legs").EnumerateArray().Select(leg => new DirectionsLeg
            {
                StartAddress = Text(leg, "start_address") ?? string.Empty,
                EndAddress = Text(leg, "end_address") ?? string.Empty,
                Distance = ReadTextValue(leg, "distance") ?? new(),
                Duration = ReadTextValue(leg, "duration") ?? new()
            }).ToArray();
            return new DirectionsRoute
            {
                Summary = Text(route, "summary"),
                Legs = legs,
                Warnings = Strings(route, "warnings"),
                // Google gives no route totals: one leg is its own total, several are summed.
                TotalDistance = legs.Length == 1 ? legs[0].Distance : FormatDistance(legs.Sum(leg => leg.Distance.Value)),
                TotalDuration = legs.Length == 1 ? legs[0].Duration : FormatDuration(legs.Sum(leg => leg.Duration.Value))
            };
        }).ToArray();

        return new DirectionsResult
        {
            Success = true,
            Routes = routes,
            OptimizedWaypointOrder = request.OptimizeWaypoints && routes.Length > 0 && root.GetProperty("routes")[0].TryGetProperty("waypoint_order", out var order)
                ? order.EnumerateArray().Select(index => index.GetInt32()).ToArray()
                : null
        };
    }

    public async Task<PlaceSearchResult> NearbySearchAsync(NearbySearchRequest request)
    {
        var (root, status, error) = await GetAsync("place/nearbysearch/json", request.ApiKey, request.Language,
            ("location", LatLng(request.Latitude, request.Longitude)), ("radius", request.RadiusMeters.ToString(CultureInfo.InvariantCulture)),
            ("type", request.Type), ("keyword", request.Keyword), ("opennow", request.OpenNow ? "true" : null));
        // int.MaxValue means every result of the page is kept.
        return ReadPlaces(root, status, error, int.MaxValue);
    }

    public async Task<PlaceSearchResult> TextSearchAsync(TextSearchRequest request)
    {
        // A location is sent only when both coordinates are present, and the radius only together
        // with it.
        var hasLocation = request.Latitude.HasValue && request.Longitude.HasValue;
        var (root, status, error) = await GetAsync("place/textsearch/json", request.ApiKey, request.Language,
            ("query", request.Query),
            ("location", hasLocation ? LatLng(request.Latitude!.Value, request.Longitude!.Value) : null),
            ("radius", hasLocation ? request.RadiusMeters?.ToString(CultureInfo.InvariantCulture) : null),
            ("type", request.Type), ("opennow", request.OpenNow ? "true" : null));
        return ReadPlaces(root, status, error, request.MaxResults);
    }

    public async Task<PlaceDetailsResult> GetPlaceDetailsAsync(PlaceDetailsRequest request)
    {
        // Like the distance matrix, a ZERO_RESULTS status arrives as an error and gives a failed
        // result.
        var (root, _, error) = await GetAsync("place/details/json", request.ApiKey, request.Language,
            ("place_id", request.PlaceId), ("fields", request.Fields is { Length: > 0 } ? string.Join(",", request.Fields) : DefaultDetailFields));
        return error != null
            ? new PlaceDetailsResult { ErrorMessage = error }
            : new PlaceDetailsResult { Success = true, Place = ReadPlace(root.GetProperty("result")) };
    }

    /// <summary>
    /// Sends one GET with the key and the parameters that are set. Error is set when there is no
    /// key, the HTTP call fails, or Google's status is neither OK nor ZERO_RESULTS; the status is
    /// returned so that callers can treat ZERO_RESULTS their own way.
    /// </summary>
    private static async Task<(JsonElement Root, string? Status, string? Error)> GetAsync(
        string resource, string? apiKey, string language, params (string Name, string? Value)[] parameters)
    {
        // Resolves the key from the request or from configuration; null stops the call before any
        // HTTP request is made.
        var key = GoogleMapsConfig.GetApiKey(apiKey);
        if (key == null)
        {
            return (default, null, "Google Maps API key not configured. Set the GOOGLE_MAPS_API_KEY environment variable or pass 'apiKey' in the request.");
        }

        using var client = new RestClient(GoogleMapsConfig.GetBaseUrl());
        var request = new RestRequest(resource);
        // Null or empty values are skipped, which is how optional filters such as opennow=false
        // stay out of the query.
        foreach (var (name, value) in parameters.Where(parameter => !string.IsNullOrEmpty(parameter.Value)))
        {
            request.AddQueryParameter(name, value);
        }
        // Language and key are always added after the optional parameters.
        request.AddQueryParameter("language", language);
        request.AddQueryParameter("key", key);

        var response = await client.ExecuteAsync(request);
        if (!response.IsSuccessful)
        {
            return (default, null, $"HTTP {response.StatusCode}: {response.ErrorMessage}");
        }

        // A missing body parses as "{}", so status is null and the error branch below reports it.
        var root = JsonDocument.Parse(response.Content ?? "{}").RootElement;
        var status = Text(root, "status");
        if (status is "OK" or "ZERO_RESULTS")
        {
            // ZERO_RESULTS also returns an error text, so callers that accept it must test the
            // status before the error.
            return (root, status, status == "OK" ? null : $"Google Maps API error: {status}");
        }
        var message = Text(root, "error_message");
        return (root, status, $"Google Maps API error: {status}{(message != null ? $" - {message}" : "")}");
    }

    private static PlaceSearchResult ReadPlaces(JsonElement root, string? status, string? error, int maxResults)
    {
        // Zero results is a success with an empty Places array.
        if (status == "ZERO_RESULTS") return new PlaceSearchResult { Success = true };
        if (error != null) return new PlaceSearchResult { ErrorMessage = error };
        return new PlaceSearchResult
        {
            Success = true,
            Places = root.GetProperty("results").EnumerateArray().Select(ReadPlace).Take(maxResults).ToArray(),
            NextPageToken = Text(root, "next_page_token")
        };
    }

    private static GeocodeResult ReadGeocode(JsonElement result)
    {
        // A missing address_components list leaves every component below null.
        var components = result.TryGetProperty("address_components", out var list) ? list.EnumerateArray().ToList() : new();
        // Casting to JsonElement? makes FirstOrDefault return null instead of a default element
        // when no component has the type.
        JsonElement? Component(string type) =>
            components.Cast<JsonElement?>().FirstOrDefault(component => Strings(component!.Value, "types").Contains(type));
        string? LongName(string type) => Component(type) is { } component ? Text(component, "long_name") : null;

        var location = result.GetProperty("geometry").GetProperty("location");
        return new GeocodeResult
        {
            Success = true,
            FormattedAddress = Text(result, "formatted_address") ?? string.Empty,
            Latitude = location.GetProperty("lat").GetDouble(),
            Longitude = location.GetProperty("lng").GetDouble(),
            Components = new AddressComponents
            {
                Locality = LongName("locality"),
                AdministrativeAreaLevel1 = LongName("administrative_area_level_1"),
                AdministrativeAreaLevel2 = LongName("administrative_area_level_2"),
                Country = LongName("country"),
                CountryCode = Component("country") is { } country ? Text(country, "short_name") : null,
                PostalCode = LongName("postal_code")
            }
        };
    }

    private static PlaceInfo ReadPlace(JsonElement place)
    {
        var hasLocation = place.TryGetProperty("geometry", out var geometry);
        var hours = place.TryGetProperty("opening_hours", out var openingHours) ? openingHours : (JsonElement?)null;
        // Read once and shared by OpenNow and OpeningHours.OpenNow; it is null when either
        // opening_hours or open_now is absent.
        bool? openNow = hours?.TryGetProperty("open_now", out var open) == true ? open.GetBoolean() : null;
        return new PlaceInfo
        {
            PlaceId = Text(place, "place_id") ?? string.Empty,
            Name = Text(place, "name") ?? string.Empty,
            FormattedAddress = Text(place, "formatted_address") ?? Text(place, "vicinity") ?? string.Empty,
            Latitude = hasLocation ? geometry.GetProperty("location").GetProperty("lat").GetDouble() : 0,
            Longitude = hasLocation ? geometry.GetProperty("location").GetProperty("lng").GetDouble() : 0,
            Rating = place.TryGetProperty("rating", out var rating) ? rating.GetDouble() : null,
            UserRatingsTotal = place.TryGetProperty("user_ratings_total", out var total) ? total.GetInt32() : null,
            PriceLevel = place.TryGetProperty("price_level", out var price) ? (PriceLevel)price.GetInt32() : null,
            BusinessStatus = Text(place, "business_status"),
            OpenNow = openNow,
            PhoneNumber = Text(place, "formatted_phone_number"),
            Website = Text(place, "website"),
            Url = Text(place, "url"),
            OpeningHours = hours == null ? null : new PlaceOpeningHours
            {
                OpenNow = openNow,
                WeekdayText = hours.Value.TryGetProperty("weekday_text", out _) ? Strings(hours.Value, "weekday_text") : null
            },
            Types = place.TryGetProperty("types", out _) ? Strings(place, "types") : null,
            Reviews = place.TryGetProperty("reviews", out var reviews)
                ? reviews.EnumerateArray().Select(review => new PlaceReview
                {
                    AuthorName = Text(review, "author_name") ?? string.Empty,
                    Rating = review.TryGetProperty("rating", out var stars) ? stars.GetInt32() : 0,
                    RelativeTimeDescription = Text(review, "relative_time_description") ?? string.Empty,
                    Text = Text(review, "text") ?? string.Empty
                }).ToArray()
                : null
        };
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as '.', e.g. "48.85,2.35". A comma culture would
    /// write "48,85,2,35", and Google would read that as four numbers.
    /// </summary>
    private static string LatLng(double latitude, double longitude) =>
        string.Create(CultureInfo.InvariantCulture, $"{latitude},{longitude}");

    /// <summary>
    /// For example, tolls and ferries give "tolls|ferries". With no flag set the result is null, so
    /// GetAsync drops the parameter.
    /// </summary>
    private static string? Avoid(bool tolls, bool highways, bool ferries) =>
        string.Join("|", new[] { tolls ? "tolls" : null, highways ? "highways" : null, ferries ? "ferries" : null }.OfType<string>()) is { Length: > 0 } avoid ? avoid : null;

    /// <summary>
    /// Returns null instead of throwing when the element is not an object or the value is not a
    /// string, such as a number.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// A missing or non-array property gives an empty array, and JSON null items become empty
    /// strings.
    /// </summary>
    private static string[] Strings(JsonElement element, string name) =>
        element.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Select(item => item.GetString() ?? string.Empty).ToArray()
            : Array.Empty<string>();

    /// <summary>
    /// A missing pair gives null, but a present pair must have a numeric value.
    /// </summary>
    private static TextValue? ReadTextValue(JsonElement element, string name) =>
        element.TryGetProperty(name, out var pair)
            ? new TextValue { Text = Text(pair, "text") ?? string.Empty, Value = pair.GetProperty("value").GetInt64() }
            : null;

    /// <summary>
    /// For example, 850 gives "850 m", 12345 gives "12.3 km" and 150000 gives "150 km". Decimals
    /// are shown only below 100 km.
    /// </summary>
    private static TextValue FormatDistance(long metres) => new()
    {
        Value = metres,
        Text = metres < 1000
            ? $"{metres} m"
            : (metres / 1000.0).ToString(metres < 100_000 ? "0.#" : "0", CultureInfo.InvariantCulture) + " km"
    };

    private static TextValue FormatDuration(long seconds)
    {
        // Rounds to whole minutes, e.g. 3725 s is 62.08, which rounds to 62 and reads "1 hour 2
        // mins". Value still keeps the exact seconds.
        var minutes = (long)Math.Round(seconds / 60.0);
        var (hours, rest) = (minutes / 60, minutes % 60);
        var text = hours > 0
            ? $"{hours} hour{(hours == 1 ? "" : "s")} {rest} min{(rest == 1 ? "" : "s")}"
            : $"{minutes} min{(minutes == 1 ? "" : "s")}";
        return new TextValue { Value = seconds, Text = text };
    }
}
