/*
 * Exposes Google Maps geocoding, distance, directions and place searches as a single MCP tool
 * named "location" that takes an action string and a JSON parameter string. ExecuteLocationAction
 * normalizes the action, maps each alias to one handler and turns any exception into an error
 * line. Each handler deserializes its own request model case-insensitively, checks the required
 * fields and calls the shared GoogleMapsService. It then renders the result as emoji-prefixed
 * text, and the two place searches share FormatPlacesResult for that. Every path returns a string,
 * so callers get a readable message instead of an exception.
 */
using System.ComponentModel;
using System.Text.Json;
using LP.Models.Location;
using ModelContextProtocol.Server;
using LP.Services;

namespace LP.Tools.Grouped;

/// <summary>
/// MCP tool wrapper for Google Maps Location services.
/// </summary>
[McpServerToolType]
public static class LocationTools
{
    /// <summary>
    /// One service instance is created when the type is first used and is shared by all handlers
    /// and all concurrent tool calls, because the class is static.
    /// </summary>
    private static readonly GoogleMapsService _mapsService = new();
    /// <summary>
    /// Unified location services tool.
    /// </summary>
    [McpServerTool(Name = "location"), Description(
        """
        Location services using Google Maps API for geocoding, distance matrix, directions, and places search.
        
        🔐 API KEY CONFIGURATION:
           Enterprise (IT-managed): Set GOOGLE_MAPS_API_KEY environment variable
           Private users: Pass 'apiKey' parameter in requests
        
        ACTIONS:
        - geocode: Convert address to coordinates (address: string, region?: string, language?: string)
        - reverse_geocode: Convert coordinates to address (latitude: double, longitude: double, language?: string)
        - distance_matrix: Get distances between origins and destinations (origins: string[], destinations: string[], mode?: string)
        - directions: Get route with turn-by-turn (origin: string, destination: string, waypoints?: string[], optimizeWaypoints?: bool)
        - nearby_search: Find places near location (latitude: double, longitude: double, radiusMeters?: int, type?: string, keyword?: string)
        - text_search: Search places by query (query: string, latitude?: double, longitude?: double, type?: string)
        - place_details: Get detailed place info (placeId: string, fields?: string[])
        - help: Show usage examples and pricing info
        
        ═══════════════════════════════════════════════════════════════════════════════
        📍 GEOCODING
        ═══════════════════════════════════════════════════════════════════════════════
        
        GEOCODE (Address → Coordinates):
        {"address": "Karl Johans gate 1, Oslo, Norway", "region": "no"}
        
        Returns: latitude, longitude, formatted address, place ID, address components
                 (street, city, municipality, country, postal code)
        
        REVERSE GEOCODE (Coordinates → Address):
        {"latitude": 59.9139, "longitude": 10.7522}
        
        ═══════════════════════════════════════════════════════════════════════════════
        🚗 DISTANCE & DIRECTIONS
        ═══════════════════════════════════════════════════════════════════════════════
        
        DISTANCE MATRIX:
        {
          "origins": ["Oslo, Norway", "Bergen, Norway"],
          "destinations": ["Trondheim, Norway", "Stavanger, Norway"],
          "mode": "driving",
          "avoidTolls": true
        }
        
        Modes: driving (default), walking, bicycling, transit
        
        DIRECTIONS (with waypoints):
        {
          "origin": "Oslo Central Station",
          "destination": "Bergen Airport",
          "waypoints": ["Drammen", "Kongsberg", "Geilo"],
          "optimizeWaypoints": true,
          "mode": "driving"
        }
        
        Returns: routes with legs, steps, distances, durations, polyline, optimized order
        
        ═══════════════════════════════════════════════════════════════════════════════
        🏪 PLACES SEARCH
        ═══════════════════════════════════════════════════════════════════════════════
        
        NEARBY SEARCH:
        {
          "latitude": 59.9139,
          "longitude": 10.7522,
          "radiusMeters": 1000,
          "type": "bank",
          "openNow": true
        }
        
        Types: bank, atm, restaurant, cafe, hospital, pharmacy, gas_station, 
               supermarket, parking, hotel, airport, train_station, etc.
        
        TEXT SEARCH:
        {"query": "best coffee shops in Oslo", "maxResults": 10}
        {"query": "DNB bank branches", "latitude": 59.9139, "longitude": 10.7522}
        
        PLACE DETAILS:
        {"placeId": "ChIJOfBn8mFuQUYRmh4j019gkn4"}
        
        Returns: name, address, coordinates, rating, reviews, opening hours,
                 phone, website, business status
        
        ═══════════════════════════════════════════════════════════════════════════════
        💰 PRICING (per 1000 requests, USD)
        ═══════════════════════════════════════════════════════════════════════════════
        
        | Service          | Free/month | 0-100K  | 100K-500K |
        |------------------|------------|---------|-----------|
        | Geocoding        | 10,000     | $5.00   | $4.00     |
        | Distance Matrix  | 10,000     | $5.00   | $4.00     |
        | Directions       | 10,000     | $5.00   | $4.00     |
        | Nearby Search    | 5,000      | $32.00  | $25.60    |
        | Text Search      | 5,000      | $32.00  | $25.60    |
        | Place Details    | 5,000      | $17.00  | $13.60    |
        
        ═══════════════════════════════════════════════════════════════════════════════
        🏢 ENTERPRISE SETUP (for IT teams)
        ═══════════════════════════════════════════════════════════════════════════════

        In claude_desktop_config.json:
        {
          "ortools-optimizer": {
            "command": "C:\\Program Files\\...\\EVBERO.OrToolsServer.exe",
            "env": {
              "GOOGLE_MAPS_API_KEY": "your-it-managed-api-key"
            }
          }
        }
        
        Key can be injected from:
        - Azure Key Vault
        - HashiCorp Vault  
        - AWS Secrets Manager
        - Windows Credential Manager
        
        Network requirements:
        - Outbound HTTPS (443) to maps.googleapis.com
        - May require proxy configuration
        """)]
    public static async Task<string> ExecuteLocationAction(
        [Description("Action: geocode, reverse_geocode, distance_matrix, directions, nearby_search, text_search, place_details, help")]
        string action = "help",
        [Description("JSON parameters for the action")]
        string? paramsJson = null,
        CancellationToken cancellationToken = default)
    {
        // Malformed JSON makes JsonSerializer.Deserialize throw a JsonException, and so do service
        // failures that throw rather than return Success = false; both land in the catch below as
        // an "Error executing" message.
        try
        {
            // Lower-casing comes before trimming, so " GeoCode " becomes "geocode". A null action
            // falls back to "help". A whitespace-only action becomes "" and gets the
            // unknown-action reply.
            action = action?.ToLowerInvariant()?.Trim() ?? "help";

            // Each action accepts several aliases (snake, kebab, camel and short forms; camel case
            // is matched in its lower-cased form). Every handler
            // returns a user-facing string, both on success and on validation failure. Only
            // exceptions reach the catch below.
            return action switch
            {
                "geocode" => await HandleGeocode(paramsJson),
                "reverse_geocode" or "reverse-geocode" or "reversegeocode" => await HandleReverseGeocode(paramsJson),
                "distance_matrix" or "distance-matrix" or "distancematrix" or "distance" => await HandleDistanceMatrix(paramsJson),
                "directions" or "route" or "routes" => await HandleDirections(paramsJson),
                "nearby" or "nearby_search" or "nearby-search" or "nearbysearch" => await HandleNearbySearch(paramsJson),
                "textsearch" or "search" or "text_search" or "text-search" => await HandleTextSearch(paramsJson),
                "details" or "place_details" or "place-details" or "placedetails" => await HandlePlaceDetails(paramsJson),
                "help" or "?" => GetHelp(),
                _ => $"❌ Unknown action: '{action}'\n\nValid actions: geocode, reverse_geocode, distance_matrix, directions, nearby_search, text_search, place_details, help"
            };
        }
        catch (Exception ex)
        {
            // This reports the normalized action, not the raw input, because action was reassigned
            // above.
            return $"❌ Error executing '{action}': {ex.Message}";
        }
    }

    /// <summary>
    /// Takes address and optional region/language from the JSON and returns the formatted address,
    /// coordinates, an administrative hierarchy line and the postal code when the service returns
    /// one.
    /// </summary>
    private static async Task<string> HandleGeocode(string? paramsJson)
    {
        // A null or blank string never reaches the deserializer. The reply shows a minimal valid
        // payload instead of a parse error.
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            return "❌ Required: {\"address\": \"Oslo, Norway\"}";
        }

        // With case-insensitive matching, "address", "Address" and "ADDRESS" all bind to the same
        // property. The options object is built fresh on each call, the same way in every handler.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var request = JsonSerializer.Deserialize<GeocodeRequest>(paramsJson, options);

        // The JSON literal null deserializes to a null request, so the null check here is needed
        // as well as the field check.
        if (request == null || string.IsNullOrWhiteSpace(request.Address))
        {
            return "❌ 'address' required";
        }

        var result = await _mapsService.GeocodeAsync(request);

        // Service-level failures arrive as Success = false with a message and are shown as is,
        // without going through the catch block.
        if (!result.Success)
        {
            return $"❌ {result.ErrorMessage}";
        }

        var output = new System.Text.StringBuilder();
        output.AppendLine($"📍 {result.FormattedAddress}");
        // F6 prints six decimal places, so 59.9139 is shown as "59.913900".
        output.AppendLine($"🌐 {result.Latitude:F6}, {result.Longitude:F6}");

        // Builds the hierarchy from the most local part to the country and skips empty components.
        // For example, only Locality "Oslo" and Country "Norway"/"NO" give "Oslo → Norway (NO)".
        var addressParts = new List<string>();
        if (!string.IsNullOrEmpty(result.Components.Locality)) addressParts.Add(result.Components.Locality);
        if (!string.IsNullOrEmpty(result.Components.AdministrativeAreaLevel2)) addressParts.Add(result.Components.AdministrativeAreaLevel2);
        if (!string.IsNullOrEmpty(result.Components.AdministrativeAreaLevel1)) addressParts.Add(result.Components.AdministrativeAreaLevel1);
        if (!string.IsNullOrEmpty(result.Components.Country)) addressParts.Add($"{result.Components.Country} ({result.Components.CountryCode})");
        
        if (addressParts.Count > 0)
        {
            output.AppendLine($"🏛️ {string.Join(" → ", addressParts)}");
        }

        // The postal code gets its own line and is left out when it is empty.
        if (!string.IsNullOrEmpty(result.Components.PostalCode))
        {
            output.AppendLine($"📮 {result.Components.PostalCode}");
        }

        return output.ToString();
    }

    /// <summary>
    /// Resolves a latitude/longitude pair to an address and prints the formatted address and a
    /// shorter hierarchy line.
    /// </summary>
    private static async Task<string> HandleReverseGeocode(string? paramsJson)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            return "❌ Parameters required. Example: {\"latitude\": 59.9139, \"longitude\": 10.7522}";
        }

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var request = JsonSerializer.Deserialize<ReverseGeocodeRequest>(paramsJson, options);

        if (request == null)
        {
            return "❌ Invalid parameters";
        }

        // Missing numeric fields deserialize to 0, so both being 0 is treated as "not supplied".
        // The exact point 0,0 is rejected as well, but a single zero such as latitude 0 with
        // longitude 10 passes.
        if (request.Latitude == 0 && request.Longitude == 0)
        {
            return "❌ 'latitude' and 'longitude' required";
        }

        var result = await _mapsService.ReverseGeocodeAsync(request);

        if (!result.Success)
        {
            return $"❌ {result.ErrorMessage}";
        }

        var output = new System.Text.StringBuilder();
        output.AppendLine($"📍 {result.FormattedAddress}");
        
        // Unlike geocode, this hierarchy leaves out AdministrativeAreaLevel1 and has only
        // locality, level 2 and country.
        var addressParts = new List<string>();
        if (!string.IsNullOrEmpty(result.Components.Locality)) addressParts.Add(result.Components.Locality);
        if (!string.IsNullOrEmpty(result.Components.AdministrativeAreaLevel2)) addressParts.Add(result.Components.AdministrativeAreaLevel2);
        if (!string.IsNullOrEmpty(result.Components.Country)) addressParts.Add($"{result.Components.Country} ({result.Components.CountryCode})");

        if (addressParts.Count > 0)
        {
            output.AppendLine($"🏛️ {string.Join(" → ", addressParts)}");
        }

        return output.ToString();
    }

    /// <summary>
    /// Requests an origins × destinations matrix and prints one bullet per origin/destination pair.
    /// </summary>
    private static async Task<string> HandleDistanceMatrix(string? paramsJson)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            return "❌ Required: {\"origins\": [\"Oslo\"], \"destinations\": [\"Bergen\"]}";
        }

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var request = JsonSerializer.Deserialize<DistanceMatrixRequest>(paramsJson, options);

        if (request == null)
        {
            return "❌ Invalid parameters";
        }

        // Empty arrays are rejected here before any request is sent.
        if (request.Origins.Length == 0)
        {
            return "❌ 'origins' array required";
        }

        if (request.Destinations.Length == 0)
        {
            return "❌ 'destinations' array required";
        }

        var result = await _mapsService.GetDistanceMatrixAsync(request);

        if (!result.Success)
        {
            return $"❌ {result.ErrorMessage}";
        }

        var output = new System.Text.StringBuilder();
        // The header shows the mode carried by the request, not a mode reported back by the
        // service.
        output.AppendLine($"🚗 Distance Matrix ({request.Mode})");

        // Rows are matched to origins by index. An origin whose index has no row produces no lines
        // at all.
        for (int i = 0; i < result.OriginAddresses.Length; i++)
        {
            // Only the text before the first comma is kept, so "Oslo, Norway" shows as "Oslo". A
            // name with no comma is kept whole.
            string originShort = result.OriginAddresses[i].Split(',')[0];
            if (i < result.Rows.Length)
            {
                for (int j = 0; j < result.DestinationAddresses.Length; j++)
                {
                    string destShort = result.DestinationAddresses[j].Split(',')[0];
                    // Element j of row i is the trip from origin i to destination j, so two
                    // origins and two destinations give four bullets.
                    var element = result.Rows[i][j];
                    
                    // An element whose status is not "OK", or that has no distance, prints its
                    // status text in place of the figures. A missing duration prints as empty
                    // after the comma.
                    if (element.Status == "OK" && element.Distance != null)
                    {
                        output.AppendLine($"• {originShort} → {destShort}: {element.Distance.Text}, {element.Duration?.Text}");
                    }
                    else
                    {
                        output.AppendLine($"• {originShort} → {destShort}: {element.Status}");
                    }
                }
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Gets a route between origin and destination, with optional waypoints, and summarizes the
    /// first route returned.
    /// </summary>
    private static async Task<string> HandleDirections(string? paramsJson)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            return "❌ Required: {\"origin\": \"Oslo\", \"destination\": \"Bergen\"}";
        }

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var request = JsonSerializer.Deserialize<DirectionsRequest>(paramsJson, options);

        if (request == null)
        {
            return "❌ Invalid parameters";
        }

        if (string.IsNullOrWhiteSpace(request.Origin))
        {
            return "❌ 'origin' required";
        }

        if (string.IsNullOrWhiteSpace(request.Destination))
        {
            return "❌ 'destination' required";
        }

        var result = await _mapsService.GetDirectionsAsync(request);

        if (!result.Success)
        {
            return $"❌ {result.ErrorMessage}";
        }

        // A successful response can still contain no routes. This check stops Routes[0] from
        // throwing below.
        if (result.Routes.Length == 0)
        {
            return "❌ No route found";
        }

        var output = new System.Text.StringBuilder();
        // Only the first route is formatted, even when the service returns alternatives.
        var route = result.Routes[0];

        // The header repeats the addresses exactly as the caller typed them. The resolved
        // addresses appear only in the leg lines.
        output.AppendLine($"🗺️ {request.Origin} → {request.Destination}");
        output.AppendLine($"📏 {route.TotalDistance.Text} | ⏱️ {route.TotalDuration.Text}");
        
        if (!string.IsNullOrEmpty(route.Summary))
        {
            output.AppendLine($"🛣️ Via {route.Summary}");
        }

        // Waypoint indices are zero-based and are shown one-based. An optimized order [2, 0, 1]
        // prints "Order: 3 → 1 → 2".
        if (result.OptimizedWaypointOrder != null && result.OptimizedWaypointOrder.Length > 0)
        {
            output.AppendLine($"📋 Order: {string.Join(" → ", result.OptimizedWaypointOrder.Select(i => i + 1))}");
        }

        // A route with no waypoints has a single leg, which would only repeat the totals above, so
        // legs are listed only when there are two or more.
        if (route.Legs.Length > 1)
        {
            output.AppendLine("Legs:");
            foreach (var leg in route.Legs)
            {
                string startShort = leg.StartAddress.Split(',')[0];
                string endShort = leg.EndAddress.Split(',')[0];
                output.AppendLine($"• {startShort} → {endShort}: {leg.Distance.Text}, {leg.Duration.Text}");
            }
        }

        // Route warnings from the service are joined with semicolons on one line.
        if (route.Warnings.Length > 0)
        {
            output.AppendLine($"⚠️ {string.Join("; ", route.Warnings)}");
        }

        return output.ToString();
    }

    /// <summary>
    /// Searches for places around a point and passes the radius to the shared formatter so it
    /// appears in the header.
    /// </summary>
    private static async Task<string> HandleNearbySearch(string? paramsJson)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            return "❌ Required: {\"latitude\": 59.9139, \"longitude\": 10.7522, \"radiusMeters\": 1000, \"type\": \"bank\"}";
        }

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var request = JsonSerializer.Deserialize<NearbySearchRequest>(paramsJson, options);

        if (request == null)
        {
            return "❌ Invalid parameters";
        }

        // Like reverse geocode, both coordinates at 0 count as missing.
        if (request.Latitude == 0 && request.Longitude == 0)
        {
            return "❌ 'latitude' and 'longitude' required";
        }

        var result = await _mapsService.NearbySearchAsync(request);

        if (!result.Success)
        {
            return $"❌ {result.ErrorMessage}";
        }

        // The request's Compact flag selects one-line or verbose output. The radius is passed only
        // from this handler.
        return FormatPlacesResult("Nearby Search", result, request.Compact, request.RadiusMeters);
    }

    /// <summary>
    /// Runs a free-text place search. Its header shows the query, and no radius is passed because
    /// the request carries none here.
    /// </summary>
    private static async Task<string> HandleTextSearch(string? paramsJson)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            return "❌ Required: {\"query\": \"banks in Oslo\"}";
        }

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var request = JsonSerializer.Deserialize<TextSearchRequest>(paramsJson, options);

        if (request == null)
        {
            return "❌ Invalid parameters";
        }

        if (string.IsNullOrWhiteSpace(request.Query))
        {
            return "❌ 'query' required";
        }

        var result = await _mapsService.TextSearchAsync(request);

        if (!result.Success)
        {
            return $"❌ {result.ErrorMessage}";
        }

        return FormatPlacesResult($"Search: {request.Query}", result, request.Compact);
    }

    /// <summary>
    /// Fetches one place by its ID and prints a multi-section report: identity, rating, price,
    /// status, contact links, opening hours, types and up to three reviews.
    /// </summary>
    private static async Task<string> HandlePlaceDetails(string? paramsJson)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            return "❌ Parameters required. Example:\n{\"placeId\": \"ChIJOfBn8mFuQUYRmh4j019gkn4\"}";
        }

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var request = JsonSerializer.Deserialize<PlaceDetailsRequest>(paramsJson, options);

        if (request == null)
        {
            return "❌ Invalid parameters";
        }

        if (string.IsNullOrWhiteSpace(request.PlaceId))
        {
            return "❌ 'placeId' is required";
        }

        var result = await _mapsService.GetPlaceDetailsAsync(request);

        if (!result.Success)
        {
            return $"❌ {result.ErrorMessage}";
        }

        // This assumes a successful result always carries a Place. A null one would raise
        // NullReferenceException, which the outer catch turns into an error message.
        var place = result.Place!;
        var output = new System.Text.StringBuilder();

        output.AppendLine("🏪 PLACE DETAILS");
        output.AppendLine("═══════════════════════════════════════════════════════════════");
        output.AppendLine();
        output.AppendLine($"📍 {place.Name}");
        output.AppendLine($"   {place.FormattedAddress}");
        output.AppendLine();
        output.AppendLine($"🌐 Coordinates: {place.Latitude:F6}, {place.Longitude:F6}");
        output.AppendLine($"🔖 Place ID: {place.PlaceId}");

        // The rating prints with one decimal, so 4.36 shows as "4.4/5".
        if (place.Rating.HasValue)
        {
            output.AppendLine($"⭐ Rating: {place.Rating:F1}/5 ({place.UserRatingsTotal} reviews)");
        }

        if (place.PriceLevel.HasValue)
        {
            // The price level is shown as one more dollar sign than its numeric value, so 0 gives
            // "$" and 2 gives "$$$".
            output.AppendLine($"💰 Price Level: {new string('$', (int)place.PriceLevel.Value + 1)}");
        }

        // A missing business status prints "Unknown", and the line is always present.
        output.AppendLine($"🏢 Status: {place.BusinessStatus ?? "Unknown"}");

        // OpenNow is nullable, so the line is omitted when the service gives no open/closed
        // information.
        if (place.OpenNow.HasValue)
        {
            output.AppendLine($"🕐 Open Now: {(place.OpenNow.Value ? "Yes ✅" : "No ❌")}");
        }

        if (!string.IsNullOrEmpty(place.PhoneNumber))
        {
            output.AppendLine($"📞 Phone: {place.PhoneNumber}");
        }

        if (!string.IsNullOrEmpty(place.Website))
        {
            output.AppendLine($"🌐 Website: {place.Website}");
        }

        if (!string.IsNullOrEmpty(place.Url))
        {
            output.AppendLine($"📍 Google Maps: {place.Url}");
        }

        // The null-conditional gives null when the hours or their text are missing, and null > 0
        // is false, so the section is skipped without throwing.
        if (place.OpeningHours?.WeekdayText?.Length > 0)
        {
            output.AppendLine();
            output.AppendLine("📅 OPENING HOURS:");
            foreach (var day in place.OpeningHours.WeekdayText)
            {
                output.AppendLine($"   {day}");
            }
        }

        if (place.Types?.Length > 0)
        {
            output.AppendLine();
            output.AppendLine($"🏷️ Types: {string.Join(", ", place.Types)}");
        }

        if (place.Reviews?.Length > 0)
        {
            output.AppendLine();
            output.AppendLine("💬 RECENT REVIEWS:");
            // Only the first three reviews are shown, in the order the service returned them.
            foreach (var review in place.Reviews.Take(3))
            {
                output.AppendLine($"   ⭐ {review.Rating}/5 by {review.AuthorName} ({review.RelativeTimeDescription})");
                // Longer texts are cut to 97 characters plus "...", so a 150-character review
                // becomes exactly 100 characters. Texts of 100 characters or fewer are kept whole.
                var textPreview = review.Text.Length > 100
                    ? review.Text[..97] + "..."
                    : review.Text;
                output.AppendLine($"   \"{textPreview}\"");
                output.AppendLine();
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Shared renderer for nearby and text search results. The compact flag chooses between one
    /// line per place and a numbered multi-line block. radiusMeters adds the radius to the header
    /// only when it is given.
    /// </summary>
    private static string FormatPlacesResult(string title, PlaceSearchResult result, bool compact = true, int? radiusMeters = null)
    {
        var output = new System.Text.StringBuilder();

        if (compact)
        {
            // Compact format: one line per place
            output.AppendLine($"📍 {title} ({result.Places.Length} results{(radiusMeters.HasValue ? $", {radiusMeters}m" : "")})");
            foreach (var place in result.Places)
            {
                // In compact form, a missing rating or open state adds nothing. OpenNow true adds
                // " ✓", false adds " ✗", and null adds no marker.
                string rating = place.Rating.HasValue ? $" ★{place.Rating:F1}" : "";
                string open = place.OpenNow == true ? " ✓" : place.OpenNow == false ? " ✗" : "";
                output.AppendLine($"• {place.Name}{rating}{open}");
            }
            // The next-page token is only reported as a note. No further page is fetched here.
            if (!string.IsNullOrEmpty(result.NextPageToken)) output.AppendLine("(more available)");
        }
        else
        {
            // Verbose format
            output.AppendLine($"🔍 {title}");
            output.AppendLine("═══════════════════════════════════════════════════════════════");
            if (radiusMeters.HasValue) output.AppendLine($"Radius: {radiusMeters}m");
            output.AppendLine($"Found: {result.Places.Length} places");
            output.AppendLine();

            // Verbose entries are numbered from 1 and show the address, an optional details line
            // and the place ID, which can be passed to place_details.
            for (int i = 0; i < result.Places.Length; i++)
            {
                var place = result.Places[i];
                output.AppendLine($"{i + 1}. {place.Name}");
                output.AppendLine($"   📍 {place.FormattedAddress}");

                // The details line shows only the values present and joins them with " | ". With
                // no rating, open state or price level, the line is left out.
                var details = new List<string>();
                if (place.Rating.HasValue)
                    details.Add($"⭐ {place.Rating:F1}");
                if (place.OpenNow.HasValue)
                    details.Add(place.OpenNow.Value ? "🟢 Open" : "🔴 Closed");
                if (place.PriceLevel.HasValue)
                    details.Add($"💰 {new string('$', (int)place.PriceLevel.Value + 1)}");

                if (details.Count > 0)
                    output.AppendLine($"   {string.Join(" | ", details)}");

                output.AppendLine($"   🔖 {place.PlaceId}");
                output.AppendLine();
            }

            // The next-page token only adds a note, just as in the compact branch.
            if (!string.IsNullOrEmpty(result.NextPageToken))
            {
                output.AppendLine("📄 More results available");
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Returns fixed usage text without calling the service, so it works even when no API key is
    /// configured.
    /// </summary>
    private static string GetHelp()
    {
        return """
            📍 LOCATION SERVICES - Google Maps API Integration
            ═══════════════════════════════════════════════════════════════════════════════
            
            🔐 API KEY SETUP
            ─────────────────────────────────────────────────────────────────
            Enterprise (IT-managed):
              Set GOOGLE_MAPS_API_KEY in your MCP server environment config
            
            Private users:
              Include 'apiKey' in your request JSON
            
            ═══════════════════════════════════════════════════════════════════════════════
            
            ACTION: geocode
            ─────────────────────────────────────────────────────────────────
            Convert address to coordinates.
            Example: {"address": "Karl Johans gate 1, Oslo", "region": "no"}
            
            ACTION: reverse_geocode  
            ─────────────────────────────────────────────────────────────────
            Convert coordinates to address.
            Example: {"latitude": 59.9139, "longitude": 10.7522}
            
            ACTION: distance_matrix
            ─────────────────────────────────────────────────────────────────
            Get distances/durations between multiple points.
            Example: {
              "origins": ["Oslo", "Bergen"],
              "destinations": ["Trondheim", "Stavanger"],
              "mode": "driving"
            }
            Modes: driving, walking, bicycling, transit
            
            ACTION: directions
            ─────────────────────────────────────────────────────────────────
            Get route with turn-by-turn directions.
            Example: {
              "origin": "Oslo",
              "destination": "Bergen",
              "waypoints": ["Drammen", "Kongsberg"],
              "optimizeWaypoints": true
            }
            
            ACTION: nearby_search
            ─────────────────────────────────────────────────────────────────
            Find places near a location.
            Example: {
              "latitude": 59.9139,
              "longitude": 10.7522,
              "radiusMeters": 1000,
              "type": "bank",
              "openNow": true
            }
            Types: bank, atm, restaurant, cafe, hospital, pharmacy, 
                   gas_station, supermarket, parking, hotel, etc.
            
            ACTION: text_search
            ─────────────────────────────────────────────────────────────────
            Search places by text query.
            Example: {"query": "DNB bank branches in Oslo"}
            
            ACTION: place_details
            ─────────────────────────────────────────────────────────────────
            Get detailed info about a specific place.
            Example: {"placeId": "ChIJOfBn8mFuQUYRmh4j019gkn4"}
            
            ═══════════════════════════════════════════════════════════════════════════════
            
            💰 PRICING (per 1000 requests)
            ─────────────────────────────────────────────────────────────────
            Geocoding:       $5.00  (10,000 free/month)
            Distance Matrix: $5.00  (10,000 free/month)  
            Directions:      $5.00  (10,000 free/month)
            Nearby Search:   $32.00 (5,000 free/month)
            Text Search:     $32.00 (5,000 free/month)
            Place Details:   $17.00 (5,000 free/month)
            
            Get your API key: https://console.cloud.google.com/

            """;
    }
}
