namespace LP.Models.Location;

/// <summary>
/// What every Maps result carries: whether the call worked, and why not.
/// </summary>
public abstract class MapsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Google's {text, value} pair: metres or seconds, and their display text.
/// </summary>
public class TextValue
{
    public string Text { get; set; } = string.Empty;
    public long Value { get; set; }
}

/// <summary>
/// Distance matrix request; Mode is a Google travel mode name (driving, walking, bicycling, transit).
/// </summary>
public class DistanceMatrixRequest
{
    public string[] Origins { get; set; } = Array.Empty<string>();
    public string[] Destinations { get; set; } = Array.Empty<string>();
    public string Mode { get; set; } = "driving";
    public bool AvoidTolls { get; set; }
    public bool AvoidHighways { get; set; }
    public bool AvoidFerries { get; set; }
    public string Language { get; set; } = "en";
    public string? ApiKey { get; set; }
}

public class DistanceMatrixResult : MapsResult
{
    public string[] OriginAddresses { get; set; } = Array.Empty<string>();
    public string[] DestinationAddresses { get; set; } = Array.Empty<string>();
    /// <summary>Rows[origin][destination]</summary>
    public DistanceMatrixElement[][] Rows { get; set; } = Array.Empty<DistanceMatrixElement[]>();
}

public class DistanceMatrixElement
{
    public string Status { get; set; } = string.Empty;
    public TextValue? Distance { get; set; }
    public TextValue? Duration { get; set; }
}
