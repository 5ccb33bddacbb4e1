namespace LP.Scheduling;

/// <summary>
/// Employee shift preference level
/// </summary>
public enum PreferenceLevel
{
    /// <summary>
    /// The explicit signed values let preferences be summed as scores: dislikes count below zero,
    /// Neutral adds nothing and likes count above zero.
    /// </summary>
    Strongly_Dislike = -2,
    Dislike = -1,
    Neutral = 0,
    Like = 1,
    Strongly_Like = 2
}
