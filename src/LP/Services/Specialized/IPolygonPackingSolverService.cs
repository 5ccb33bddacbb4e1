using LP.Models.Packing;

namespace LP.Services.Specialized;

/// <summary>
/// Polygon packing solver
/// </summary>
public interface IPolygonPackingSolverService
{
    /// <summary>
    /// The solution's status comes from PolygonPackingStatus, which includes Timeout and Error.
    /// </summary>
    Task<PolygonPackingSolution> SolveAsync(PolygonPackingProblem problem);
}
