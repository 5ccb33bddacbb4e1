/*
 * Drives the server's single "location" tool, which takes an action name and an optional JSON
 * parameter string. It checks geocoding, distance matrices, directions, place searches and details
 * against the fixed answers the fixture's map endpoint gives for the key "test-key". Tests also
 * cover how the tool reports missing parameters, a missing key and upstream errors. Results are
 * matched as formatted text lines.
 */
namespace OrtoolsMcpServer.Tests;

[Collection("server")]
public class LocationToolsTests(ServerFixture server)
{
    /// <summary>
    /// paramsJson stays null when a test passes none, which the tool treats differently from an
    /// empty object, as MissingInputGetsTheToolsOwnMessages shows.
    /// </summary>
    private Task<string> Location(string action, string? paramsJson = null) =>
        server.CallAsync("location", new() { ["action"] = action, ["paramsJson"] = paramsJson });

    [Fact]
    public async Task GeocodeFindsTheAddress()
    {
        var result = await Location("geocode", """{"address": "Karl Johans gate 1, Oslo, Norway", "region": "no", "apiKey": "test-key"}""");

        Assert.Contains("📍 Karl Johans gate 1, 0154 Oslo, Norway", result);
        // Coordinates are printed with six decimals, latitude first.
        Assert.Contains("🌐 59.911200, 10.750000", result);
        Assert.Contains("🏛️ Oslo → Oslo → Norway (NO)", result);
        Assert.Contains("📮 0154", result);
    }

    [Fact]
    public async Task ReverseGeocodeGivesTheNearestPlace()
    {
        var result = await Location("reverse_geocode", """{"latitude": 60.39, "longitude": 5.33, "apiKey": "test-key"}""");

        Assert.Contains("📍 Bergen, Norway", result);
        Assert.Contains("🏛️ Bergen → Bergen → Norway (NO)", result);
    }

    [Fact]
    public async Task DistanceMatrixHasACellPerOriginAndDestination()
    {
        // Two origins by two destinations give four cells, one destination of which the endpoint
        // cannot find.
        var result = await Location("distance_matrix",
            """{"origins": ["Oslo, Norway", "Bergen, Norway"], "destinations": ["Trondheim, Norway", "Atlantis"], "mode": "walking", "apiKey": "test-key"}""");

        Assert.Contains("🚗 Distance Matrix (walking)", result);
        // Walking distances and durations are reported per origin–destination pair.
        Assert.Contains("• Oslo → Trondheim: 391.5 km, 78 h 18 min", result);
        Assert.Contains("• Bergen → Trondheim: 429.6 km", result);
        // A destination that could not be resolved shows an empty name, followed by the element's
        // status.
        Assert.Contains("• Oslo → : NOT_FOUND", result);
    }

    [Fact]
    public async Task DirectionsVisitTheWaypointsInTheShortestOrderWhenAsked()
    {
        const string route = "\"origin\": \"Oslo Central Station\", \"destination\": \"Bergen Airport\", \"waypoints\": [\"Geilo\", \"Drammen\", \"Kongsberg\"], \"apiKey\": \"test-key\"";

        var optimised = await Location("directions", "{" + route + ", \"optimizeWaypoints\": true}");
        // The order lists the given 1-based waypoint positions, so 2 → 3 → 1 means the second,
        // third and first waypoints in that sequence.
        Assert.Contains("📋 Order: 2 → 3 → 1", optimised);
        Assert.Contains("• Jernbanetorget 1 → Drammen: 35.8 km, 27 min", optimised);
        Assert.Contains("🛣️ Via Drammen, Kongsberg, Geilo", optimised);

        var asGiven = await Location("directions", "{" + route + "}");
        Assert.DoesNotContain("Order:", asGiven);
        Assert.Contains("🛣️ Via Geilo, Drammen, Kongsberg", asGiven);
        // Four legs, summed into the totals: the detour makes the given order longer.
        Assert.Equal(4, asGiven.Split('\n').Count(line => line.StartsWith("• ")));
        Assert.True(TotalKm(asGiven) > TotalKm(optimised));
    }

    /// <summary>
    /// Takes the only line starting with 📏 and parses its second space-separated token with the
    /// invariant culture, so a decimal point reads the same under any locale.
    /// </summary>
    private static double TotalKm(string directions) =>
        double.Parse(directions.Split('\n').Single(line => line.StartsWith("📏")).Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public async Task NearbySearchFiltersByRadiusAndType()
    {
        var compact = await Location("nearby_search", """{"latitude": 59.9139, "longitude": 10.7522, "radiusMeters": 3000, "type": "bank", "apiKey": "test-key"}""");
        // The compact form is the default; its header carries the result count and the radius in
        // metres.
        Assert.Contains("📍 Nearby Search (3 results, 3000m)", compact);
        Assert.Contains("• DNB Bank Bjørvika ★3.9 ✓", compact);
        Assert.Contains("• DNB Bank Majorstuen ★3.6 ✗", compact);

        var full = await Location("nearby_search", """{"latitude": 59.9139, "longitude": 10.7522, "radiusMeters": 700, "keyword": "coffee", "compact": false, "apiKey": "test-key"}""");
        Assert.Contains("Radius: 700m", full);
        Assert.Contains("Found: 1 places", full);
        Assert.Contains("1. Stockfleths Coffee", full);
        Assert.Contains("🔖 stub-stockfleths", full);

        var none = await Location("nearby_search", """{"latitude": 60.5340, "longitude": 8.2060, "type": "bank", "apiKey": "test-key"}""");
        // Without radiusMeters the search radius is 1000 m, and a place with no banks in range
        // gives zero results rather than an error.
        Assert.Contains("(0 results, 1000m)", none);
    }

    [Fact]
    public async Task TextSearchRanksByQueryWordsAndCutsToMaxResults()
    {
        var result = await Location("text_search", """{"query": "best coffee shops in Oslo", "maxResults": 2, "apiKey": "test-key"}""");

        // maxResults 2 cuts the list, and the header reports the cut count.
        Assert.Contains("📍 Search: best coffee shops in Oslo (2 results)", result);
        Assert.Contains("• Tim Wendelboe Coffee ★4.7 ✓", result);
    }

    [Fact]
    public async Task PlaceDetailsShowTheWholePlace()
    {
        var result = await Location("place_details", """{"placeId": "stub-tim-wendelboe", "apiKey": "test-key"}""");

        Assert.Contains("📍 Tim Wendelboe Coffee", result);
        Assert.Contains("⭐ Rating: 4.7/5 (2310 reviews)", result);
        Assert.Contains("💰 Price Level: $$$", result);
        Assert.Contains("Open Now: Yes", result);
        Assert.Contains("   Sunday: 11:00 AM – 5:00 PM", result);
        Assert.Contains("⭐ 5/5 by Ingrid H. (a month ago)", result);
        Assert.Contains("bright and fruity, and the...\"", result);
    }

    [Fact]
    public async Task HelpNeedsNoKeyOrRequest()
    {
        // help is answered before any key or parameter check.
        Assert.Contains("LOCATION SERVICES", await Location("help"));
    }

    [Fact]
    public async Task MissingInputGetsTheToolsOwnMessages()
    {
        // With no JSON at all, geocode answers with a usage hint; with "{}", it names the missing
        // field.
        Assert.StartsWith("❌ Required: {\"address\"", await Location("geocode"));
        Assert.StartsWith("❌ 'address' required", await Location("geocode", "{}"));
        Assert.StartsWith("❌ 'latitude' and 'longitude' required", await Location("reverse_geocode", "{}"));
        Assert.StartsWith("❌ 'destinations' array required", await Location("distance_matrix", """{"origins": ["Oslo"]}"""));
        Assert.StartsWith("❌ 'placeId' is required", await Location("place_details", "{}"));
        Assert.StartsWith("❌ Unknown action: 'teleport'", await Location("teleport"));
    }

    [Fact]
    public async Task FailuresOfTheKeyAndTheServiceAreReported()
    {
        // A request without apiKey stops before any call to the map service.
        Assert.StartsWith("❌ Google Maps API key not configured", await Location("geocode", """{"address": "Oslo"}"""));
        Assert.Equal("❌ No results found for 'Atlantis'", await Location("geocode", """{"address": "Atlantis", "apiKey": "test-key"}"""));
        Assert.StartsWith("❌ Google Maps API error: NOT_FOUND - No place with id 'nowhere'",
            await Location("place_details", """{"placeId": "nowhere", "apiKey": "test-key"}"""));
        // Upstream status codes are passed through in the message, here NOT_FOUND from a
        // directions request.
        Assert.StartsWith("❌ Google Maps API error: NOT_FOUND", await Location("directions", """{"origin": "Oslo", "destination": "Atlantis", "apiKey": "test-key"}"""));
    }
}
