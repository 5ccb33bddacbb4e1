/*
 * Request and result shapes for a route query. DirectionsResult inherits Success and ErrorMessage
 * from MapsResult and holds routes, each split into legs that carry start and end addresses.
 * Distances and durations use TextValue, so each pairs a number with its display text.
 */
namespace LP.Models.Location;

/// <summary>
/// Directions request; waypoints are visited in the given order unless OptimizeWaypoints is set.
/// </summary>
public class DirectionsRequest
{
    public string Origin { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
    public string[]? Waypoints { get; set; }
    public bool OptimizeWaypoints { get; set; }
    public string Mode { get; set; } = "driving";
    public bool AvoidTolls { get; set; }
    public bool AvoidHighways { get; set; }
    public bool AvoidFerries { get; set; }
    public string Language { get; set; } = "en";
    public string? ApiKey { get; set; }
}

public class DirectionsResult : MapsResult
{
    /// <summary>
    /// Defaults to an empty array, so a result with no routes never needs a null check.
    /// </summary>
    public DirectionsRoute[] Routes { get; set; } = Array.Empty<DirectionsRoute>();
    /// <summary>Zero-based visiting order of the waypoints; set only when optimisation was asked for.</summary>
    public int[]? OptimizedWaypointOrder { get; set; }
}

public class DirectionsRoute
{
    public string? Summary { get; set; }
    public DirectionsLeg[] Legs { get; set; } = Array.Empty<DirectionsLeg>();
    /// <summary>
    /// TextValue.Value is in metres here and in seconds for TotalDuration, matching the legs'
    /// Distance and Duration.
    /// </summary>
    public TextValue TotalDistance { get; set; } = new();
    public TextValue TotalDuration { get; set; } = new();
    public string[] Warnings { get; set; } = Array.Empty<string>();
}

public class DirectionsLeg
{
    public string StartAddress { get; set; } = string.Empty;
    public string EndAddress { get; set; } = string.Empty;
    public TextValue Distance { get; set; } = new();
    public TextValue Duration { get; set; } = new();
}
