using LP.Models;
using LP.Models.Constraint;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace LP.Services.Specialized;

/// <summary>
/// Expands a ParameterizedCpProblem into a concrete ConstraintProblem
/// that the core_cp engine can solve.
///
/// Expansion steps:
///   1. Variable groups → individual named variables (a_1, a_2, ...)
///   2. Derived groups → index tuples expanded (u_1_2, u_1_3, ...)
///   3. Constraint templates → concrete constraints for each index combination
///
/// Example:
///   Input:  { "a": { "count": 5, "domain": [0, 10000] } }
///   Output: a_1 ∈ [0,10000], a_2 ∈ [0,10000], ..., a_5 ∈ [0,10000]
///
///   Input:  { "u": { "indexing": "pairs(a)", "domain": [100, 999999] } }
///   Output: u_1_2 ∈ [100,999999], u_1_3, ..., u_4_5
///
///   Input:  ordering(consecutive(a), gap=37)
///   Output: a_2 - a_1 >= 37, a_3 - a_2 >= 37, a_4 - a_3 >= 37, a_5 - a_4 >= 37
///
///   Input:  linear_equality(u[i,j] = a[i] + a[j])
///   Output: u_1_2 = a_1 + a_2, u_1_3 = a_1 + a_3, ..., u_4_5 = a_4 + a_5
/// </summary>
public class ParameterizedCpExpander
{
    private readonly ILogger? _logger;

    // Tracks expanded variable names per group (for constraint generation)
    private readonly Dictionary<string, List<string>> _groupVariableNames = new();

    // Tracks index tuples per derived group
    private readonly Dictionary<string, List<int[]>> _groupIndexTuples = new();

    // Tracks the count per simple group (for iteration in over/indexing)
    private readonly Dictionary<string, int> _groupCounts = new();

    public ParameterizedCpExpander(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Expand a ParameterizedCpProblem into a concrete ConstraintProblem.
    /// Returns the concrete problem and expansion statistics.
    /// </summary>
    public (ConstraintProblem Problem, ExpansionStats Stats) Expand(ParameterizedCpProblem paramProblem)
    {
        // These maps hold state for one call and are rebuilt each time, so names from a previous
        // problem never leak into the next. Because of this shared state, a single instance must
        // not run two expansions at once.
        _groupVariableNames.Clear();
        _groupIndexTuples.Clear();
        _groupCounts.Clear();

        var variables = new List<CpVariable>();
        var constraints = new List<CpConstraint>();
        var stats = new ExpansionStats();

        // --- Phase 1: Expand simple variable groups (no indexing) ---
        var simpleGroups = paramProblem.Variables
            .Where(kv => string.IsNullOrEmpty(kv.Value.Indexing))
            .ToList();

        // All simple groups are expanded before any derived group, because derived indexing and
        // every over expression look up sizes only through the counts recorded for simple groups.
        // A derived group therefore cannot index another derived group, whatever order the input
        // dictionary lists them in.
        foreach (var (groupName, group) in simpleGroups)
        {
            var expanded = ExpandSimpleGroup(groupName, group);
            variables.AddRange(expanded);
            stats.VariablesExpanded += expanded.Count;
        }

        // --- Phase 2: Expand derived groups (with indexing) ---
        var derivedGroups = paramProblem.Variables
            .Where(kv => !string.IsNullOrEmpty(kv.Value.Indexing))
            .ToList();

        foreach (var (groupName, group) in derivedGroups)
        {
            var expanded = ExpandDerivedGroup(groupName, group);
            variables.AddRange(expanded);
            stats.VariablesExpanded += expanded.Count;
        }

        // --- Phase 3: Expand constraint templates ---
        foreach (var template in paramProblem.Constraints)
        {
            var expandedConstraints = ExpandConstraintTemplate(template);
            constraints.AddRange(expandedConstraints);
            stats.ConstraintsGenerated += expandedConstraints.Count;
        }

        // --- Phase 4: Expand objective ---
        CpObjective? objective = null;
        if (paramProblem.Objective != null)
        {
            objective = ExpandObjective(paramProblem.Objective);
        }

        var concreteProblem = new ConstraintProblem
        {
            Variables = variables.ToArray(),
            Constraints = constraints.ToArray(),
            Objective = objective,
            Options = paramProblem.Options
        };

        // For groups a (count 5) and u = pairs(a), this reports 2 groups and 15 variables.
        stats.TotalGroups = paramProblem.Variables.Count;
        stats.TotalTemplates = paramProblem.Constraints.Length;

        _logger?.LogInformation(
            "Parameterized expansion: {Groups} groups → {Vars} variables, " +
            "{Templates} templates → {Constraints} constraints",
            stats.TotalGroups, stats.VariablesExpanded,
            stats.TotalTemplates, stats.ConstraintsGenerated);

        return (concreteProblem, stats);
    }

    /// <summary>
    /// Expand a simple variable group: generate groupName_1, groupName_2, ..., groupName_len
    /// </summary>
    private List<CpVariable> ExpandSimpleGroup(string groupName, VariableGroup group)
    {
        var variables = new List<CpVariable>();
        var names = new List<string>();
        // Only the first two domain entries are used. With fewer than two entries, the domain
        // defaults to [0, 1000000].
        long lo = group.Domain.Length >= 2 ? group.Domain[0] : 0;
        long hi = group.Domain.Length >= 2 ? group.Domain[1] : 1_000_000;

        // The count is recorded even when it is zero or negative. Such a group yields no
        // variables, and its pair and consecutive generators produce nothing.
        _groupCounts[groupName] = group.Count;

        for (int i = 1; i <= group.Count; i++)
        {
            var varName = $"{groupName}_{i}";
            variables.Add(new CpVariable
            {
                Name = varName,
                Domain = new long[] { lo, hi },
                Type = CpVariableType.Integer
            });
            names.Add(varName);
        }

        // These names back all(...) constraints and the sum objective, kept in expansion order.
        _groupVariableNames[groupName] = names;
        return variables;
    }

    /// <summary>
    /// Expand a derived variable group: generate groupName_i_j for all i,j pairs (or tuples).
    /// </summary>
    private List<CpVariable> ExpandDerivedGroup(string groupName, VariableGroup group)
    {
        var variables = new List<CpVariable>();
        var names = new List<string>();
        var indexTuples = new List<int[]>();
        // Same domain rule as for simple groups.
        long lo = group.Domain.Length >= 2 ? group.Domain[0] : 0;
        long hi = group.Domain.Length >= 2 ? group.Domain[1] : 1_000_000;

        // Parse indexing mode: "pairs(sourceGroup)", "ordered_pairs(sourceGroup)", "triples(sourceGroup)"
        var indexing = group.Indexing!;
        // The group's own name plays no part in the indexing; the source group named inside the
        // expression fixes the range.
        var tuplesToGenerate = GenerateIndices(indexing);

        foreach (var tuple in tuplesToGenerate)
        {
            var suffix = string.Join("_", tuple);
            var varName = groupName + "_" + suffix;
            variables.Add(new CpVariable
            {
                Name = varName,
                Domain = new long[] { lo, hi },
                Type = CpVariableType.Integer
            });
            names.Add(varName);
            indexTuples.Add(tuple);
        }

        _groupVariableNames[groupName] = names;
        _groupIndexTuples[groupName] = indexTuples;

        return variables;
    }

    /// <summary>
    /// Generate index tuples from an indexing expression.
    /// Supported: pairs(group), ordered_pairs(group), triples(group), pairs_range(lo, hi), product(group_a, group_b)
    /// </summary>
    private List<int[]> GenerateIndices(string indexing)
    {
        // Pattern: pairs(groupName)
        var pairsMatch = Regex.Match(indexing, @"^pairs\((\w+)\)$");
        // The patterns are anchored, so surrounding spaces or extra arguments make an expression
        // fall through to the unknown-mode error.
        if (pairsMatch.Success)
        {
            var sourceGroup = pairsMatch.Groups[1].Value;
            var count = GetGroupCount(sourceGroup);
            return GeneratePairs(1, count);
        }

        // Pattern: ordered_pairs(groupName)
        var orderedPairsMatch = Regex.Match(indexing, @"^ordered_pairs\((\w+)\)$");
        if (orderedPairsMatch.Success)
        {
            var sourceGroup = orderedPairsMatch.Groups[1].Value;
            var count = GetGroupCount(sourceGroup);
            return GenerateOrderedPairs(1, count);
        }

        // Pattern: triples(groupName)
        var triplesMatch = Regex.Match(indexing, @"^triples\((\w+)\)$");
        if (triplesMatch.Success)
        {
            var sourceGroup = triplesMatch.Groups[1].Value;
            var count = GetGroupCount(sourceGroup);
            return GenerateTriples(1, count);
        }

        // Pattern: pairs_range(lo, hi)
        var pairsRangeMatch = Regex.Match(indexing, @"^pairs_range\((\d+),\s*(\d+)\)$");
        if (pairsRangeMatch.Success)
        {
            // These bounds are literal numbers, not tied to any group. pairs_range(3,6) gives 6
            // pairs, from (3,4) to (5,6). A digit string too large for int throws
            // OverflowException.
            var lo = int.Parse(pairsRangeMatch.Groups[1].Value);
            var hi = int.Parse(pairsRangeMatch.Groups[2].Value);
            return GeneratePairs(lo, hi);
        }

        // Pattern: product(groupA, groupB)
        var productMatch = Regex.Match(indexing, @"^product\((\w+),\s*(\w+)\)$");
        // Whitespace is allowed only after the comma; "product(a ,b)" does not match.
        if (productMatch.Success)
        {
            var groupA = productMatch.Groups[1].Value;
            var groupB = productMatch.Groups[2].Value;
            var countA = GetGroupCount(groupA);
            var countB = GetGroupCount(groupB);
            return GenerateProduct(1, countA, 1, countB);
        }

        throw new ArgumentException(
            $"Unknown indexing mode: '{indexing}'. " +
            "Valid: pairs(group), ordered_pairs(group), triples(group), pairs_range(lo,hi), product(a,b)");
    }

    /// <summary>
    /// Get the variable count for a source group by looking up already-expanded variables.
    /// </summary>
    private int GetGroupCount(string groupName)
    {
        if (_groupCounts.TryGetValue(groupName, out var count))
            return count;

        throw new ArgumentException(
            $"Variable group '{groupName}' not found. Ensure it is defined before derived groups that reference it.");
    }

    // --- Index tuple generators ---

    private static List<int[]> GeneratePairs(int lo, int hi)
    {
        // Unordered pairs with i < j, both within [lo, hi]. Count 5 gives 10 tuples, (1,2) through
        // (4,5), and lo > hi gives none.
        var tuples = new List<int[]>();
        for (int i = lo; i <= hi; i++)
            for (int j = i + 1; j <= hi; j++)
                tuples.Add(new[] { i, j });
        return tuples;
    }

    private static List<int[]> GenerateOrderedPairs(int lo, int hi)
    {
        // Every i != j in both orders, so u_1_2 and u_2_1 are distinct variables. Count 5 gives 20
        // tuples.
        var tuples = new List<int[]>();
        for (int i = lo; i <= hi; i++)
            for (int j = lo; j <= hi; j++)
                if (i != j)
                    tuples.Add(new[] { i, j });
        return tuples;
    }

    private static List<int[]> GenerateTriples(int lo, int hi)
    {
        // Strictly increasing i < j < k. Count 5 gives 10 tuples.
        var tuples = new List<int[]>();
        for (int i = lo; i <= hi; i++)
            for (int j = i + 1; j <= hi; j++)
                for (int k = j + 1; k <= hi; k++)
                    tuples.Add(new[] { i, j, k });
        return tuples;
    }

    private static List<int[]> GenerateProduct(int loA, int hiA, int loB, int hiB)
    {
        // Full cross product with no i != j filter, so equal pairs such as (1,1) are included.
        // Counts 3 and 4 give 12 tuples.
        var tuples = new List<int[]>();
        for (int i = loA; i <= hiA; i++)
            for (int j = loB; j <= hiB; j++)
                tuples.Add(new[] { i, j });
        return tuples;
    }

    /// <summary>
    /// Generate over indices (for "all" or "consecutive" patterns).
    /// </summary>
    private List<int[]> GenerateOverIndices(string over)
    {
        // Pattern: consecutive(groupName) — generates (1,2), (2,3), ..., (n-1,n)
        var consecutiveMatch = Regex.Match(over, @"^consecutive\((\w+)\)$");
        if (consecutiveMatch.Success)
        {
            var groupName = consecutiveMatch.Groups[1].Value;
            var count = GetGroupCount(groupName);
            var tuples = new List<int[]>();
            // Count 5 gives four tuples; counts 0 and 1 give none.
            for (int i = 1; i < count; i++)
                tuples.Add(new[] { i, i + 1 });
            return tuples;
        }

        // Pattern: all(groupName) — generates (1), (2), ..., (n), one tuple per element
        var allMatch = Regex.Match(over, @"^all\((\w+)\)$");
        if (allMatch.Success)
        {
            // Each tuple holds one element, so only "i" is bound in patterns. Enumerable.Range
            // throws for a negative count.
            return Enumerable.Range(1, GetGroupCount(allMatch.Groups[1].Value)).Select(i => new[] { i }).ToList();
        }

        // Otherwise try as a direct indexing expression (pairs, triples, etc.)
        return GenerateIndices(over);
    }

    // --- Constraint template expansion ---

    private List<CpConstraint> ExpandConstraintTemplate(ConstraintTemplate template)
    {
        // Type matching ignores case. "pairwise_ne" produces the same single AllDifferent
        // constraint as "all_different".
        return template.Type.ToLowerInvariant() switch
        {
            "ordering" => ExpandOrdering(template),
            "linear_equality" => ExpandLinearPattern(template, CpConstraintOperator.Equal),
            "linear_inequality" => ExpandLinearPattern(template, ParseOperator(template.Operator)),
            "all_different" => ExpandAllDifferent(template),
            "pairwise_ne" => ExpandAllDifferent(template),
            "sum_le" => ExpandSum(template, CpConstraintOperator.LessThanOrEqual),
            "sum_ge" => ExpandSum(template, CpConstraintOperator.GreaterThanOrEqual),
            "sum_eq" => ExpandSum(template, CpConstraintOperator.Equal),
            "fixed_value" => ExpandFixedValue(template),
            _ => throw new ArgumentException(
                $"Unknown constraint template type: '{template.Type}'. " +
                "Valid: ordering, linear_equality, linear_inequality, all_different, pairwise_ne, sum_le, sum_ge, sum_eq, fixed_value")
        };
    }

    /// <summary>
    /// Ordering: a_{i+1} >= a_i + gap for consecutive pairs
    /// </summary>
    private List<CpConstraint> ExpandOrdering(ConstraintTemplate template)
    {
        if (string.IsNullOrEmpty(template.Over))
            throw new ArgumentException("'ordering' constraint requires 'over' field (e.g., 'consecutive(a)').");

        var constraints = new List<CpConstraint>();
        var overExpr = template.Over;
        var match = Regex.Match(overExpr, @"^consecutive\((\w+)\)$");
        if (!match.Success)
            throw new ArgumentException(
                $"'ordering' constraint 'over' must be 'consecutive(groupName)', got: '{overExpr}'");

        var groupName = match.Groups[1].Value;
        var count = GetGroupCount(groupName);

        // Each step is written as a_{i+1} - a_i >= MinGap. A group of count n gives n-1
        // constraints, and none when n is 0 or 1. Only simple groups qualify, because counts are
        // recorded for them alone.
        for (int i = 1; i < count; i++)
        {
            var varA = $"{groupName}_{i}";
            var varB = $"{groupName}_{i + 1}";
            constraints.Add(new CpConstraint
            {
                Name = $"order_{groupName}_{i}_{i + 1}",
                Type = CpConstraintType.LinearConstraint,
                Coefficients = new Dictionary<string, long>
                {
                    [varB] = 1,
                    [varA] = -1
                },
                Target = template.MinGap,
                Operator = CpConstraintOperator.GreaterThanOrEqual
            });
        }

        return constraints;
    }

    /// <summary>
    /// Linear pattern: lhs = expanded_rhs or lhs >= expanded_rhs etc.
    /// Pattern format: "u[i,j] = a[i] + a[j]"
    /// </summary>
    private List<CpConstraint> ExpandLinearPattern(ConstraintTemplate template, CpConstraintOperator op)
    {
        if (string.IsNullOrEmpty(template.Pattern))
            throw new ArgumentException($"'{template.Type}' constraint requires 'pattern' field.");
        if (string.IsNullOrEmpty(template.Over))
            throw new ArgumentException($"'{template.Type}' constraint requires 'over' field.");

        var constraints = new List<CpConstraint>();
        var pattern = ParsePattern(template.Pattern);

        // Generate index tuples to iterate over
        var iterIndices = GenerateOverIndices(template.Over);

        foreach (var indices in iterIndices)
        {
            var coefficients = new Dictionary<string, long>();

            // LHS: e.g., u[i,j] → u_i_j
            var lhsVarName = ResolveVariableName(pattern.LhsGroup, indices, pattern.LhsIndices);
            // Every constraint is written as lhs minus the RHS terms, compared against the RHS
            // constant. For tuple (1,2) and "u[i,j] = 2*a[i] + a[j] - 500" this gives u_1_2 -
            // 2·a_1 - a_2 op -500.
            coefficients[lhsVarName] = 1L;

            // RHS: parse terms like "a[i]", "a[j]", "2*a[i]", "a[i] + a[j]"
            foreach (var term in pattern.RhsTerms)
            {
                var rhsVarName = ResolveVariableName(term.Group, indices, term.Indices);
                // A variable that appears more than once, including on both sides, accumulates
                // into one coefficient, which can end at zero. For example, "a[i] = a[i] + b[i]"
                // leaves a_i with coefficient 0.
                if (coefficients.ContainsKey(rhsVarName))
                    coefficients[rhsVarName] -= term.Coefficient;
                else
                    coefficients[rhsVarName] = -term.Coefficient;
            }

            // Move constant terms from RHS to target
            constraints.Add(new CpConstraint
            {
                Name = $"{pattern.LhsGroup}_def_{string.Join("_", indices)}",
                Type = CpConstraintType.LinearConstraint,
                Coefficients = coefficients,
                Target = pattern.RhsConstant,
                Operator = op
            });
        }

        return constraints;
    }

    /// <summary>
    /// All different across a group.
    /// </summary>
    private List<CpConstraint> ExpandAllDifferent(ConstraintTemplate template)
    {
        if (string.IsNullOrEmpty(template.Over))
            throw new ArgumentException("'all_different' constraint requires 'over' field (e.g., 'all(s)').");

        var match = Regex.Match(template.Over, @"^all\((\w+)\)$");
        if (!match.Success)
            throw new ArgumentException(
                $"'all_different' 'over' must be 'all(groupName)', got: '{template.Over}'");

        var groupName = match.Groups[1].Value;
        // This lookup also finds derived groups, unlike over expressions that go through counts,
        // so all(u) works for a derived group u.
        if (!_groupVariableNames.TryGetValue(groupName, out var varNames))
            throw new ArgumentException($"Variable group '{groupName}' not found.");

        // One global constraint covers the whole group, rather than one constraint per pair.
        return new List<CpConstraint>
        {
            new CpConstraint
            {
                Name = $"all_different_{groupName}",
                Type = CpConstraintType.AllDifferent,
                VariableNames = varNames.ToArray()
            }
        };
    }

    /// <summary>
    /// Sum of all variables in a group <= / >= / == target
    /// </summary>
    private List<CpConstraint> ExpandSum(ConstraintTemplate template, CpConstraintOperator op)
    {
        if (string.IsNullOrEmpty(template.Over))
            throw new ArgumentException($"'{template.Type}' constraint requires 'over' field (e.g., 'all(a)').");

        var match = Regex.Match(template.Over, @"^all\((\w+)\)$");
        if (!match.Success)
            throw new ArgumentException(
                $"'{template.Type}' 'over' must be 'all(groupName)', got: '{template.Over}'");

        var groupName = match.Groups[1].Value;
        if (!_groupVariableNames.TryGetValue(groupName, out var varNames))
            throw new ArgumentException($"Variable group '{groupName}' not found.");

        var coeffs = new Dictionary<string, long>();
        // Every member gets coefficient 1, so an empty group produces a constraint with no terms.
        foreach (var name in varNames)
            coeffs[name] = 1;

        return new List<CpConstraint>
        {
            new CpConstraint
            {
                // The name includes the type, so sum_le and sum_ge over the same group get
                // distinct names.
                Name = $"sum_{template.Type}_{groupName}",
                Type = CpConstraintType.LinearConstraint,
                Coefficients = coeffs,
                Target = template.Target,
                Operator = op
            }
        };
    }

    /// <summary>
    /// Fix a variable to a specific value.
    /// </summary>
    private List<CpConstraint> ExpandFixedValue(ConstraintTemplate template)
    {
        if (string.IsNullOrEmpty(template.Variable))
            throw new ArgumentException("'fixed_value' constraint requires 'variable' field.");

        return new List<CpConstraint>
        {
            new CpConstraint
            {
                // The variable name is taken verbatim, so it must be the concrete name such as
                // "a_3", not "a[3]".
                Name = $"fix_{template.Variable}",
                Type = CpConstraintType.LinearConstraint,
                Coefficients = new Dictionary<string, long> { [template.Variable] = 1 },
                Target = template.Value,
                Operator = CpConstraintOperator.Equal
            }
        };
    }

    // --- Pattern parsing ---

    /// <summary>
    /// Parse a constraint pattern like:
    ///   "u[i,j] = a[i] + a[j]"
    ///   "u[i,j] = 2*a[i] + a[j] - 500"
    /// into its components.
    /// </summary>
    private ParsedPattern ParsePattern(string pattern)
    {
        // Split at '='
        var eqParts = pattern.Split('=', 2);
        // Only the first '=' splits the pattern. The pattern carries no comparison of its own: the
        // template type and Operator choose it, so "=" here is just the separator even for
        // linear_inequality.
        if (eqParts.Length != 2)
            throw new ArgumentException($"Pattern must contain '=': '{pattern}'");

        var lhs = eqParts[0].Trim();
        var rhsExpr = eqParts[1].Trim();

        // Parse LHS: group[i,j] or group[i]
        var lhsMatch = Regex.Match(lhs, @"^(\w+)\[([^\]]+)\]$");
        if (!lhsMatch.Success)
            throw new ArgumentException($"LHS must be 'group[indices]', got: '{lhs}'");

        var lhsGroup = lhsMatch.Groups[1].Value;
        // The indices are split on commas and trimmed but not validated here; each one is resolved
        // per tuple later.
        var lhsIndices = lhsMatch.Groups[2].Value.Split(',').Select(s => s.Trim()).ToArray();

        // Parse RHS: sum of terms with coefficients
        // Supported patterns: group[i], N*group[i], group[i] + group[j], group[i] - 500, etc.
        var rhsTerms = ParseRhsExpression(rhsExpr);

        return new ParsedPattern
        {
            LhsGroup = lhsGroup,
            LhsIndices = lhsIndices,
            RhsTerms = rhsTerms.Item1,
            RhsConstant = rhsTerms.Item2
        };
    }

    /// <summary>
    /// Parse RHS expression into terms. Handles +, -, coefficients, and constants.
    /// Returns (terms, constant).
    /// E.g., "a[i] + a[j] - 500" → ([(a,i,1),(a,j,1)], -500)
    /// E.g., "2*a[i] + a[j]" → ([(a,i,2),(a,j,1)], 0)
    /// </summary>
    private (List<PatternTerm>, long) ParseRhsExpression(string expr)
    {
        var terms = new List<PatternTerm>();
        long constant = 0;

        // Normalize: ensure terms start with sign
        var normalized = expr.Trim();
        // The term regex needs a sign in front of every term, so an unsigned first term gets an
        // explicit "+". A leading "-" stays as the sign of the first term.
        if (!normalized.StartsWith("-"))
            normalized = "+" + normalized;

        // Tokenize terms: [+-]? [coefficient*]? group[index,...] | [+-] constant
        var termPattern = @"([+-])\s*(?:(\d+)\s*\*\s*)?(\w+)\[([^\]]+)\]|([+-])\s*(\d+)";
        var termMatches = Regex.Matches(normalized, termPattern);

        // The variable alternative is tried first at each position, so "- 2*a[i]" becomes a term
        // with coefficient -2, not the constant -2. A bare number with no bracket falls to the
        // constant alternative: "a[i] - 3*a[j] + 7" gives terms (a,i,1) and (a,j,-3) with constant
        // 7.
        foreach (Match m in termMatches)
        {
            if (m.Groups[5].Success) // Constant term
            {
                var sign = m.Groups[5].Value == "-" ? -1 : 1;
                constant += sign * long.Parse(m.Groups[6].Value);
            }
            else // Variable term
            {
                var sign = m.Groups[1].Value == "-" ? -1L : 1L;
                var coeff = m.Groups[2].Success ? long.Parse(m.Groups[2].Value) : 1L;
                var group = m.Groups[3].Value;
                var indices = m.Groups[4].Value.Split(',').Select(s => s.Trim()).ToArray();

                terms.Add(new PatternTerm
                {
                    Group = group,
                    Indices = indices,
                    Coefficient = sign * coeff
                });
            }
        }

        // An RHS of only "0" is also rejected, since it yields no terms and a zero constant.
        if (terms.Count == 0 && constant == 0)
            throw new ArgumentException($"Could not parse RHS expression: '{expr}'");

        return (terms, constant);
    }

    /// <summary>
    /// Resolve a symbolic variable name to its concrete name.
    /// E.g., group "u" with indices [i, j] resolves to "u_1_2" when i=1, j=2.
    /// </summary>
    private string ResolveVariableName(string groupName, int[] currentIndices, string[] symbolicIndices)
    {
        // Build a mapping from symbolic index names to values
        // Symbolic indices could be simple variable names like "i", "j"
        var indexMap = new Dictionary<string, int>();

        // Common symbolic names: i, j, k, ...
        var symbols = new[] { "i", "j", "k", "l", "m", "n" };

        // Symbols bind by position, not by the letters the pattern uses: the first tuple entry is
        // always "i", the second "j", and so on. For tuple (2,4), "a[j]" resolves to a_4, while
        // "a[k]" fails because only i and j are bound.
        for (int p = 0; p < Math.Min(currentIndices.Length, symbols.Length); p++)
            indexMap[symbols[p]] = currentIndices[p];

        // Resolve each symbolic index to its numeric value
        var resolved = new List<string>();
        foreach (var sym in symbolicIndices)
        {
            if (indexMap.TryGetValue(sym, out var val))
                resolved.Add(val.ToString());
            else if (int.TryParse(sym, out var numVal))
                resolved.Add(numVal.ToString());
            else
                throw new ArgumentException(
                    $"Unknown index variable '{sym}' in pattern. " +
                    $"Available: {string.Join(", ", indexMap.Keys)}");
        }

        // Only the name is built here; whether a variable with this name was expanded is not
        // checked.
        return groupName + "_" + string.Join("_", resolved);
    }

    // --- Objective expansion ---

    private CpObjective? ExpandObjective(ParameterizedObjective obj)
    {
        // When both are set, Maximize is used and Minimize is ignored; the objective type below
        // follows the same rule.
        var expr = obj.Maximize ?? obj.Minimize;
        if (string.IsNullOrEmpty(expr))
            return null;

        // Handle "sum(groupName)" shorthand
        var sumMatch = Regex.Match(expr, @"^sum\((\w+)\)$");
        if (sumMatch.Success)
        {
            var groupName = sumMatch.Groups[1].Value;
            if (!_groupVariableNames.TryGetValue(groupName, out var varNames))
                throw new ArgumentException($"Objective references unknown group '{groupName}'.");

            var coeffs = new Dictionary<string, long>();
            foreach (var name in varNames)
                coeffs[name] = 1;

            return new CpObjective
            {
                Type = obj.Maximize != null ? ObjectiveType.Maximize : ObjectiveType.Minimize,
                Coefficients = coeffs
            };
        }

        // Handle single variable name or group[index]
        var indexMatch = Regex.Match(expr, @"^(\w+)\[(\d+)\]$");
        // Only a numeric index is converted: "a[3]" becomes a_3, while "a[i]" falls through and is
        // used as a literal name.
        if (indexMatch.Success)
        {
            var varName = indexMatch.Groups[1].Value + "_" + indexMatch.Groups[2].Value;
            return new CpObjective
            {
                Type = obj.Maximize != null ? ObjectiveType.Maximize : ObjectiveType.Minimize,
                Coefficients = new Dictionary<string, long> { [varName] = 1 }
            };
        }

        // Direct variable name
        return new CpObjective
        {
            Type = obj.Maximize != null ? ObjectiveType.Maximize : ObjectiveType.Minimize,
            Coefficients = new Dictionary<string, long> { [expr] = 1 }
        };
    }

    private static CpConstraintOperator ParseOperator(string? op)
    {
        // Only non-strict comparisons and equality exist. A missing or empty operator means
        // equality, and "=" is accepted as a synonym for "==".
        return op?.Trim() switch
        {
            ">=" => CpConstraintOperator.GreaterThanOrEqual,
            "<=" => CpConstraintOperator.LessThanOrEqual,
            "==" or "=" => CpConstraintOperator.Equal,
            null or "" => CpConstraintOperator.Equal,
            _ => throw new ArgumentException($"Unknown operator: '{op}'. Valid: >=, <=, ==")
        };
    }

    // --- Internal data types ---

    private class ParsedPattern
    {
        public string LhsGroup { get; set; } = string.Empty;
        public string[] LhsIndices { get; set; } = Array.Empty<string>();
        public List<PatternTerm> RhsTerms { get; set; } = new();
        public long RhsConstant { get; set; }
    }

    private class PatternTerm
    {
        public string Group { get; set; } = string.Empty;
        public string[] Indices { get; set; } = Array.Empty<string>();
        public long Coefficient { get; set; } = 1;
    }
}

/// <summary>
/// Statistics about the expansion process.
/// </summary>
public class ExpansionStats
{
    public int TotalGroups { get; set; }
    public int TotalTemplates { get; set; }
    public int VariablesExpanded { get; set; }
    public int ConstraintsGenerated { get; set; }

    public override string ToString() =>
        $"{TotalGroups} groups → {VariablesExpanded} variables, " +
        $"{TotalTemplates} templates → {ConstraintsGenerated} constraints";
}
