/*
 * Builds fixed demonstration models for the LP and QP tools. The two public entry points, exposed
 * as MCP tools through their attributes, map an enum value to one of seven private factory
 * methods. Each factory returns a newly built LpProblem or QpProblem, so a caller can change what
 * it gets without affecting later calls. Variables, objective coefficients and constraint rows
 * refer to each other only by matching name strings, so renaming a variable means updating every
 * dictionary key that uses it. The LP samples choose GLOP and the QP samples choose PDLP in their
 * solver options, and all seven ask for duals.
 */
using LP.Models;
using LP.Tools;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace LP.Samples;

/// <summary>
/// Generator for sample linear programming problems for demonstration
/// Like a cookbook with proven recipes for optimization problems
/// </summary>
[McpServerToolType]
public static class SampleProblemGenerator
{
    /// <summary>
    /// Create a sample linear programming problem
    /// Provides learning examples for different problem types
    /// </summary>
    [McpServerTool]
    [Description("Create a sample linear programming problem for demonstration purposes. Useful for learning and testing.")]
    public static LpProblem CreateSampleProblem(
        [Description("Type of sample problem to create")] SampleProblemType problemType = SampleProblemType.ProductionPlanning)
    {
        // Any value without its own arm, including an integer cast to SampleProblemType that names
        // no member, falls back to the production planning model, which is also what callers get
        // when they pass no argument.
        return problemType switch
        {
            SampleProblemType.ProductionPlanning => CreateProductionPlanningProblem(),
            SampleProblemType.DietOptimization => CreateDietOptimizationProblem(),
            SampleProblemType.TransportationProblem => CreateTransportationProblem(),
            SampleProblemType.PortfolioOptimization => CreatePortfolioOptimizationProblem(),
            _ => CreateProductionPlanningProblem()
        };
    }

    /// <summary>
    /// Create a sample quadratic programming problem
    /// Provides examples with quadratic objectives and constraints
    /// </summary>
    [McpServerTool]
    [Description("Create a sample quadratic programming problem for demonstration. Includes diagonal risk models and portfolio optimization examples.")]
    public static QpProblem CreateSampleQpProblem(
        [Description("Type of sample QP problem to create")] SampleQpProblemType problemType = SampleQpProblemType.DiagonalPortfolioOptimization)
    {
        // Unmatched values, including undefined integers cast to the enum, fall back to the
        // diagonal portfolio model, the same one the parameter default selects.
        return problemType switch
        {
            SampleQpProblemType.DiagonalPortfolioOptimization => CreateDiagonalPortfolioProblem(),
            SampleQpProblemType.QuadraticCostMinimization => CreateQuadraticCostProblem(),
            SampleQpProblemType.RiskMinimization => CreateRiskMinimizationProblem(),
            _ => CreateDiagonalPortfolioProblem()
        };
    }

    /// <summary>
    /// A two-variable product mix whose optimum can be checked by hand: maximizing 3·x1 + 2·x2, the
    /// corners of the feasible region are (0,0), (50,0), (0,40) and (40,20), scoring 0, 150, 80 and
    /// 160, so the expected answer is x1 = 40, x2 = 20 with objective 160.
    /// </summary>
    private static LpProblem CreateProductionPlanningProblem()
    {
        // The 1e9 upper bounds never bind, because Material alone caps x1 at 50 and Labor alone
        // caps x2 at 40, so only the two constraint rows shape the answer.
        return new LpProblem
        {
            Variables = new[]
            {
                new Variable { Name = "x1", LowerBound = 0, UpperBound = 1000000000, Type = VariableType.Continuous },
                new Variable { Name = "x2", LowerBound = 0, UpperBound = 1000000000, Type = VariableType.Continuous }
            },
            Objective = new Objective
            {
                Type = ObjectiveType.Maximize,
                Coefficients = new Dictionary<string, double>
                {
                    ["x1"] = 3,
                    ["x2"] = 2
                }
            },
            Constraints = new[]
            {
                new LpConstraint
                {
                    // At the optimum both rows are tight (2·40 + 20 = 100 and 40 + 2·20 = 80);
                    // solving 2y1 + y2 = 3 and y1 + 2y2 = 2 gives shadow prices of 4/3 for
                    // Material and 1/3 for Labor, which the computed duals should match up to the
                    // solver's sign convention.
                    Name = "Material",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["x1"] = 2,
                        ["x2"] = 1
                    },
                    Operator = ConstraintOperator.LessThanOrEqual,
                    RightHandSide = 100
                },
                new LpConstraint
                {
                    Name = "Labor",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["x1"] = 1,
                        ["x2"] = 2
                    },
                    Operator = ConstraintOperator.LessThanOrEqual,
                    RightHandSide = 80
                }
            },
            Options = new SolverOptions
            {
                Solver = "GLOP",
                ComputeDuals = true
            }
        };
    }

    /// <summary>
    /// Diet model: choose non-negative amounts of six foods at least cost while meeting calorie and
    /// protein floors; every coefficient dictionary keys on the same six names as the Variables
    /// array.
    /// </summary>
    private static LpProblem CreateDietOptimizationProblem()
    {
        // Bread gives the most calories per unit of cost (400 for 2.0), so five units of bread
        // alone reach 2000 calories at cost 10 and bring 60 protein; valuing each calorie at 0.005
        // prices every other food at or below its cost (yogurt 0.75 against 1.0), which proves 10
        // is optimal.
        return new LpProblem
        {
            Variables = new[]
            {
                new Variable { Name = "bread", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous },
                new Variable { Name = "milk", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous },
                new Variable { Name = "cheese", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous },
                new Variable { Name = "potato", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous },
                new Variable { Name = "fish", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous },
                new Variable { Name = "yogurt", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous }
            },
            Objective = new Objective
            {
                Type = ObjectiveType.Minimize,
                Coefficients = new Dictionary<string, double>
                {
                    ["bread"] = 2.0,
                    ["milk"] = 3.5,
                    ["cheese"] = 8.0,
                    ["potato"] = 1.5,
                    ["fish"] = 11.0,
                    ["yogurt"] = 1.0
                }
            },
            Constraints = new[]
            {
                new LpConstraint
                {
                    // At the all-bread optimum protein exceeds its floor by 5, so the Protein row
                    // is slack with a zero dual, and Calories carries the whole dual value of
                    // 0.005 per calorie.
                    Name = "Calories",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["bread"] = 400, ["milk"] = 150, ["cheese"] = 300,
                        ["potato"] = 70, ["fish"] = 200, ["yogurt"] = 150
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 2000 // minimum calories
                },
                new LpConstraint
                {
                    Name = "Protein",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["bread"] = 12, ["milk"] = 8, ["cheese"] = 25,
                        ["potato"] = 2, ["fish"] = 40, ["yogurt"] = 10
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 55 // minimum protein
                }
            },
            Options = new SolverOptions
            {
                Solver = "GLOP",
                ComputeDuals = true
            }
        };
    }

    /// <summary>
    /// A balanced two-source, two-destination transport model: xij is the amount shipped from
    /// source i to destination j, and the objective holds the per-unit cost of each route.
    /// </summary>
    private static LpProblem CreateTransportationProblem()
    {
        // Every row is an equality, so the model is feasible only while total supply (320 + 270)
        // equals total demand (200 + 390), both 590; changing one side without the other makes it
        // infeasible.
        return new LpProblem
        {
            Variables = new[]
            {
                new Variable { Name = "x11", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous },
                new Variable { Name = "x12", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous },
                new Variable { Name = "x21", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous },
                new Variable { Name = "x22", LowerBound = 0, UpperBound = 1000000, Type = VariableType.Continuous }
            },
            Objective = new Objective
            {
                Type = ObjectiveType.Minimize,
                Coefficients = new Dictionary<string, double>
                {
                    ["x11"] = 8, ["x12"] = 6, ["x21"] = 10, ["x22"] = 9
                }
            },
            Constraints = new[]
            {
                new LpConstraint
                {
                    // The four equalities leave one free quantity: with x11 = t the rows force x12
                    // = 320 − t, x21 = 200 − t and x22 = 70 + t, so cost is 4550 + t and the
                    // optimum is t = 0, shipping 320, 200 and 70 on the other routes for 4550. Any
                    // one of the four rows follows from the other three.
                    Name = "Supply1",
                    Coefficients = new Dictionary<string, double> { ["x11"] = 1, ["x12"] = 1 },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 320
                },
                new LpConstraint
                {
                    Name = "Supply2",
                    Coefficients = new Dictionary<string, double> { ["x21"] = 1, ["x22"] = 1 },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 270
                },
                new LpConstraint
                {
                    Name = "Demand1",
                    Coefficients = new Dictionary<string, double> { ["x11"] = 1, ["x21"] = 1 },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 200
                },
                new LpConstraint
                {
                    Name = "Demand2",
                    Coefficients = new Dictionary<string, double> { ["x12"] = 1, ["x22"] = 1 },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 390
                }
            },
            Options = new SolverOptions
            {
                Solver = "GLOP",
                ComputeDuals = true
            }
        };
    }

    /// <summary>
    /// Create portfolio optimization sample problem
    /// Like investment planning for your retirement savings
    /// </summary>
    private static LpProblem CreatePortfolioOptimizationProblem()
    {
        // Stocks return the most but their variable bound caps them at 0.8, and MinBonds reserves
        // 0.2, so the optimum is stocks 0.8, bonds 0.2, cash 0, with return 0.096 + 0.010 = 0.106.
        // This is the only LP sample that also sets a time limit, a gap tolerance and presolve.
        return new LpProblem
        {
            Variables = new[]
            {
                new Variable { Name = "stocks", LowerBound = 0, UpperBound = 0.8, Type = VariableType.Continuous },
                new Variable { Name = "bonds", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous },
                new Variable { Name = "cash", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous }
            },
            Objective = new Objective
            {
                Type = ObjectiveType.Maximize,
                Coefficients = new Dictionary<string, double>
                {
                    ["stocks"] = 0.12, // 12% expected return
                    ["bonds"] = 0.05,  // 5% expected return
                    ["cash"] = 0.02    // 2% expected return
                }
            },
            Constraints = new[]
            {
                new LpConstraint
                {
                    // Budget makes the three variables shares of one whole, so the 0.8 and 1.0
                    // upper bounds are fractions rather than amounts.
                    Name = "Budget",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["stocks"] = 1, ["bonds"] = 1, ["cash"] = 1
                    },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 1.0 // 100% allocation
                },
                new LpConstraint
                {
                    Name = "MinBonds",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["bonds"] = 1
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 0.2 // At least 20% bonds for stability
                }
            },
            Options = new SolverOptions
            {
                Solver = "GLOP",
                ComputeDuals = true,
                TimeLimit = 300,
                RelativeGapTolerance = 0.0001,
                Presolve = true
            }
        };
    }

    /// <summary>
    /// Create diagonal portfolio optimization sample problem
    /// Like a more realistic portfolio with individual risk weights assigned to each asset
    /// </summary>
    private static QpProblem CreateDiagonalPortfolioProblem()
    {
        // The linear coefficients are negated returns because the objective minimizes, and
        // minimizing negative return maximizes return. Only one squared term per asset appears in
        // QuadraticCoefficients, so the model carries no cross-asset covariance.
        return new QpProblem
        {
            Variables = new[]
            {
                new Variable { Name = "stocks", LowerBound = 0, UpperBound = 0.8, Type = VariableType.Continuous },
                new Variable { Name = "bonds", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous },
                new Variable { Name = "reits", LowerBound = 0, UpperBound = 0.3, Type = VariableType.Continuous },
                new Variable { Name = "cash", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous }
            },
            Objective = new QuadraticObjective
            {
                Type = ObjectiveType.Minimize,
                Coefficients = new Dictionary<string, double>
                {
                    ["stocks"] = -0.12, // 12% expected return
                    ["bonds"] = -0.05,  // 5% expected return
                    ["reits"] = -0.10,  // 10% expected return
                    ["cash"] = -0.02    // 2% expected return
                },
                // Diagonal matrix - individual risk weights for each asset
                QuadraticCoefficients = new Dictionary<string, double>
                {
                    ["stocks"] = 0.04,  // Stock volatility: 20% (0.2)^2 = 0.04
                    ["bonds"] = 0.01,   // Bond volatility: 10% (0.1)^2 = 0.01
                    ["reits"] = 0.06,   // REIT variance
                    ["cash"] = 0.0001   // Cash volatility: 1% (0.01)^2 = 0.0001
                },
                RiskAversionParameter = 0.5
            },
            Constraints = new[]
            {
                new LpConstraint
                {
                    // MaxRisk holds stocks plus REITs to 0.6, tighter than the 0.8 stock bound, so
                    // the LP portfolio's 0.8-stock answer is infeasible here; together with Budget
                    // it forces at least 0.4 into bonds and cash combined.
                    Name = "Budget",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["stocks"] = 1, ["bonds"] = 1, ["reits"] = 1, ["cash"] = 1
                    },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 1.0
                },
                new LpConstraint
                {
                    Name = "MinBonds",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["bonds"] = 1
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 0.2
                },
                new LpConstraint
                {
                    Name = "MaxRisk",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["stocks"] = 1,
                        ["reits"] = 1
                    },
                    Operator = ConstraintOperator.LessThanOrEqual,
                    RightHandSide = 0.6
                }
            },
            Options = new SolverOptions
            {
                Solver = "PDLP",
                ComputeDuals = true,
                TimeLimit = 300,
                RelativeGapTolerance = 1e-6,
                Presolve = true
            }
        };
    }

    /// <summary>
    /// Create quadratic cost minimization problem
    /// Like manufacturing cost optimization with economies/diseconomies of scale
    /// </summary>
    private static QpProblem CreateQuadraticCostProblem()
    {
        // This is the only sample that sets no UpperBound on its variables. Both linear and both
        // quadratic coefficients are positive, so cost rises as either quantity grows from zero;
        // the Resource floor is therefore tight at the optimum, and the split between x1 and x2
        // depends on their marginal costs.
        return new QpProblem
        {
            Variables = new[]
            {
                new Variable { Name = "x1", LowerBound = 0, Type = VariableType.Continuous }, // Product A quantity
                new Variable { Name = "x2", LowerBound = 0, Type = VariableType.Continuous }  // Product B quantity
            },
            Objective = new QuadraticObjective
            {
                Type = ObjectiveType.Minimize,
                Coefficients = new Dictionary<string, double>
                {
                    ["x1"] = 2, // Linear cost coefficient
                    ["x2"] = 3
                },
                QuadraticCoefficients = new Dictionary<string, double>
                {
                    ["x1"] = 1, // Quadratic cost term (strictly convex) - diseconomies of scale
                    ["x2"] = 2  // Different diseconomies of scale for product B
                }
            },
            Constraints = new[]
            {
                new LpConstraint
                {
                    // This single ≥ row keeps zero production out of the feasible region; without
                    // it the minimum would be x1 = x2 = 0 at zero cost.
                    Name = "Resource",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["x1"] = 1, ["x2"] = 1
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 1.0
                }
            },
            Options = new SolverOptions
            {
                Solver = "PDLP",
                ComputeDuals = true
            }
        };
    }

    /// <summary>
    /// Create risk minimization problem with diagonal covariance
    /// Like portfolio risk minimization with individual risk weights
    /// </summary>
    private static QpProblem CreateRiskMinimizationProblem()
    {
        // Pure variance minimization: the empty linear dictionary leaves only the diagonal
        // quadratic terms, so the objective depends only on how weight is spread over the three
        // assets.
        return new QpProblem
        {
            Variables = new[]
            {
                new Variable { Name = "asset1", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous },
                new Variable { Name = "asset2", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous },
                new Variable { Name = "asset3", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous }
            },
            Objective = new QuadraticObjective
            {
                Type = ObjectiveType.Minimize,
                Coefficients = new Dictionary<string, double>(), // No linear terms for pure risk minimization
                QuadraticCoefficients = new Dictionary<string, double>
                {
                    ["asset1"] = 0.05, // Individual asset variances
                    ["asset2"] = 0.03,
                    ["asset3"] = 0.08
                }
            },
            Constraints = new[]
            {
                new LpConstraint
                {
                    // TotalInvestment makes the weights sum to 1. MinReturn rules out putting
                    // everything in the lowest-variance asset, since all weight in asset2 returns
                    // only 0.06, below 0.075, while an equal split returns (0.08 + 0.06 + 0.12) /
                    // 3 ≈ 0.087 and passes.
                    Name = "TotalInvestment",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["asset1"] = 1, ["asset2"] = 1, ["asset3"] = 1
                    },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 1.0
                },
                new LpConstraint
                {
                    Name = "MinReturn",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["asset1"] = 0.08, ["asset2"] = 0.06, ["asset3"] = 0.12
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 0.075
                }
            },
            Options = new SolverOptions
            {
                Solver = "PDLP",
                ComputeDuals = true
            }
        };
    }
}
