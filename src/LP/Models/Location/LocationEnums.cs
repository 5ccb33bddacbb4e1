namespace LP.Models.Location;

/// <summary>
/// Price level of a place
/// </summary>
public enum PriceLevel
{
    Free,
    Inexpensive,
    Moderate,
    Expensive,
    VeryExpensive
}

/// <summary>
/// Traffic model for travel time estimates
/// </summary>
public enum TrafficModel
{
    BestGuess,
    Pessimistic,
    Optimistic
}

/// <summary>
/// Travel mode
/// </summary>
public enum TravelMode
{
    Driving,
    Walking,
    Bicycling,
    Transit
}
