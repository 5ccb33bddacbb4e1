/*
 * Exercises the constraint, routing, scheduling, packing, network-flow, game-theory and LP/QP
 * tools, using small problems whose best answers can be checked by hand. Most tests build the
 * problem as JSON, send it through ServerFixture.CallAsync via Solve, and read values back from
 * the text with regular expressions. A few resolve solver services from the fixture's container,
 * or call SchedulingSampleGenerator directly, to inspect typed results. Sample problems come from
 * the server's own generator tools, so those tests check that the samples and the solvers agree.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using LP.Samples;
using LP.Services.Specialized;
using LP.Tools;
using Microsoft.Extensions.DependencyInjection;

namespace OrtoolsMcpServer.Tests;

[Collection("server")]
public class OptimizationToolsTests(ServerFixture server)
{
    /// <summary>
    /// The argument name defaults to "problem"; the game-theory tools take "game" or "request"
    /// instead.
    /// </summary>
    private Task<string> Solve(string tool, string json, string argument = "problem") =>
        server.CallAsync(tool, new() { [argument] = JsonSerializer.Deserialize<JsonElement>(json) });

    private Task<string> Sample(string problemType) =>
        server.CallAsync("create_sample_optimization_problem", new() { ["problemType"] = problemType });

    /// <summary>
    /// Collects every line indented by exactly two spaces of the form "name = integer" into a map.
    /// A variable printed twice would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, long> Values(string solution) =>
        Regex.Matches(solution, @"^  (\w+) = (-?\d+)", RegexOptions.Multiline).ToDictionary(m => m.Groups[1].Value, m => long.Parse(m.Groups[2].Value));

    [Fact]
    public async Task ConstraintProblemPlacesNonAttackingQueens()
    {
        // Rows all different, and so are both diagonals (up = row + column, down = row - column).
        const int n = 6;
        // Columns 0 to 5; each gets a row variable q and two helper variables for its diagonals.
        var columns = Enumerable.Range(0, n).ToArray();
        // The equalities make up_i = q_i + i (range 0 to 2n-2) and down_i = q_i - i (range -(n-1)
        // to n-1). Both ranges fall inside the declared bounds, and AllDifferent on each group
        // forbids shared rows and diagonals.
        var problem = JsonSerializer.Serialize(new
        {
            variables = columns.Select(i => new { name = $"q{i}", lowerBound = 0L, upperBound = n - 1L })
                .Concat(columns.Select(i => new { name = $"up{i}", lowerBound = 0L, upperBound = 2L * n }))
                .Concat(columns.Select(i => new { name = $"down{i}", lowerBound = -n - 1L, upperBound = n + 1L })),
            constraints = new[] { "q", "up", "down" }.Select(group => (object)new { type = "AllDifferent", variableNames = columns.Select(i => $"{group}{i}") })
                .Concat(columns.Select(i => new { type = "LinearConstraint", coefficients = new Dictionary<string, long> { [$"q{i}"] = 1, [$"up{i}"] = -1 }, @operator = "Equal", target = (long)-i }))
                .Concat(columns.Select(i => new { type = "LinearConstraint", coefficients = new Dictionary<string, long> { [$"q{i}"] = 1, [$"down{i}"] = -1 }, @operator = "Equal", target = (long)i }))
        });

        var values = Values(await Solve("solve_constraint_problem", problem));
        var queens = columns.Select(i => values[$"q{i}"]).ToArray();
        // The check is independent of the model: it tests every pair of queens for the same row or
        // the same diagonal.
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                Assert.True(queens[i] != queens[j] && Math.Abs(queens[i] - queens[j]) != j - i, $"queens {i} and {j} attack");
    }

    [Fact]
    public async Task ConstraintProblemSolvesASudokuAndReportsInfeasibility()
    {
        // Sixteen cells named c<row><column> for a 4 × 4 grid.
        var cells = from r in Enumerable.Range(0, 4) from c in Enumerable.Range(0, 4) select $"c{r}{c}";
        // Twelve groups: four rows, four columns and the four 2 × 2 boxes whose top-left corners
        // are listed.
        var groups = Enumerable.Range(0, 4).Select(r => Enumerable.Range(0, 4).Select(c => $"c{r}{c}"))
            .Concat(Enumerable.Range(0, 4).Select(c => Enumerable.Range(0, 4).Select(r => $"c{r}{c}")))
            .Concat(new[] { (0, 0), (0, 2), (2, 0), (2, 2) }.Select(b => new[] { $"c{b.Item1}{b.Item2}", $"c{b.Item1}{b.Item2 + 1}", $"c{b.Item1 + 1}{b.Item2}", $"c{b.Item1 + 1}{b.Item2 + 1}" }.AsEnumerable()));
        // Givens sit on the main diagonal and are pinned by single-variable equalities.
        var givens = new Dictionary<string, int> { ["c00"] = 1, ["c11"] = 3, ["c22"] = 2, ["c33"] = 4 };
        var problem = JsonSerializer.Serialize(new
        {
            variables = cells.Select(name => new { name, type = "Integer", domain = new[] { 1, 4 } }),
            constraints = groups.Select(group => (object)new { type = "AllDifferent", variableNames = group })
                .Concat(givens.Select(given => new { type = "LinearConstraint", coefficients = new Dictionary<string, long> { [given.Key] = 1 }, @operator = "Equal", target = given.Value }))
        });

        var grid = Values(await Solve("solve_constraint_problem", problem));
        Assert.Equal(16, grid.Count);
        Assert.All(givens, given => Assert.Equal(given.Value, grid[given.Key]));
        // Each row, column and box, once sorted, must be exactly 1, 2, 3, 4.
        Assert.All(groups, group => Assert.Equal(new long[] { 1, 2, 3, 4 }, group.Select(cell => grid[cell]).Order()));

        // x and y are both at most 3, so x + y can reach only 6, never 10.
        var infeasible = await Solve("solve_constraint_problem",
            """{"variables":[{"name":"x","upperBound":3},{"name":"y","upperBound":3}],"constraints":[{"type":"LinearConstraint","coefficients":{"x":1,"y":1},"operator":"Equal","target":10}]}""");
        Assert.Contains("Status: Infeasible", infeasible);
    }

    [Fact]
    public async Task ConstraintProblemKeepsPointsInTheBoundingBox()
    {
        var result = await Solve("solve_constraint_problem", """
            {"variables":[{"name":"px","upperBound":100},{"name":"py","upperBound":100}],"objective":{"type":"Maximize","coefficients":{"px":1,"py":1}},
             "constraints":[{"type":"BoundingBox","variableNames":["px","py"],"parameters":{"minX":10,"maxX":20,"minY":30,"maxY":40}}]}
            """);

        // Maximising px + py inside the box puts the point at the upper corner: 20 + 40 = 60.
        Assert.Contains("Objective Value: 60", result);
        Assert.Equal(new Dictionary<string, long> { ["px"] = 20, ["py"] = 40 }, Values(result));
    }

    [Fact]
    public async Task AssignmentFindsTheCheapestMatching()
    {
        // The chosen matching costs 1 + 2 + 2 = 5. Giving Ben the zero-cost T2 instead costs 6
        // either way: Ann T1 4 plus Cy T3 2, or Ann T3 3 plus Cy T1 3.
        var result = await Solve("solve_assignment",
            """{"costMatrix":[[4,1,3],[2,0,5],[3,2,2]],"numWorkers":3,"numTasks":3,"workerNames":["Ann","Ben","Cy"],"taskNames":["T1","T2","T3"]}""");

        Assert.Contains("Total Cost: 5", result);
        Assert.Contains("Ann → T2 (cost: 1)", result);
        Assert.Contains("Ben → T1 (cost: 2)", result);
        Assert.Contains("Cy → T3 (cost: 2)", result);
    }

    [Fact]
    public async Task JobShopMinimisesTheMakespan()
    {
        // The problem text comes from the server's own sample generator, so this checks that the
        // sample and the solver agree.
        var result = await Solve("solve_job_shop", await Sample("JobShopScheduling"));

        Assert.Contains("Status: Optimal", result);
        Assert.Contains("Makespan: 10", result);
        Assert.Contains("j1_t3: Machine machine3, Time [8-10]", result);
    }

    [Fact]
    public async Task RestaurantSampleGetsAScheduleWithinItsHardConstraints()
    {
        // Built in-process rather than through a tool, so the typed SchedulingSolution can be
        // inspected.
        var sample = SchedulingSampleGenerator.CreateSampleProblem(SchedulingScenarioType.RestaurantStaffing);
        var scheduling = server.Services.GetRequiredService<ISchedulingSolverService>();
        var solution = await scheduling.SolveEmployeeSchedulingAsync(sample);

        Assert.Equal(LP.Models.Scheduling.SchedulingStatus.Optimal, solution.Status);
        Assert.Null(solution.ErrorMessage);
        // Every shift must get exactly its RequiredStaff assignments; these are counted among
        // TaskSchedules by task id.
        Assert.All(sample.Shifts, shift => Assert.Equal(shift.RequiredStaff, solution.TaskSchedules.Values.Count(task => task.TaskId == shift.Id)));

        // The LP model keeps the minimum hours when the maximum is enforced too.
        var lp = (LP.Services.LpSolverService)server.Services.GetRequiredService<LP.Services.ILpSolverService>();
        Assert.Empty((await lp.SolveEmployeeSchedulingAsync(sample)).Warnings);

        // A night shift from 22 to 6 lasts eight hours.
        var night = new LP.Scheduling.EmployeeSchedulingProblem
        {
            Employees = [new LP.Scheduling.Employee { Id = "n", Name = "N", HourlyRate = 10, MinHoursPerWeek = 8, MaxHoursPerWeek = 8 }],
            Shifts = [new LP.Scheduling.Shift { Id = "night", Day = DayOfWeek.Monday, StartTime = TimeSpan.FromHours(22), EndTime = TimeSpan.FromHours(6) }]
        };
        var nightShift = Assert.Single((await scheduling.SolveEmployeeSchedulingAsync(night)).TaskSchedules.Values);
        // Times come back in minutes: 480 = 8 × 60. The span wraps past midnight rather than
        // coming out as 6 − 22 = −16 hours.
        Assert.Equal(480, nightShift.EndTime - nightShift.StartTime);
    }

    [Fact]
    public async Task BinPackingAndKnapsackUseTheCapacities()
    {
        // Weights total 20 against bins of 10, so two bins is the least possible, for example 6 +
        // 4 and 5 + 3 + 2.
        var bins = await Solve("solve_bin_packing",
            """{"items":[{"id":"a","weight":6},{"id":"b","weight":5},{"id":"c","weight":4},{"id":"d","weight":3},{"id":"e","weight":2}],"bins":[{"id":"b1","capacity":10},{"id":"b2","capacity":10},{"id":"b3","capacity":10}],"constraints":{"enforceVolumeLimits":false}}""");
        Assert.Contains("Bins Used: 2", bins);

        // Within capacity 10, w4 + w3 weigh 7 and are worth 90. Adding w5 would exceed the
        // capacity, and the other fitting pairs give 80 (w6 + w3) or 70 (w6 + w4).
        var knapsack = await Solve("solve_knapsack",
            """{"items":[{"id":"w5","name":"w5","weight":5,"value":10},{"id":"w4","name":"w4","weight":4,"value":40},{"id":"w6","name":"w6","weight":6,"value":30},{"id":"w3","name":"w3","weight":3,"value":50}],"bins":[{"id":"sack","capacity":10}]}""");
        Assert.Contains("Total Value: 90", knapsack);
        Assert.Contains("✓ w4", knapsack);
        Assert.Contains("✓ w3", knapsack);
    }

    [Fact]
    public async Task VehicleRoutingHonoursCapacitiesTimeWindowsAndDepots()
    {
        // A and B do not fit one vehicle; C's window can only be met from depot D2.
        var result = await Solve("solve_vehicle_routing", """
            {"locations":[{"id":"D1","isDepot":true},{"id":"D2","isDepot":true},{"id":"A","demand":10},{"id":"B","demand":10},{"id":"C","demand":5,"timeWindow":{"earliestTime":0,"latestTime":12}}],
             "vehicles":[{"id":"V1","capacity":15,"startLocationId":"D1","endLocationId":"D1"},{"id":"V2","capacity":15,"startLocationId":"D2","endLocationId":"D2"}],
             "distanceMatrix":[[0,100,10,10,20],[100,0,90,90,10],[10,90,0,20,8],[10,90,20,0,8],[20,10,8,8,0]],
             "options":{"timeLimit":1}}
            """);

        // Demands 10 + 10 + 5 = 25 exceed one vehicle's 15, so both vehicles must run.
        Assert.Contains("Vehicles Used: 2", result);
        Assert.Matches(@"Route: D2 → C → [AB] → D2", result);
        Assert.Matches(@"Route: D1 → [AB] → D1", result);
        // Rejects any printed load from 16 to 99, that is, anything over the capacity of 15.
        Assert.DoesNotMatch(@"Load: (1[6-9]|[2-9]\d)", result);
    }

    [Fact]
    public async Task VehicleRoutingReportsDistanceWhenMinimisingTime()
    {
        var result = await Solve("solve_vehicle_routing", """
            {"locations":[{"id":"D","isDepot":true},{"id":"A"},{"id":"B"}],"vehicles":[{"id":"V1","capacity":100,"startLocationId":"D","endLocationId":"D"}],
             "distanceMatrix":[[0,5,6],[5,0,5],[6,5,0]],"timeMatrix":[[0,4,4],[4,0,4],[4,4,0]],"objective":{"goal":"MinimizeTime"},"options":{"timeLimit":1}}
            """);

        // Both directions round the triangle cost 5 + 5 + 6 = 16 in distance and 4 + 4 + 4 = 12 in
        // time, so the two totals come from different matrices.
        Assert.Contains("Total Distance: 16", result);
        Assert.Contains("Total Time: 12", result);
    }

    [Fact]
    public async Task VehicleRoutingOpenRoutesPickupsAndWorkingHours()
    {
        // An open route stops at its last visit: D → A → B, without the way back.
        var open = await Solve("solve_vehicle_routing", """
            {"locations":[{"id":"D","isDepot":true},{"id":"A"},{"id":"B"}],"vehicles":[{"id":"V1","capacity":100,"startLocationId":"D"}],
             "distanceMatrix":[[0,5,6],[5,0,5],[6,5,0]],"constraints":{"openRoutes":true},"options":{"timeLimit":1}}
            """);
        // D → A → B costs 5 + 5 = 10; the other open order D → B → A costs 6 + 5 = 11.
        Assert.Contains("Total Distance: 10", open);
        Assert.Contains("Route: D → A → B\n", open.ReplaceLineEndings("\n"));

        // V2 works from D2, and B's pickup comes before A's delivery although A → B is the cheap way round.
        var pickup = await Solve("solve_vehicle_routing", """
            {"locations":[{"id":"D1","isDepot":true},{"id":"D2","isDepot":true},{"id":"A"},{"id":"B"}],
             "vehicles":[{"id":"V1","capacity":100,"startLocationId":"D1","endLocationId":"D1"},{"id":"V2","capacity":100,"startLocationId":"D2","endLocationId":"D2"}],
             "distanceMatrix":[[0,50,50,50],[50,0,1,10],[50,10,0,1],[50,1,10,0]],
             "constraints":{"pickupDeliveryPairs":[{"pickupLocationId":"B","deliveryLocationId":"A"}]},"options":{"timeLimit":1}}
            """);
        // From D2 the order A → B costs 1 + 1 + 1 = 3, but B → A costs 10 + 10 + 10 = 30. The
        // pairing forces the dearer order, which is still far below any route from D1, whose legs
        // to A and B cost 50 each.
        Assert.Contains("Route: D2 → B → A → D2", pickup);

        // A, the first location, opens at 20; the driver starts work at 10: out at 10, wait, back at 25.
        var hours = await Solve("solve_vehicle_routing", """
            {"locations":[{"id":"A","timeWindow":{"earliestTime":20,"latestTime":30}},{"id":"D","isDepot":true}],
             "vehicles":[{"id":"V1","capacity":100,"startLocationId":"D","endLocationId":"D","workingHours":{"earliestTime":10,"latestTime":100}}],
             "distanceMatrix":[[0,5],[5,0]],"options":{"timeLimit":1}}
            """);
        // Duration runs from the start at 10 to the return at 25.
        Assert.Contains("Duration: 15", hours);
    }

    [Fact]
    public async Task VehicleRoutingExplainsAnOverloadedFleet()
    {
        // verboseErrors asks for a diagnosis; demand 20 + 20 against the single capacity of 15 is
        // the cause reported.
        var result = await Solve("solve_vehicle_routing",
            """{"locations":[{"id":"D","isDepot":true},{"id":"A","demand":20},{"id":"B","demand":20}],"vehicles":[{"id":"V1","capacity":15,"startLocationId":"D","endLocationId":"D"}],"distanceMatrix":[[0,10,10],[10,0,20],[10,20,0]],"options":{"verboseErrors":true}}""");

        Assert.Contains("❌ Problem could not be solved", result);
        Assert.Contains("Total demand (40) exceeds total capacity (15)", result);
    }

    [Fact]
    public async Task TspFindsTheShortestTour()
    {
        var result = await Solve("solve_tsp",
            """{"locations":[{"id":"A","isDepot":true},{"id":"B"},{"id":"C"},{"id":"D"}],"distanceMatrix":[[0,1,10,1],[1,0,1,10],[10,1,0,1],[1,10,1,0]]}""");

        // The cycle A-B-C-D uses only the four edges of length 1; any other tour uses an edge of
        // length 10.
        Assert.Contains("Total Distance: 4", result);
        Assert.Matches(@"Route: A → (B → C → D|D → C → B) → A", result);
    }

    [Fact]
    public async Task NetworkFlowsAreComputed()
    {
        var maxFlow = await Solve("solve_max_flow", """
            {"type":"MaxFlow","nodes":[{"id":"s","supply":1},{"id":"a"},{"id":"b"},{"id":"t","supply":-1}],
             "arcs":[{"id":"sa","fromNodeId":"s","toNodeId":"a","capacity":4},{"id":"sb","fromNodeId":"s","toNodeId":"b","capacity":2},
                     {"id":"ab","fromNodeId":"a","toNodeId":"b","capacity":2},{"id":"at","fromNodeId":"a","toNodeId":"t","capacity":3},{"id":"bt","fromNodeId":"b","toNodeId":"t","capacity":5}]}
            """);
        // The two arcs leaving s carry 4 + 2 = 6, and the flow reaches this bound: a sends 3 to t
        // and 1 to b, and b sends 3 to t.
        Assert.Contains("Maximum Flow: 6", maxFlow);

        var minCost = await Solve("solve_min_cost_flow", """
            {"type":"MinCostFlow","nodes":[{"id":"s","supply":5},{"id":"m"},{"id":"t","supply":-5}],
             "arcs":[{"id":"direct","fromNodeId":"s","toNodeId":"t","capacity":3,"unitCost":4},{"id":"sm","fromNodeId":"s","toNodeId":"m","capacity":10,"unitCost":1},{"id":"mt","fromNodeId":"m","toNodeId":"t","capacity":10,"unitCost":2}]}
            """);
        // Going through m costs 1 + 2 = 3 per unit against 4 on the direct arc, and its capacity
        // 10 takes all 5 units: 5 × 3 = 15.
        Assert.Contains("Total Cost: 15.00", minCost);
        Assert.Contains("sm: 5", minCost);
    }

    [Fact]
    public async Task PolygonPackingPlacesEveryCopy()
    {
        var result = await Solve("solve_polygon_packing", await Sample("PolygonPacking"));

        Assert.Matches("Status: (Optimal|Feasible)", result);
        Assert.Contains("Polygon Placements (5 items)", result);
    }

    [Fact]
    public async Task NoFitPolygonsKeepSquaresApart()
    {
        var result = await Solve("solve_polygon_packing",
            """{"polygon":[[0,0],[1,0],[1,1],[0,1]],"count":2,"allowedRotations":[0],"collisionMethod":"NoFitPolygon","timeLimit":5,"numWorkers":1}""");

        // Two unit squares without rotation need a box of side 2.
        Assert.Contains("Box Size: 2.0000", result);
        var positions = Regex.Matches(result, @"Position: \(([\d.]+), ([\d.]+)\)")
            .Select(m => (X: double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), Y: double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture))).ToArray();
        Assert.Equal(2, positions.Length);
        // Two unit squares do not overlap when their positions differ by at least 1 on some axis;
        // 0.9999 allows for rounding in the printed values.
        Assert.True(Math.Abs(positions[0].X - positions[1].X) >= 0.9999 || Math.Abs(positions[0].Y - positions[1].Y) >= 0.9999, result);

        // With no rotations given, the default rotation 0 is used.
        Assert.Contains("Box Size: 2.0000", await Solve("solve_polygon_packing",
            """{"polygon":[[0,0],[1,0],[1,1],[0,1]],"count":2,"allowedRotations":null,"collisionMethod":"NoFitPolygon","timeLimit":5,"numWorkers":1}"""));
    }

    [Fact]
    public async Task AxisSeparatedPackingKeepsOffCentreSquaresApart()
    {
        // The square lies in [0, 1]²; turned 180° about the origin it lies in [-1, 0]².
        var result = await Solve("solve_polygon_packing",
            """{"polygon":[[0,0],[1,0],[1,1],[0,1]],"count":2,"allowedRotations":[0,180],"collisionMethod":"TruePolygon","timeLimit":5,"numWorkers":1}""");

        var squares = Regex.Matches(result, @"Position: \((-?[\d.]+), (-?[\d.]+)\), Rotation: (\d+)°").Select(m =>
        {
            var (x, y) = (double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
            // A 180° copy reports the same position but covers the square one unit below and left
            // of it. Shifting it by −1 on both axes gives the lower-left corner, so the same
            // separation test applies to both rotations.
            return m.Groups[3].Value == "180" ? (X: x - 1, Y: y - 1) : (X: x, Y: y);
        }).ToArray();
        Assert.Equal(2, squares.Length);
        Assert.True(Math.Abs(squares[0].X - squares[1].X) >= 0.9999 || Math.Abs(squares[0].Y - squares[1].Y) >= 0.9999, result);
    }

    [Fact]
    public async Task PolygonPacker2DWritesTheCsv()
    {
        var path = Path.Combine(Path.GetTempPath(), $"packer-{Guid.NewGuid():N}.csv");
        var result = await Solve("solve_polygon_packer2_d", JsonSerializer.Serialize(new
        {
            polygon = new[] { new[] { 0.0, 0 }, new[] { 1.0, 0 }, new[] { 1.0, 1 }, new[] { 0.0, 1 } },
            startN = 1, maxN = 3, allowedRotations = new[] { 0 }, useDynamicTimeAllocation = false,
            timeLimitPerN = 2, smallNTimeMultiplier = 1, outputPath = path
        }));

        // startN 1 to maxN 3 gives three instances, N = 1, 2 and 3.
        Assert.Contains("Solved: 3", result);
        var csv = File.ReadAllLines(path);
        File.Delete(path);
        Assert.Equal("id,x,y,deg", csv[0]);
        // Ids are the three-digit N plus a copy index, so the rows number 1 + 2 + 3 = 6.
        Assert.Equal(new[] { "001_0", "002_0", "002_1", "003_0", "003_1", "003_2" }, csv.Skip(1).Select(line => line.Split(',')[0]));
    }

    [Fact]
    public async Task ShapleyValuesByEnumerationAndByMonteCarlo()
    {
        const string game = """{"players":["A","B","C"],"coalitionValues":{"A":10,"B":20,"C":30,"A,B":40,"A,C":50,"B,C":60,"A,B,C":90}""";

        var exact = await Solve("compute_shapley_values", game + "}", "game");
        Assert.Contains("Method: ExactEnumeration", exact);
        // A's marginal contributions over the six orders are 10, 10, 20, 30, 20 and 30, averaging
        // 20. The three values add up to v(A,B,C) = 90.
        Assert.Contains("A: 20.0000", exact);
        Assert.Contains("B: 30.0000", exact);
        Assert.Contains("C: 40.0000", exact);

        var sampled = await Solve("compute_shapley_values", game + """, "method": "MonteCarlo", "monteCarloSamples": 4000, "randomSeed": 7}""", "game");
        Assert.Contains("Method: MonteCarlo", sampled);
        Assert.Contains("95% Confidence Intervals", sampled);
        // With a fixed seed and 4000 samples, the estimate for A must land within 1.5 of the exact
        // value of 20.
        var a = double.Parse(Regex.Match(sampled, @"  A: ([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(a, 18.5, 21.5);
    }

    [Fact]
    public async Task LargeGamesAreSampledOrRefusedWithoutEnumeratingThem()
    {
        // Twenty players share 100 only together.
        var players = Enumerable.Range(1, 20).Select(i => $"P{i}").ToArray();
        // Only the grand coalition is listed; 20! orders cannot be enumerated, so sampling 200 of
        // them must finish within the 60-second wait.
        var game = JsonSerializer.Serialize(new { players, coalitionValues = new Dictionary<string, double> { [string.Join(",", players)] = 100 }, method = "MonteCarlo", monteCarloSamples = 200 });
        var sampled = await Solve("compute_shapley_values", game, "game").WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Contains("Players: 20", sampled);
        Assert.Contains("Method: MonteCarlo", sampled);

        // 12! = 479,001,600 orders exceed what the tool will enumerate, and it refuses instead of
        // trying.
        var twelve = JsonSerializer.Serialize(new { players = players.Take(12), method = "ExactEnumeration" });
        Assert.Contains("Too many players (12) to enumerate every order", await Solve("compute_shapley_values", twelve, "game").WaitAsync(TimeSpan.FromSeconds(60)));
    }

    [Fact]
    public async Task BanzhafIndexCountsSwingVotes()
    {
        // Quota 3 of weights 2, 1, 1: A swings in all three winning coalitions, B and C in one each.
        var result = await Solve("compute_banzhaf_index", """{"players":["A","B","C"],"weights":{"A":2,"B":1,"C":1},"quota":3}""", "request");

        Assert.Contains("Total Swing Votes: 5", result);
        // A has 3 of the 5 swings, 3 / 5 = 60 %; B has 1 / 5 = 20 %.
        Assert.Contains("A: 60.00 % (swings: 3)", result);
        Assert.Contains("B: 20.00 % (swings: 1)", result);
    }

    [Fact]
    public async Task LpAndQpToolsSolveAnalyseAndValidate()
    {
        var lp = await server.CallAsync("create_sample_problem", new() { ["problemType"] = "ProductionPlanning" });
        var qp = await server.CallAsync("create_sample_qp_problem", new() { ["problemType"] = "DiagonalPortfolioOptimization" });

        // The LP sample comes from create_sample_problem, so solve, analyse and validate all see
        // the same generated problem.
        var solved = await Solve("solve_lp", lp);
        Assert.Contains("Objective Value: 160.000000", solved);
        Assert.Contains("x1 = 40.000000", solved);
        Assert.Contains("Variables: 2", await Solve("analyze_lp", lp));
        Assert.Contains("No critical issues found", await Solve("validate_lp_problem", lp));
        Assert.Contains("Objective Value: 8.000000", await Solve("solve_qp", """
            {"variables":[{"name":"x","upperBound":10},{"name":"y","upperBound":10}],
             "objective":{"type":"Maximize","coefficients":{"x":1,"y":2},"quadraticCoefficients":{"x":0.5,"y":1.5}},
             "constraints":[{"name":"cap","coefficients":{"x":1,"y":1},"operator":"LessThanOrEqual","rightHandSide":4}]}
            """));
        Assert.Contains("Variables: 4", await Solve("analyze_qp", qp));
        Assert.Contains("No critical issues found", await Solve("validate_qp_problem", qp));
        // Two variables sharing the name x are reported by name.
        Assert.Contains("Duplicate variable name: x", await Solve("validate_qp_problem", """
            {"variables":[{"name":"x"},{"name":"x"}],"objective":{"quadraticCoefficients":{"x":1}}}
            """));
    }

    [Fact]
    public async Task MipWithOnlyATimeLimitIsStillSolvedAsAMip()
    {
        var result = await Solve("solve_lp", """
            {"variables":[{"name":"x","type":"Integer","upperBound":100},{"name":"y","type":"Integer","upperBound":100},{"name":"b","type":"Binary","upperBound":1}],
             "objective":{"type":"Maximize","coefficients":{"x":5,"y":4,"b":3}},
             "constraints":[{"name":"c1","coefficients":{"x":6,"y":4},"operator":"LessThanOrEqual","rightHandSide":24},{"name":"c2","coefficients":{"x":1,"y":2},"operator":"LessThanOrEqual","rightHandSide":6},
                            {"name":"c3","coefficients":{"x":1,"b":1},"operator":"LessThanOrEqual","rightHandSide":3.5}],
             "options":{"timeLimit":10}}
            """);
        // The LP relaxation reaches 22.5 at x = 3, y = 1.5, b = 0.5. The integer optimum 21 comes
        // from x = 2, y = 2, b = 1, so 21 shows that the integer types were kept when only a time
        // limit was set.
        Assert.Contains("Objective Value: 21.000000", result);
    }

    [Fact]
    public async Task InvalidAndInfeasibleLpsGetTheToolsMessages()
    {
        // An empty variable list and an objective naming an undeclared variable are both reported
        // in one validation.
        var invalid = await Solve("validate_lp_problem", """{"variables":[],"objective":{"type":"Maximize","coefficients":{"x":1}},"constraints":[]}""");
        Assert.Contains("No variables defined", invalid);
        Assert.Contains("Objective references undefined variable: x", invalid);

        // The constraints x ≤ 1 and x ≥ 2 cannot both hold.
        var infeasible = await Solve("solve_lp", """
            {"variables":[{"name":"x","lowerBound":0,"upperBound":10}],"objective":{"type":"Maximize","coefficients":{"x":1}},
             "constraints":[{"name":"a","coefficients":{"x":1},"operator":"LessThanOrEqual","rightHandSide":1},{"name":"b","coefficients":{"x":1},"operator":"GreaterThanOrEqual","rightHandSide":2}]}
            """);
        Assert.Contains("Status: Infeasible", infeasible);
    }
}
