/*
 * Computes Shapley values and Banzhaf power indices for games whose worth is given as a table
 * keyed by player sets. A Shapley request goes through validation first. NormalizeCoalitionValues
 * and GetCoalitionKey then rewrite its table into one canonical key form. One of three solvers
 * builds the per-player values: it walks every player order, sums over subsets with factorial
 * weights, or samples random orders. Afterwards, small games also get structural checks, and the
 * sum of the values is compared with the grand coalition's worth. Coalitions are walked as
 * bitmasks where bit i stands for players[i], and every lookup treats a missing coalition as worth
 * 0.
 */
namespace LP.Services.Specialized;

using LP.Models.GameTheory;
using Microsoft.Extensions.Logging;

/// <summary>
/// Service for computing Shapley values in cooperative game theory
/// </summary>
public class GameTheorySolverService : IGameTheorySolverService
{
    private readonly ILogger<GameTheorySolverService> _logger;
    /// <summary>
    /// Ten players means 10! = 3,628,800 orders to enumerate. Auto picks exact enumeration at or
    /// below this count and Monte Carlo above it, and property analysis runs only at or below it.
    /// </summary>
    private const int ExactThreshold = 10; // Use exact computation for <= 10 players

    public GameTheorySolverService(ILogger<GameTheorySolverService> logger)
    {
        // Every logging call goes through the null-conditional operator, so a null logger only
        // silences logging.
        _logger = logger;
    }

    /// <summary>
    /// Compute Shapley values for a cooperative game
    /// </summary>
    public async Task<ShapleyValueResult> ComputeShapleyValuesAsync(CooperativeGame game)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        
        // Any exception from validation, solving or analysis is caught below and returned as a
        // ComputationError result carrying the message and elapsed time, so callers receive a
        // result object rather than an exception.
        try
        {
            // Validate input
            var validationResult = ValidateGame(game);
            // A non-null result means validation failed; it is returned as it is, without timing
            // or player count.
            if (validationResult != null)
                return validationResult;

            // Normalize coalition values to standard format
            var coalitionValues = NormalizeCoalitionValues(game);

            // Determine computation method
            var method = game.Method;
            var numPlayers = game.Players.Length;

            // Auto is resolved only after validation, which is why an Auto game with more than 20
            // players passes validation and is solved by Monte Carlo.
            if (method == ShapleyMethod.Auto)
            {
                method = numPlayers <= ExactThreshold 
                    ? ShapleyMethod.ExactEnumeration 
                    : ShapleyMethod.MonteCarlo;
            }

            // The logged method is the resolved one, never Auto. Any method value other than the
            // three named solvers falls through to exact enumeration in the switch below.
            _logger?.LogInformation(
                "Computing Shapley values for {NumPlayers} players using {Method} method",
                numPlayers, method);

            // Compute Shapley values
            var result = method switch
            {
                ShapleyMethod.ExactEnumeration => ComputeExactShapley(game.Players, coalitionValues, game.IncludeDetails),
                ShapleyMethod.DirectFormula => ComputeDirectFormulaShapley(game.Players, coalitionValues, game.IncludeDetails),
                ShapleyMethod.MonteCarlo => ComputeMonteCarloShapley(game.Players, coalitionValues, game.MonteCarloSamples, game.RandomSeed),
                _ => ComputeExactShapley(game.Players, coalitionValues, game.IncludeDetails)
            };

            stopwatch.Stop();
            result.ComputeTimeMs = stopwatch.Elapsed.TotalMilliseconds;
            result.NumPlayers = numPlayers;

            // Analyze game properties. The checks pair every two coalitions (4^n), so they run only
            // for games small enough for exact computation.
            result.Properties = numPlayers <= ExactThreshold ? await AnalyzeGamePropertiesAsync(game) : null;

            // Check efficiency
            var grandCoalitionKey = GetCoalitionKey(game.Players.ToHashSet());
            // The grand coalition key is built from every player; if the table has no entry for
            // it, TotalValue is 0.
            result.TotalValue = coalitionValues.GetValueOrDefault(grandCoalitionKey, 0);
            // Within each player order the marginal contributions telescope to v(all) minus v({}),
            // so every solver sums to TotalValue up to rounding, and a nonzero v({}) appears as
            // that much error. Example: v(A)=1, v(B)=2, v(AB)=5 gives A=2 and B=3, which sum to 5.
            var actualSum = result.ShapleyValues.Values.Sum();
            result.EfficiencyError = Math.Abs(actualSum - result.TotalValue);
            // The 1e-6 tolerance absorbs floating-point rounding from adding many contributions.
            result.Efficiency = result.EfficiencyError < 1e-6;

            _logger?.LogInformation(
                "Shapley computation completed in {TimeMs:F2}ms. Efficiency: {Efficiency}",
                result.ComputeTimeMs, result.Efficiency);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger?.LogError(ex, "Error computing Shapley values");

            // NumPlayers is set only on the success path, so it keeps its default here.
            return new ShapleyValueResult
            {
                Status = ShapleyStatus.ComputationError,
                ErrorMessage = ex.Message,
                ComputeTimeMs = stopwatch.Elapsed.TotalMilliseconds
            };
        }
    }

    /// <summary>
    /// Analyze game properties
    /// </summary>
    public Task<GameProperties> AnalyzeGamePropertiesAsync(CooperativeGame game)
    {
        // The table is normalized again here, so this method also works when called on its own. It
        // does no player validation, and its checks enumerate 2^n or 4^n masks.
        var coalitionValues = NormalizeCoalitionValues(game);
        var players = game.Players;

        var properties = new GameProperties
        {
            IsNonNegative = coalitionValues.Values.All(v => v >= 0),
            IsMonotonic = CheckMonotonicity(players, coalitionValues),
            IsSuperadditive = CheckSuperadditivity(players, coalitionValues),
            IsSubadditive = CheckSubadditivity(players, coalitionValues),
            IsConvex = CheckConvexity(players, coalitionValues)
        };

        // Convex games always have a non-empty core
        properties.HasNonEmptyCore = properties.IsConvex;

        // Compute synergy metrics
        var grandCoalitionKey = GetCoalitionKey(players.ToHashSet());
        var grandValue = coalitionValues.GetValueOrDefault(grandCoalitionKey, 0);
        // Sum of the single-player values, where a missing singleton counts as 0. With v(A)=1,
        // v(B)=2 and v(AB)=5, TotalSynergy is 5 − 3 = 2.
        var sumOfIndividual = players.Sum(p => 
            coalitionValues.GetValueOrDefault(GetCoalitionKey(new HashSet<string> { p }), 0));
        
        properties.TotalSynergy = grandValue - sumOfIndividual;

        // Check for violations
        if (!properties.IsMonotonic)
            properties.Violations.Add("Not monotonic (adding players can decrease value)");
        if (!properties.IsSuperadditive)
            properties.Violations.Add("Not superadditive (cooperation may not be beneficial)");
        if (!properties.IsNonNegative)
            properties.Violations.Add("Contains negative coalition values");

        // All work is synchronous, so the returned task is already completed.
        return Task.FromResult(properties);
    }

    /// <summary>
    /// Compute Banzhaf power index
    /// </summary>
    public Task<BanzhafPowerIndexResult> ComputeBanzhafIndexAsync(BanzhafPowerIndexRequest request)
    {
        // Counts, for each player, the winning coalitions that turn losing when that player
        // leaves, over all 2^n coalitions of the weighted vote. A missing weight counts as 0.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var players = request.Players;
            var weights = request.Weights;
            var quota = request.Quota;
            var numPlayers = players.Length;

            // Count swings for each player
            var swingCounts = new Dictionary<string, int>();
            foreach (var player in players)
            {
                swingCounts[player] = 0;
            }

            // Enumerate all coalitions
            var totalCoalitions = 1 << numPlayers; // 2^n

            // Bit i of mask selects players[i], so masks 0 through 2^n − 1 cover every subset
            // exactly once, the empty one included.
            for (int mask = 0; mask < totalCoalitions; mask++)
            {
                var coalition = new HashSet<string>();
                for (int i = 0; i < numPlayers; i++)
                {
                    if ((mask & (1 << i)) != 0)
                        coalition.Add(players[i]);
                }

                // Weights are summed once per coalition; each removal is then tested by
                // subtracting one weight instead of summing again.
                var coalitionWeight = coalition.Sum(p => weights.GetValueOrDefault(p, 0));
                var isWinning = coalitionWeight >= quota;

                // Check for swings (players whose removal turns a winning coalition into a losing one)
                foreach (var player in coalition)
                {
                    var weightWithoutPlayer = coalitionWeight - weights.GetValueOrDefault(player, 0);
                    var wouldBeLosing = weightWithoutPlayer < quota;

                    // Example: weights A=3, B=2, C=1 and quota 4. Winning coalitions are AB, AC
                    // and ABC. A swings in all three, B only in AB and C only in AC, so the counts
                    // are 3, 1 and 1, with 5 swings in total.
                    if (isWinning && wouldBeLosing)
                    {
                        swingCounts[player]++;
                    }
                }
            }

            // Compute Banzhaf indices
            var totalSwings = swingCounts.Values.Sum();
            var banzhafIndices = new Dictionary<string, double>();

            // The raw index divides by 2^(n−1), the number of coalitions that contain a given
            // player, so A above gets 3/4 = 0.75.
            foreach (var player in players)
            {
                // The normalized share divides by the total swing count, so A above gets 3/5 =
                // 0.6. When there are no swings at all, the raw form applies and every index is 0.
                if (request.Normalize && totalSwings > 0)
                {
                    banzhafIndices[player] = (double)swingCounts[player] / totalSwings;
                }
                else
                {
                    // Raw Banzhaf index
                    banzhafIndices[player] = (double)swingCounts[player] / (1 << (numPlayers - 1));
                }
            }

            stopwatch.Stop();

            return Task.FromResult(new BanzhafPowerIndexResult
            {
                Status = ShapleyStatus.Success,
                PowerIndices = banzhafIndices,
                SwingCounts = swingCounts,
                TotalSwings = totalSwings,
                ComputeTimeMs = stopwatch.Elapsed.TotalMilliseconds
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // A failure comes back as a ComputationError result inside a completed task, not as a
            // faulted task.
            return Task.FromResult(new BanzhafPowerIndexResult
            {
                Status = ShapleyStatus.ComputationError,
                ErrorMessage = ex.Message,
                ComputeTimeMs = stopwatch.Elapsed.TotalMilliseconds
            });
        }
    }

    #region Private Methods

    /// <summary>
    /// Averages each player's marginal contribution over every ordering of the players. Along an
    /// order the coalition grows one player at a time, and each step's change in value is credited
    /// to the newcomer. Example: v(A)=1, v(B)=2, v(AB)=5. Order A→B credits A with 1 and B with 4,
    /// and order B→A credits B with 2 and A with 3, so A = 4/2 = 2 and B = 6/2 = 3.
    /// </summary>
    private ShapleyValueResult ComputeExactShapley(
        string[] players,
        Dictionary<string, double> coalitionValues,
        bool includeDetails)
    {
        var n = players.Length;
        var shapleyValues = new Dictionary<string, double>();
        // Details share the same dictionary instance as the normalized table and hold one record
        // per player per order, so with details on their size grows as n·n!.
        var details = includeDetails ? new ShapleyDetails { NormalizedCoalitionValues = coalitionValues } : null;
        
        // Initialize
        foreach (var player in players)
        {
            shapleyValues[player] = 0;
            if (includeDetails)
                details.MarginalContributions[player] = new List<MarginalContribution>();
        }

        // Enumerate all permutations
        var permutations = GetPermutations(players);
        // permCount ends at n!. Dividing by the counted total ties the average to the orders
        // actually walked.
        long permCount = 0;

        foreach (var perm in permutations)
        {
            permCount++;
            // Each order starts from an empty coalition. The key before the player joins is read
            // first, because adding the player mutates the set.
            var coalition = new HashSet<string>();

            for (int i = 0; i < n; i++)
            {
                var player = perm[i];
                var coalitionBefore = GetCoalitionKey(coalition);
                var valueBefore = coalitionValues.GetValueOrDefault(coalitionBefore, 0);

                coalition.Add(player);
                var coalitionAfter = GetCoalitionKey(coalition);
                var valueAfter = coalitionValues.GetValueOrDefault(coalitionAfter, 0);

                var marginalContribution = valueAfter - valueBefore;
                shapleyValues[player] += marginalContribution;

                if (includeDetails)
                {
                    // Each record's weight is 1/n!, the share of one order among all orders.
                    details.MarginalContributions[player].Add(new MarginalContribution
                    {
                        Context = string.Join("→", perm),
                        CoalitionBefore = coalitionBefore,
                        ValueBefore = valueBefore,
                        ValueAfter = valueAfter,
                        Contribution = marginalContribution,
                        Weight = 1.0 / Factorial(n)
                    });
                }
            }
        }

        // Average over all permutations
        foreach (var player in players)
        {
            shapleyValues[player] /= permCount;
        }

        return new ShapleyValueResult
        {
            Status = ShapleyStatus.Success,
            ShapleyValues = shapleyValues,
            MethodUsed = ShapleyMethod.ExactEnumeration,
            PermutationsEvaluated = permCount,
            Details = details
        };
    }

    /// <summary>
    /// Applies the subset formula: for each player i and each subset S of the others, it adds
    /// |S|!·(n−|S|−1)!/n! times v(S∪{i}) − v(S). For n = 3, the empty set and the two-player set
    /// each weigh 2/6 and each one-player set weighs 1/6, so a player's weights sum to 1.
    /// </summary>
    private ShapleyValueResult ComputeDirectFormulaShapley(
        string[] players,
        Dictionary<string, double> coalitionValues,
        bool includeDetails)
    {
        var n = players.Length;
        var shapleyValues = new Dictionary<string, double>();
        var details = includeDetails ? new ShapleyDetails { NormalizedCoalitionValues = coalitionValues } : null;

        // Initialize
        foreach (var player in players)
        {
            shapleyValues[player] = 0;
            if (includeDetails)
                details.MarginalContributions[player] = new List<MarginalContribution>();
        }

        // Counts the subsets visited, n·2^(n−1) in all. The count is reported as
        // PermutationsEvaluated although no orders are walked.
        long permCount = 0;

        // For each player, compute their Shapley value
        foreach (var player in players)
        {
            // Players are excluded by name, which relies on the unique names that validation
            // enforces.
            var otherPlayers = players.Where(p => p != player).ToArray();
            var m = otherPlayers.Length;

            // Enumerate all subsets S not containing player
            for (int mask = 0; mask < (1 << m); mask++)
            {
                permCount++;
                var s = new HashSet<string>();
                for (int i = 0; i < m; i++)
                {
                    if ((mask & (1 << i)) != 0)
                        s.Add(otherPlayers[i]);
                }

                var sSize = s.Count;
                // Validation caps this path at 20 players, and 20! is the largest factorial that
                // fits in a long, so the factorials stay in range; the division is done in double.
                var weight = Factorial(sSize) * Factorial(n - sSize - 1) / (double)Factorial(n);

                var coalitionWithout = GetCoalitionKey(s);
                var valueWithout = coalitionValues.GetValueOrDefault(coalitionWithout, 0);

                // Adding the player after v(S) has been read turns the same set into S∪{i}. The
                // set is rebuilt for the next mask.
                s.Add(player);
                var coalitionWith = GetCoalitionKey(s);
                var valueWith = coalitionValues.GetValueOrDefault(coalitionWith, 0);

                var marginalContribution = valueWith - valueWithout;
                shapleyValues[player] += weight * marginalContribution;

                // Only nonzero contributions are recorded, so a subset the player does not change
                // leaves no detail entry.
                if (includeDetails && Math.Abs(marginalContribution) > 1e-10)
                {
                    details.MarginalContributions[player].Add(new MarginalContribution
                    {
                        Context = $"S={coalitionWithout}",
                        CoalitionBefore = coalitionWithout,
                        ValueBefore = valueWithout,
                        ValueAfter = valueWith,
                        Contribution = marginalContribution,
                        Weight = weight
                    });
                }
            }
        }

        return new ShapleyValueResult
        {
            Status = ShapleyStatus.Success,
            ShapleyValues = shapleyValues,
            MethodUsed = ShapleyMethod.DirectFormula,
            PermutationsEvaluated = permCount,
            Details = details
        };
    }

    /// <summary>
    /// Estimates each value as the mean marginal contribution over numSamples random player orders.
    /// The sum of squares is kept so that each player also gets a 95% normal-approximation
    /// interval.
    /// </summary>
    private ShapleyValueResult ComputeMonteCarloShapley(
        string[] players,
        Dictionary<string, double> coalitionValues,
        int numSamples,
        int? seed)
    {
        var shapleyValues = new Dictionary<string, double>();
        var sumSquared = new Dictionary<string, double>();
        // A given seed reproduces the same sequence of orders and therefore the same estimates.
        var random = seed.HasValue ? new Random(seed.Value) : new Random();

        // Initialize
        foreach (var player in players)
        {
            shapleyValues[player] = 0;
            sumSquared[player] = 0;
        }

        // Monte Carlo sampling
        for (int sample = 0; sample < numSamples; sample++)
        {
            // Random permutation
            var perm = players.OrderBy(_ => random.Next()).ToArray();
            // Orders come from sorting the players by random keys, and each sample starts with an
            // empty coalition.
            var coalition = new HashSet<string>();

            foreach (var player in perm)
            {
                var coalitionBefore = GetCoalitionKey(coalition);
                var valueBefore = coalitionValues.GetValueOrDefault(coalitionBefore, 0);

                coalition.Add(player);
                var coalitionAfter = GetCoalitionKey(coalition);
                var valueAfter = coalitionValues.GetValueOrDefault(coalitionAfter, 0);

                var marginalContribution = valueAfter - valueBefore;

                shapleyValues[player] += marginalContribution;
                sumSquared[player] += marginalContribution * marginalContribution;
            }
        }

        // Average and compute confidence intervals
        var confidenceIntervals = new Dictionary<string, (double, double)>();

        foreach (var player in players)
        {
            var mean = shapleyValues[player] / numSamples;
            // Variance is E[x²] − mean², the population form over the samples, and the interval is
            // mean ± 1.96·sqrt(variance/numSamples). Example: 100 samples with variance 4 give a
            // standard error of 0.2 and a margin of 0.392.
            var variance = (sumSquared[player] / numSamples) - (mean * mean);
            var stdError = Math.Sqrt(variance / numSamples);
            var marginOfError = 1.96 * stdError; // 95% confidence

            confidenceIntervals[player] = (mean - marginOfError, mean + marginOfError);
            shapleyValues[player] = mean;
        }

        // PermutationsEvaluated reports the requested sample count, and this path produces no
        // details.
        return new ShapleyValueResult
        {
            Status = ShapleyStatus.Success,
            ShapleyValues = shapleyValues,
            MethodUsed = ShapleyMethod.MonteCarlo,
            PermutationsEvaluated = numSamples,
            ConfidenceIntervals = confidenceIntervals
        };
    }

    /// <summary>
    /// Returns null when the game may be solved and an InvalidInput result otherwise. The checks
    /// run in order, and the first failure is the one returned.
    /// </summary>
    private ShapleyValueResult? ValidateGame(CooperativeGame game)
    {
        if (game.Players == null || game.Players.Length == 0)
        {
            return new ShapleyValueResult
            {
                Status = ShapleyStatus.InvalidInput,
                ErrorMessage = "No players defined"
            };
        }

        // Beyond 20 players only Monte Carlo or Auto is accepted. The direct formula would visit
        // n·2^(n−1) subsets there, and its factorials would exceed a long.
        if (game.Players.Length > 20 && game.Method != ShapleyMethod.MonteCarlo && game.Method != ShapleyMethod.Auto)
        {
            return new ShapleyValueResult
            {
                Status = ShapleyStatus.InvalidInput,
                ErrorMessage = $"Too many players ({game.Players.Length}) for exact computation. Use MonteCarlo method or limit to 20 players."
            };
        }

        // Enumeration walks all n! orders of the players
        if (game.Players.Length > ExactThreshold && game.Method == ShapleyMethod.ExactEnumeration)
        {
            return new ShapleyValueResult
            {
                Status = ShapleyStatus.InvalidInput,
                ErrorMessage = $"Too many players ({game.Players.Length}) to enumerate every order. Use DirectFormula or MonteCarlo, or limit to {ExactThreshold} players."
            };
        }

        // Names are compared with default case-sensitive equality, and each repeated name appears
        // once in the message.
        var duplicates = game.Players.GroupBy(p => p).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Any())
        {
            return new ShapleyValueResult
            {
                Status = ShapleyStatus.InvalidInput,
                ErrorMessage = $"Duplicate player names: {string.Join(", ", duplicates)}"
            };
        }

        return null;
    }

    /// <summary>
    /// Builds the canonical table used by every solver and check. Its keys are sorted,
    /// comma-separated names in braces, such as {A,B}.
    /// </summary>
    private Dictionary<string, double> NormalizeCoalitionValues(CooperativeGame game)
    {
        var normalized = new Dictionary<string, double>();

        // Handle AlternativeCoalitionFormat (for convenience)
        if (game.AlternativeCoalitionFormat != null && game.AlternativeCoalitionFormat.Count > 0)
        {
            // Each character of a key is taken as one player name, so this format suits
            // single-character names only. Characters that are not players are dropped, so with
            // players A and B the key "AX" becomes {A}, and a later key that maps to the same set
            // overwrites an earlier one.
            foreach (var kvp in game.AlternativeCoalitionFormat)
            {
                // Parse single-character coalitions like "AB" -> {A, B}
                var coalition = new HashSet<string>();
                foreach (var c in kvp.Key)
                {
                    var player = c.ToString();
                    if (game.Players.Contains(player))
                        coalition.Add(player);
                }
                var coalitionKey = GetCoalitionKey(coalition);
                normalized[coalitionKey] = kvp.Value;
            }
        }

        // Handle CoalitionValues (standard format)
        if (game.CoalitionValues != null)
        {
            // These entries are read after the alternative format, so an entry here overwrites one
            // there that names the same coalition.
            foreach (var kvp in game.CoalitionValues)
            {
                var coalitionKey = NormalizeCoalitionKeyFormat(kvp.Key, game.Players);
                normalized[coalitionKey] = kvp.Value;
            }
        }

        // Ensure empty coalition = 0
        var emptyKey = GetCoalitionKey(new HashSet<string>());
        // A supplied empty-coalition value is kept; only a missing one is set to 0.
        if (!normalized.ContainsKey(emptyKey))
            normalized[emptyKey] = 0;

        return normalized;
    }

    /// <summary>
    /// Accepts keys with or without braces and spaces, so "{B, A}" and "A,B" both become {A,B}.
    /// </summary>
    private string NormalizeCoalitionKeyFormat(string key, string[] players)
    {
        // Remove braces and spaces
        var cleaned = key.Replace("{", "").Replace("}", "").Replace(" ", "");
        
        // An empty key or a key of braces only maps to the empty coalition.
        if (string.IsNullOrEmpty(cleaned))
            return "{}";

        // Split by comma and drop empty entries
        var coalition = cleaned.Split(',')
            .Where(p => !string.IsNullOrEmpty(p))
            .ToHashSet();

        // Empty pieces from doubled or trailing commas are dropped and repeated names collapse in
        // the set before the key is built.
        return GetCoalitionKey(coalition);
    }

    /// <summary>
    /// Sorting makes the key independent of insertion order, so {B,A} and {A,B} share one key.
    /// Every table lookup depends on this.
    /// </summary>
    private static string GetCoalitionKey(HashSet<string> coalition)
    {
        if (coalition.Count == 0)
            return "{}";

        return "{" + string.Join(",", coalition.OrderBy(x => x)) + "}";
    }

    /// <summary>
    /// Lazily yields all n! orders by taking each element as first and recursing on the rest.
    /// Removal is by index, so the count stays n! whatever the values. Each order is a new array,
    /// except that a one-element input is yielded as the input array itself.
    /// </summary>
    private static IEnumerable<string[]> GetPermutations(string[] items)
    {
        if (items.Length == 0)
        {
            yield return Array.Empty<string>();
            yield break;
        }

        if (items.Length == 1)
        {
            yield return items;
            yield break;
        }

        for (int i = 0; i < items.Length; i++)
        {
            var first = items[i];
            var rest = items.Where((_, idx) => idx != i).ToArray();
            
            foreach (var perm in GetPermutations(rest))
            {
                yield return new[] { first }.Concat(perm).ToArray();
            }
        }
    }

    /// <summary>
    /// Returns 1 for 0 and negative inputs. Results up to 20! fit in a long.
    /// </summary>
    private static long Factorial(int n)
    {
        if (n <= 1) return 1;
        long result = 1;
        for (int i = 2; i <= n; i++)
            result *= i;
        return result;
    }

    /// <summary>
    /// Returns false at the first superset worth less than one of its subsets by more than 1e-10.
    /// </summary>
    private bool CheckMonotonicity(string[] players, Dictionary<string, double> coalitionValues)
    {
        var n = players.Length;
        var totalCoalitions = 1 << n;

        for (int mask1 = 0; mask1 < totalCoalitions; mask1++)
        {
            var coalition1 = GetCoalitionFromMask(players, mask1);
            var value1 = coalitionValues.GetValueOrDefault(GetCoalitionKey(coalition1), 0);

            // Check all supersets of coalition1
            for (int mask2 = mask1; mask2 < totalCoalitions; mask2++)
            {
                // A superset's mask is never numerically smaller than its subset's mask, so
                // starting mask2 at mask1 misses no superset.
                if ((mask2 & mask1) == mask1) // mask2 is superset of mask1
                {
                    var coalition2 = GetCoalitionFromMask(players, mask2);
                    var value2 = coalitionValues.GetValueOrDefault(GetCoalitionKey(coalition2), 0);

                    if (value2 < value1 - 1e-10)
                        return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Visits every ordered pair of disjoint coalitions, 4^n mask pairs in all, and fails as soon
    /// as a union is worth less than the sum of its parts.
    /// </summary>
    private bool CheckSuperadditivity(string[] players, Dictionary<string, double> coalitionValues)
    {
        var n = players.Length;
        var totalCoalitions = 1 << n;

        for (int mask1 = 0; mask1 < totalCoalitions; mask1++)
        {
            for (int mask2 = 0; mask2 < totalCoalitions; mask2++)
            {
                if ((mask1 & mask2) == 0) // Disjoint coalitions
                {
                    var coalition1 = GetCoalitionFromMask(players, mask1);
                    var coalition2 = GetCoalitionFromMask(players, mask2);
                    var union = GetCoalitionFromMask(players, mask1 | mask2);

                    var value1 = coalitionValues.GetValueOrDefault(GetCoalitionKey(coalition1), 0);
                    var value2 = coalitionValues.GetValueOrDefault(GetCoalitionKey(coalition2), 0);
                    var unionValue = coalitionValues.GetValueOrDefault(GetCoalitionKey(union), 0);

                    if (unionValue < value1 + value2 - 1e-10)
                        return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Mirrors the superadditivity check and fails when a union is worth more than the sum of its
    /// disjoint parts. A game can therefore be neither, or both when every union exactly equals its
    /// parts.
    /// </summary>
    private bool CheckSubadditivity(string[] players, Dictionary<string, double> coalitionValues)
    {
        var n = players.Length;
        var totalCoalitions = 1 << n;

        for (int mask1 = 0; mask1 < totalCoalitions; mask1++)
        {
            for (int mask2 = 0; mask2 < totalCoalitions; mask2++)
            {
                if ((mask1 & mask2) == 0) // Disjoint coalitions
                {
                    var coalition1 = GetCoalitionFromMask(players, mask1);
                    var coalition2 = GetCoalitionFromMask(players, mask2);
                    var union = GetCoalitionFromMask(players, mask1 | mask2);

                    var value1 = coalitionValues.GetValueOrDefault(GetCoalitionKey(coalition1), 0);
                    var value2 = coalitionValues.GetValueOrDefault(GetCoalitionKey(coalition2), 0);
                    var unionValue = coalitionValues.GetValueOrDefault(GetCoalitionKey(union), 0);

                    if (unionValue > value1 + value2 + 1e-10)
                        return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Fails when a player adds more to a smaller coalition S than to a larger T ⊇ S. Example:
    /// v(A)=v(B)=1 and v(AB)=1 means B adds 1 to {} but 0 to {A}, so the game is not convex.
    /// </summary>
    private bool CheckConvexity(string[] players, Dictionary<string, double> coalitionValues)
    {
        // Check convexity for each player
        foreach (var player in players)
        {
            var otherPlayers = players.Where(p => p != player).ToArray();
            var m = otherPlayers.Length;
            var totalSubsets = 1 << m;

            // For each pair of subsets S ⊆ T (without player)
            for (int mask1 = 0; mask1 < totalSubsets; mask1++)
            {
                for (int mask2 = mask1; mask2 < totalSubsets; mask2++)
                {
                    if ((mask2 & mask1) == mask1) // S ⊆ T
                    {
                        // Check convexity: (v(S ∪ {i}) - v(S)) ≤ (v(T ∪ {i}) - v(T))
                        var sWithoutI = GetCoalitionFromMask(otherPlayers, mask1);
                        var tWithoutI = GetCoalitionFromMask(otherPlayers, mask2);

                        var vSOnly = coalitionValues.GetValueOrDefault(GetCoalitionKey(sWithoutI), 0);
                        var vTOnly = coalitionValues.GetValueOrDefault(GetCoalitionKey(tWithoutI), 0);

                        // The masks index otherPlayers rather than players. Adding the player to
                        // both sets turns S and T into S∪{i} and T∪{i} without rebuilding them.
                        sWithoutI.Add(player);
                        tWithoutI.Add(player);

                        var vSPlusI = coalitionValues.GetValueOrDefault(GetCoalitionKey(sWithoutI), 0);
                        var vTPlusI = coalitionValues.GetValueOrDefault(GetCoalitionKey(tWithoutI), 0);

                        var leftMarginal = vSPlusI - vSOnly;
                        var rightMarginal = vTPlusI - vTOnly;

                        if (leftMarginal > rightMarginal + 1e-10)
                            return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Bit i selects players[i], so with players A, B, C the mask 5 (binary 101) gives {A, C}.
    /// </summary>
    private static HashSet<string> GetCoalitionFromMask(string[] players, int mask)
    {
        var coalition = new HashSet<string>();
        for (int i = 0; i < players.Length; i++)
        {
            if ((mask & (1 << i)) != 0)
                coalition.Add(players[i]);
        }
        return coalition;
    }

    #endregion
}
