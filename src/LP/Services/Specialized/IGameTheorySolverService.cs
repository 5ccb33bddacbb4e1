/*
 * Declares asynchronous cooperative game operations: Shapley values and game properties take a
 * CooperativeGame, while the Banzhaf index takes its own request type.
 */
using LP.Models.GameTheory;

namespace LP.Services.Specialized;

/// <summary>
/// Cooperative game theory solver
/// </summary>
public interface IGameTheorySolverService
{
    Task<ShapleyValueResult> ComputeShapleyValuesAsync(CooperativeGame game);
    Task<GameProperties> AnalyzeGamePropertiesAsync(CooperativeGame game);
    Task<BanzhafPowerIndexResult> ComputeBanzhafIndexAsync(BanzhafPowerIndexRequest request);
}
