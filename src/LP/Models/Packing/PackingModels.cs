using System;
using System.Collections.Generic;
using System.Linq;

namespace LP.Models.Packing
{
    #region Bin Packing Models
    
    /// <summary>
    /// Bin Packing (1D or multi-dimensional)
    /// </summary>
    public class BinPackingProblem
    {
        /// <summary>
        /// An empty item array is a valid default, so a problem with nothing to pack does not start
        /// out null.
        /// </summary>
        public PackingItem[] Items { get; set; } = Array.Empty<PackingItem>();
        public PackingBin[] Bins { get; set; } = Array.Empty<PackingBin>();
        public PackingObjective Objective { get; set; } = new();
        public PackingConstraints Constraints { get; set; } = new();
        public PackingOptions Options { get; set; } = new();
    }

    public class PackingItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Weight { get; set; }
        public int Volume { get; set; }
        public int[] Dimensions { get; set; } = Array.Empty<int>(); // [width, height, depth]
        public int Value { get; set; }
        public string Category { get; set; } = string.Empty;
        public bool IsFragile { get; set; }
    }

    public class PackingBin
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// This limit is on weight, not volume. Volume has its own VolumeCapacity limit.
        /// </summary>
        public int Capacity { get; set; } // Max weight
        public int VolumeCapacity { get; set; }
        public int[] Dimensions { get; set; } = Array.Empty<int>(); // [width, height, depth]
        /// <summary>
        /// Each bin costs 1 by default, so reducing total cost is the same as reducing the number
        /// of bins used.
        /// </summary>
        public int Cost { get; set; } = 1;
        public string[] AllowedCategories { get; set; } = Array.Empty<string>();
    }

    public class PackingObjective
    {
        public PackingGoal Goal { get; set; }
        public double BinCostWeight { get; set; } = 1.0;
        public double ValueWeight { get; set; } = 1.0;
    }

    public class PackingConstraints
    {
        public bool EnforceWeightLimits { get; set; } = true;
        public bool EnforceVolumeLimits { get; set; } = true;
        public bool EnforceDimensionLimits { get; set; } = true;
        public bool EnforceCategoryRestrictions { get; set; }
        /// <summary>
        /// When this is false, every item must be placed in some bin. When it is true, unplaced
        /// items end up in UnpackedItems.
        /// </summary>
        public bool AllowPartialPacking { get; set; } // Allow items to remain unpacked
    }

    public class PackingOptions
    {
        public PackingStrategy Strategy { get; set; }
        /// <summary>
        /// The limit is in seconds, while PackingSolution reports its solve time in milliseconds.
        /// </summary>
        public double TimeLimit { get; set; } = 60.0; // seconds
        public bool Use3DPacking { get; set; } // Use 3D vs simplified volume-only
    }

    /// <summary>
    /// Packing solution result
    /// </summary>
    public class PackingSolution
    {
        public PackingStatus Status { get; set; }
        public int UsedBins { get; set; }
        public double TotalCost { get; set; }
        public double TotalValue { get; set; }
        public double Utilization { get; set; }
        /// <summary>
        /// BinAssignments and ItemAssignments hold the same placement seen from opposite sides, so
        /// the two maps must agree.
        /// </summary>
        public Dictionary<string, List<string>> BinAssignments { get; set; } = new(); // Bin Id -> Item Ids
        public Dictionary<string, string> ItemAssignments { get; set; } = new(); // Item Id -> Bin Id
        public string[] UnpackedItems { get; set; } = Array.Empty<string>();
        public double SolveTimeMs { get; set; }
        
        /// <summary>
        /// Weight of items in each bin.
        /// </summary>
        public List<int> ItemWeights { get; set; } = new();
        
        /// <summary>
        /// Value of items in each bin.
        /// </summary>
        public List<int> ItemValues { get; set; } = new();
    }

    #endregion
    
    #region 2D Polygon Packing Models (Packing Polygons into Square Box)
    
    /// <summary>
    /// 2D Polygon Packing Problem: Pack N copies of a polygon into the minimum square box.
    /// </summary>
    public class PolygonPackingProblem
    {
        /// <summary>
        /// The polygon shape as a list of [x,y] coordinates (non-convex allowed).
        /// Vertices should be in counter-clockwise order.
        /// </summary>
        public double[][] Polygon { get; set; } = Array.Empty<double[]>();
        
        /// <summary>
        /// Number of polygon copies to pack.
        /// </summary>
        public int Count { get; set; } = 1;
        
        /// <summary>
        /// Allowed rotation angles in degrees (e.g., [0, 90, 180, 270] for orthogonal).
        /// Default [0] allows no rotation.
        /// </summary>
        public double[] AllowedRotations { get; set; } = new double[1] { 0.0 };
        
        /// <summary>
        /// Integer scaling factor for floating-point to int conversion. Default 10,000.
        /// </summary>
        public int ScaleFactor { get; set; } = 10_000;
        
        /// <summary>
        /// Objective: minimize box side or just check feasibility.
        /// </summary>
        public PolygonPackingObjective Objective { get; set; }
        
        /// <summary>
        /// Fixed box size for feasibility check (required if Objective = CheckFeasibility).
        /// </summary>
        public double? FixedBoxSize { get; set; }
        
        /// <summary>
        /// Maximum box size allowed (optional constraint).
        /// </summary>
        public double? MaxBoxSize { get; set; }
        
        /// <summary>
        /// Maximum solve time in seconds.
        /// </summary>
        public double TimeLimit { get; set; } = 60.0;
        
        /// <summary>
        /// Number of parallel search workers.
        /// </summary>
        public int? NumWorkers { get; set; }
        
        /// <summary>
        /// Collision detection method.
        /// </summary>
        public CollisionMethod CollisionMethod { get; set; }
        
        /// <summary>
        /// Enable symmetry breaking for identical polygons.
        /// </summary>
        public bool UseSymmetryBreaking { get; set; } = true;
        
        /// <summary>
        /// Resolution of NFP decomposition.
        /// </summary>
        public int NfpResolution { get; set; } = 100;
        
        /// <summary>
        /// Use full NFP constraints without clique approximation (for validation).
        /// </summary>
        public bool UseFullNfpConstraints { get; set; }
        
        /// <summary>
        /// Optional: Warm-start with placements from previous solution.
        /// </summary>
        public PolygonPlacement[]? SolutionHints { get; set; }
        
        /// <summary>
        /// Optional initial upper bound for box size (helps narrow search).
        /// </summary>
        public double? InitialBoxSizeHint { get; set; }
        
        /// <summary>
        /// Validate changes state as well as checking it: an empty or null rotation list is
        /// replaced by a single 0-degree rotation. All other problems throw. It must run before the
        /// solver reads AllowedRotations.
        /// </summary>
        public void Validate()
        {
            // A polygon needs at least three [x,y] points to enclose any area. The points
            // themselves are not checked here.
            if (Polygon == null || Polygon.Length < 3)
                throw new ArgumentException("Polygon must have at least 3 vertices.", nameof(Polygon));
            
            if (Count <= 0)
                throw new ArgumentOutOfRangeException(nameof(Count), "Count must be positive.");
            
            if (AllowedRotations == null || AllowedRotations.Length == 0)
                AllowedRotations = new double[] { 0.0 };
            
            // A scale of zero or less would collapse or mirror every coordinate once it is
            // converted to integers.
            if (ScaleFactor <= 0)
                throw new ArgumentOutOfRangeException(nameof(ScaleFactor), "ScaleFactor must be positive.");
            
            // Only CheckFeasibility needs a fixed box size. MaxBoxSize and InitialBoxSizeHint are
            // never checked, not even against each other.
            if (Objective == PolygonPackingObjective.CheckFeasibility && !FixedBoxSize.HasValue)
                throw new InvalidOperationException("FixedBoxSize is required when Objective=CheckFeasibility.");
        }
    }
    
    #endregion
}
