/*
 * Builds six hand-filled RGMProblem instances for different industries and offers three ways to
 * reach them: calling a Create method directly, letting GetRandomSample pick one, or looking one
 * up through GetAllSamples, which maps a string key to a description and a generator delegate.
 * GetSampleTutorial returns explanatory text for the same six keys, so the key strings in both
 * methods must stay in step. Every Create call builds its objects from scratch, so the class keeps
 * no shared state and its methods need no call order. Each problem pairs a product list with a
 * square cannibalization matrix that follows that list by position, competitor prices keyed by
 * SKU, constraints and a target KPI.
 */
using LP.Models;

namespace LP.Samples;

/// <summary>
/// Diverse RGM sample data generator for multiple industries and use cases
/// </summary>
public static class RGMSampleGenerator
{
    /// <summary>
    /// Wine Portfolio Optimization - Real data from Power BI analysis
    /// Norwegian wine market with Spanish, German, USA, and Chilean wines
    /// </summary>
    public static RGMProblem CreateWinePortfolioSample()
    {
        // Five products, so the matrix below is 5×5 with a zero diagonal. The matrix carries no
        // SKU labels, and its only link to products is position: row and column i refer to
        // Products[i]. Adding, removing or reordering a product therefore needs the same change to
        // both rows and columns. Total CurrentVolume across the five wines is 559,655, which is
        // above the 500,000 Svakvin limit. Keeping 85% of that total gives about 475,707, so the
        // category limit and the retention floor leave a band between them.
        var problem = new RGMProblem
        {
            Products = new List<RGMProduct>
            {
                new RGMProduct
                {
                    // In every wine entry the liters attribute is exactly three times
                    // CurrentVolume (141,738 × 3 = 425,214), and CurrentPrice lies between
                    // MinPrice and MaxPrice. Attributes is typed Dictionary<string, object>, so
                    // the values are boxed: alcohol and revenue as double, liters as int, country
                    // and producer as string. A reader must cast each value back to that exact
                    // type. If the 0.15 MaxPriceIncrease is measured from CurrentPrice, 450 can
                    // rise only to 517.5, which is a tighter bound than MaxPrice 550.
                    SKU = "3420106",
                    Name = "San Alejandro Spanish Wine",
                    CurrentPrice = 450.0,
                    MinPrice = 400.0,
                    MaxPrice = 550.0,
                    CurrentVolume = 141738,
                    Margin = 0.35,
                    PriceElasticity = -1.8, // Moderately elastic - price sensitive
                    Category = "Svakvin",
                    Attributes = new Dictionary<string, object>
                    {
                        ["country"] = "Spain",
                        ["producer"] = "Bod. San Alejandro",
                        ["alcohol"] = 13.5,
                        ["liters"] = 425214,
                        ["revenue"] = 63767926.2
                    }
                },
                new RGMProduct
                {
                    SKU = "5660506",
                    Name = "Arcus USA Wine",
                    CurrentPrice = 450.0,
                    MinPrice = 380.0,
                    MaxPrice = 520.0,
                    CurrentVolume = 117689,
                    Margin = 0.30,
                    PriceElasticity = -1.5, // Less elastic - US market premium
                    Category = "Svakvin",
                    Attributes = new Dictionary<string, object>
                    {
                        ["country"] = "USA",
                        ["producer"] = "Arcus",
                        ["alcohol"] = 12.0,
                        ["liters"] = 353067,
                        ["revenue"] = 52948281.1
                    }
                },
                new RGMProduct
                {
                    SKU = "1752106",
                    Name = "Wongraven German Wine",
                    CurrentPrice = 502.5,
                    MinPrice = 450.0,
                    MaxPrice = 600.0,
                    CurrentVolume = 104425,
                    Margin = 0.40,
                    PriceElasticity = -1.3, // Least elastic - premium German wine
                    Category = "Svakvin",
                    Attributes = new Dictionary<string, object>
                    {
                        ["country"] = "Germany",
                        ["producer"] = "Wongraven Wines",
                        ["alcohol"] = 12.0,
                        ["liters"] = 313275,
                        ["revenue"] = 52463027.5
                    }
                },
                new RGMProduct
                {
                    SKU = "4118306",
                    Name = "Viña Maipo Chilean Wine A",
                    CurrentPrice = 372.3,
                    MinPrice = 320.0,
                    MaxPrice = 450.0,
                    CurrentVolume = 101005,
                    Margin = 0.25,
                    PriceElasticity = -2.0, // Most elastic - price sensitive Chilean market
                    Category = "Svakvin",
                    Attributes = new Dictionary<string, object>
                    {
                        ["country"] = "Chile",
                        ["producer"] = "Viña Maipo",
                        ["alcohol"] = 11.0,
                        ["liters"] = 303015,
                        ["revenue"] = 37587379.5
                    }
                },
                new RGMProduct
                {
                    SKU = "4010806",
                    Name = "Viña Maipo Chilean Wine B", 
                    CurrentPrice = 362.0,
                    MinPrice = 300.0,
                    MaxPrice = 440.0,
                    CurrentVolume = 94798,
                    Margin = 0.28,
                    PriceElasticity = -1.9, // High elasticity - adjacent to A
                    Category = "Svakvin",
                    Attributes = new Dictionary<string, object>
                    {
                        ["country"] = "Chile",
                        ["producer"] = "Viña Maipo",
                        ["alcohol"] = 11.0,
                        ["liters"] = 284394,
                        ["revenue"] = 34306290.2
                    }
                }
            },
            
            CannibalizationMatrix = new double[,]
            {
                //  3420106  5660506  1752106  4118306  4010806
                {   0.00,   -0.12,   -0.10,  -0.05,  -0.05 }, // Spanish wine
                {  -0.15,    0.00,   -0.08,  -0.08,  -0.08 }, // USA wine  
                {  -0.10,   -0.08,    0.00,  -0.06,  -0.06 }, // German wine
                {  -0.05,   -0.08,   -0.06,   0.00,  -0.25 }, // Chilean A
                {  -0.05,   -0.08,   -0.06,  -0.25,   0.00 }  // Chilean B
            },
            
            CompetitorPrices = new Dictionary<string, double>
            {
                ["3420106"] = 440.0, // Spanish competitor
                ["5660506"] = 460.0, // USA competitor  
                ["1752106"] = 520.0, // German competitor
                ["4118306"] = 380.0, // Chilean competitor A
                ["4010806"] = 370.0  // Chilean competitor B
            },
            
            Constraints = new RGMConstraints
            {
                MinMargin = 0.20,        // 20% minimum margin
                MaxPriceIncrease = 0.15,  // 15% max price increase
                MinVolumeRetention = 0.85, // Keep 85% volume
                CategoryLimits = new Dictionary<string, double>
                {
                    ["Svakvin"] = 500000.0 // Category volume limit
                }
            },
            
            TargetKPI = RGMObjective.Profit
        };
        
        // The wine matrix is not symmetric. Entry [0,1] is -0.12 while [1,0] is -0.15, so the
        // values differ by direction and it matters which index the reader treats as the affected
        // product. The two Chilean wines share the largest value, -0.25, in both directions.
        // CompetitorPrices reuses the SKU strings from Products as keys, so a SKU change must be
        // made in both places, or a lookup for the changed SKU will not find its competitor price.
        return problem;
    }
    
    /// <summary>
    /// Retail Store Multi-Category Optimization - Coffee, Tea, and Snacks
    /// Complex cross-category effects in retail environment
    /// </summary>
    public static RGMProblem CreateRetailCategorySample()
    {
        // Four products across three categories. Each category has its own CategoryLimits entry,
        // keyed by the same string as RGMProduct.Category. Current totals sit under every limit:
        // coffee 5,000 + 12,000 = 17,000 of 20,000, tea 3,000 of 5,000 and snacks 8,000 of 10,000.
        // Unlike the wine sample, the target is Revenue, and the matrix mixes negative entries
        // among the beverages with positive entries in the cookies row and column.
        var problem = new RGMProblem
        {
            Products = new List<RGMProduct>
            {
                new RGMProduct
                {
                    // The margins in this sample (0.45, 0.35, 0.50, 0.60) all clear the 0.30
                    // MinMargin set below. Attribute values here mix bool and int, whereas the
                    // wine sample stores doubles and strings, so code reading Attributes cannot
                    // assume one value type. Capping the increase at 10% from 15.99 gives about
                    // 17.59, which is under MaxPrice 19.99 but above the 16.99 competitor price
                    // for this SKU.
                    SKU = "COFFEE_001",
                    Name = "Premium Coffee Beans",
                    CurrentPrice = 15.99,
                    MinPrice = 12.99,
                    MaxPrice = 19.99,
                    CurrentVolume = 5000,
                    Margin = 0.45,
                    PriceElasticity = -1.2, // Premium product, less elastic
                    Category = "Coffee",
                    Attributes = new Dictionary<string, object>
                    {
                        ["brand"] = "Premium Roast",
                        ["organic"] = true,
                        ["weight_oz"] = 12
                    }
                },
                new RGMProduct
                {
                    SKU = "COFFEE_002", 
                    Name = "Standard Coffee Beans",
                    CurrentPrice = 8.99,
                    MinPrice = 6.99,
                    MaxPrice = 11.99,
                    CurrentVolume = 12000,
                    Margin = 0.35,
                    PriceElasticity = -1.8, // Standard product, more elastic
                    Category = "Coffee",
                    Attributes = new Dictionary<string, object>
                    {
                        ["brand"] = "Daily Brew",
                        ["organic"] = false,
                        ["weight_oz"] = 12
                    }
                },
                new RGMProduct
                {
                    SKU = "TEA_001",
                    Name = "Premium Green Tea",
                    CurrentPrice = 12.99,
                    MinPrice = 9.99,
                    MaxPrice = 16.99,
                    CurrentVolume = 3000,
                    Margin = 0.50,
                    PriceElasticity = -1.0, // Premium tea, least elastic
                    Category = "Tea",
                    Attributes = new Dictionary<string, object>
                    {
                        ["type"] = "Green Tea",
                        ["organic"] = true,
                        ["bags"] = 20
                    }
                },
                new RGMProduct
                {
                    SKU = "SNACK_001",
                    Name = "Artisan Cookies",
                    CurrentPrice = 6.99,
                    MinPrice = 4.99,
                    MaxPrice = 8.99,
                    CurrentVolume = 8000,
                    Margin = 0.60,
                    PriceElasticity = -2.2, // Snack, most elastic
                    Category = "Snacks",
                    Attributes = new Dictionary<string, object>
                    {
                        ["type"] = "Chocolate Chip",
                        ["weight_oz"] = 8,
                        ["handmade"] = true
                    }
                }
            },
            
            // Retail cross-category effects - beverages compete, snacks complement
            CannibalizationMatrix = new double[,]
            {
                //  Coffee1  Coffee2   Tea    Snack
                {   0.00,   -0.30,  -0.10,   0.05 }, // Premium coffee
                {  -0.20,    0.00,  -0.15,   0.08 }, // Standard coffee  
                {  -0.10,   -0.15,   0.00,   0.12 }, // Green tea
                {   0.05,    0.08,   0.12,   0.00 }  // Cookies (complementary)
            },
            
            CompetitorPrices = new Dictionary<string, double>
            {
                ["COFFEE_001"] = 16.99, // Starbucks-like premium
                ["COFFEE_002"] = 7.99,  // Folgers-like standard
                ["TEA_001"] = 13.99,    // Premium tea brand
                ["SNACK_001"] = 6.49    // Keebler-like cookies
            },
            
            Constraints = new RGMConstraints
            {
                MinMargin = 0.30,        // 30% minimum margin
                MaxPriceIncrease = 0.10,  // 10% max price increase  
                MinVolumeRetention = 0.90, // Keep 90% volume
                CategoryLimits = new Dictionary<string, double>
                {
                    ["Coffee"] = 20000.0,  // Limited coffee space
                    ["Tea"] = 5000.0,      // Limited tea space
                    ["Snacks"] = 10000.0   // Snack shelf space
                }
            },
            
            TargetKPI = RGMObjective.Revenue // Focus on revenue for retail
        };
        
        // The retail matrix is symmetric except for the two coffee entries: [0,1] is -0.30 and
        // [1,0] is -0.20. The cookies row and column hold the only positive values, and they
        // mirror each other (0.05, 0.08, 0.12). The beverage-to-beverage entries are all negative.
        return problem;
    }
    
    /// <summary>
    /// Technology Product Line - Smartphones, Tablets, and Accessories
    /// Digital products with strong brand loyalty and competitive dynamics
    /// </summary>
    public static RGMProblem CreateTechProductSample()
    {
        // This sample targets MarketShare. Smartphone volumes total 50,000 + 120,000 = 170,000
        // against a 200,000 limit, tablets 30,000 of 40,000 and accessories 80,000 of 100,000. The
        // 0.15 MinMargin sits below the lowest product margin, 0.20 on PHONE_STD, so that product
        // has the least room above the floor.
        var problem = new RGMProblem
        {
            Products = new List<RGMProduct>
            {
                new RGMProduct
                {
                    // An 8% cap from 999 gives 1,078.92, which stays below both MaxPrice 1,199 and
                    // the 1,099 competitor price. Attribute keys differ from product to product
                    // (storage_gb here, screen_inches on the tablet), so no single key is present
                    // in every entry. Reading one with the dictionary indexer throws
                    // KeyNotFoundException for a product that lacks it.
                    SKU = "PHONE_PRO",
                    Name = "Smartphone Pro",
                    CurrentPrice = 999.0,
                    MinPrice = 899.0,
                    MaxPrice = 1199.0,
                    CurrentVolume = 50000,
                    Margin = 0.25,
                    PriceElasticity = -1.5, // Premium phone, less elastic
                    Category = "Smartphones",
                    Attributes = new Dictionary<string, object>
                    {
                        ["storage_gb"] = 256,
                        ["premium"] = true,
                        ["5g"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "PHONE_STD",
                    Name = "Smartphone Standard", 
                    CurrentPrice = 599.0,
                    MinPrice = 499.0,
                    MaxPrice = 699.0,
                    CurrentVolume = 120000,
                    Margin = 0.20,
                    PriceElasticity = -2.0, // Standard phone, more elastic
                    Category = "Smartphones",
                    Attributes = new Dictionary<string, object>
                    {
                        ["storage_gb"] = 128,
                        ["premium"] = false,
                        ["5g"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "TABLET_001",
                    Name = "Premium Tablet",
                    CurrentPrice = 799.0,
                    MinPrice = 699.0,
                    MaxPrice = 899.0,
                    CurrentVolume = 30000,
                    Margin = 0.30,
                    PriceElasticity = -1.3, // Premium tablet
                    Category = "Tablets",
                    Attributes = new Dictionary<string, object>
                    {
                        ["screen_inches"] = 12.9,
                        ["cellular"] = true,
                        ["stylus_included"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "ACCESSORY_001",
                    Name = "Wireless Earbuds",
                    CurrentPrice = 199.0,
                    MinPrice = 149.0,
                    MaxPrice = 249.0,
                    CurrentVolume = 80000,
                    Margin = 0.55,
                    PriceElasticity = -1.8, // Accessory, price sensitive
                    Category = "Accessories",
                    Attributes = new Dictionary<string, object>
                    {
                        ["noise_canceling"] = true,
                        ["battery_hours"] = 24,
                        ["wireless_charging"] = true
                    }
                }
            },
            
            // Tech ecosystem - accessories complement devices
            CannibalizationMatrix = new double[,]
            {
                //  Phone_Pro Phone_Std Tablet  Earbuds
                {   0.00,    -0.15,   -0.05,    0.20 }, // Premium phone
                {  -0.10,     0.00,   -0.08,    0.15 }, // Standard phone
                {  -0.05,    -0.08,    0.00,    0.10 }, // Tablet
                {   0.20,     0.15,    0.10,    0.00 }  // Accessories (complementary)
            },
            
            CompetitorPrices = new Dictionary<string, double>
            {
                ["PHONE_PRO"] = 1099.0,   // Premium competitor
                ["PHONE_STD"] = 649.0,    // Mid-range competitor
                ["TABLET_001"] = 829.0,   // Tablet competitor
                ["ACCESSORY_001"] = 179.0 // Accessory competitor
            },
            
            Constraints = new RGMConstraints
            {
                MinMargin = 0.15,        // 15% minimum margin
                MaxPriceIncrease = 0.08,  // 8% max price increase
                MinVolumeRetention = 0.88, // Keep 88% volume  
                CategoryLimits = new Dictionary<string, double>
                {
                    ["Smartphones"] = 200000.0,
                    ["Tablets"] = 40000.0,
                    ["Accessories"] = 100000.0
                }
            },
            
            TargetKPI = RGMObjective.MarketShare // Focus on market share in tech
        };
        
        // The tech matrix is symmetric except for the phone pair, -0.15 at [0,1] against -0.10 at
        // [1,0]. The earbuds row and column are positive and mirror each other (0.20, 0.15, 0.10),
        // and all entries between devices are negative. ACCESSORY_001 is the only product here
        // whose competitor price (179) is below its CurrentPrice (199).
        return problem;
    }
    
    /// <summary>
    /// Automotive Service Packages - Different service levels and offerings
    /// Service industry with seasonal demand and bundling effects
    /// </summary>
    public static RGMProblem CreateAutomotiveSample()
    {
        // This is the only sample whose matrix has no negative entries, and the matrix is fully
        // symmetric. Maintenance volumes total 2,000 + 1,500 = 3,500 of 4,000, Safety is 800 of
        // 1,000 and Cosmetic is 400 of 500. The 0.40 MinMargin is below every product margin; the
        // lowest is 0.45 on BRAKE_SERVICE.
        var problem = new RGMProblem
        {
            Products = new List<RGMProduct>
            {
                new RGMProduct
                {
                    // If the 12% cap is taken from CurrentPrice, 79.99 can reach about 89.59,
                    // short of MaxPrice 99.99, while MinPrice 59.99 allows a drop of 20. Attribute
                    // values in this sample are mostly bools, apart from warranty_months, which is
                    // stored as an int.
                    SKU = "OIL_CHANGE",
                    Name = "Premium Oil Change Service",
                    CurrentPrice = 79.99,
                    MinPrice = 59.99,
                    MaxPrice = 99.99,
                    CurrentVolume = 2000,
                    Margin = 0.65,
                    PriceElasticity = -1.4, // Regular service, price sensitive
                    Category = "Maintenance",
                    Attributes = new Dictionary<string, object>
                    {
                        ["synthetic_oil"] = true,
                        ["filter_included"] = true,
                        ["inspection"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "TIRE_ROTATION",
                    Name = "Tire Rotation & Balance",
                    CurrentPrice = 49.99,
                    MinPrice = 39.99,
                    MaxPrice = 69.99,
                    CurrentVolume = 1500,
                    Margin = 0.70,
                    PriceElasticity = -1.1, // Essential service, less elastic
                    Category = "Maintenance",
                    Attributes = new Dictionary<string, object>
                    {
                        ["balance_included"] = true,
                        ["alignment_check"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "BRAKE_SERVICE",
                    Name = "Brake Inspection & Service",
                    CurrentPrice = 149.99,
                    MinPrice = 119.99,
                    MaxPrice = 199.99,
                    CurrentVolume = 800,
                    Margin = 0.45,
                    PriceElasticity = -0.9, // Safety service, least elastic
                    Category = "Safety",
                    Attributes = new Dictionary<string, object>
                    {
                        ["safety_critical"] = true,
                        ["warranty_months"] = 12
                    }
                },
                new RGMProduct
                {
                    SKU = "DETAIL_PACKAGE",
                    Name = "Complete Detail Package",
                    CurrentPrice = 199.99,
                    MinPrice = 149.99,
                    MaxPrice = 279.99,
                    CurrentVolume = 400,
                    Margin = 0.75,
                    PriceElasticity = -2.5, // Luxury service, very elastic
                    Category = "Cosmetic",
                    Attributes = new Dictionary<string, object>
                    {
                        ["interior_exterior"] = true,
                        ["paint_protection"] = true,
                        ["premium_service"] = true
                    }
                }
            },
            
            // Service bundling effects - services often purchased together
            CannibalizationMatrix = new double[,]
            {
                //  Oil_Change Tire_Rot  Brake  Detail
                {   0.00,     0.25,    0.15,   0.05 }, // Oil change
                {   0.25,     0.00,    0.20,   0.08 }, // Tire rotation  
                {   0.15,     0.20,    0.00,   0.02 }, // Brake service
                {   0.05,     0.08,    0.02,   0.00 }  // Detail package
            },
            
            CompetitorPrices = new Dictionary<string, double>
            {
                ["OIL_CHANGE"] = 69.99,    // Quick lube competitor
                ["TIRE_ROTATION"] = 44.99, // Tire shop competitor
                ["BRAKE_SERVICE"] = 139.99, // Brake shop competitor  
                ["DETAIL_PACKAGE"] = 189.99  // Detail shop competitor
            },
            
            Constraints = new RGMConstraints
            {
                MinMargin = 0.40,        // 40% minimum margin
                MaxPriceIncrease = 0.12,  // 12% max price increase
                MinVolumeRetention = 0.85, // Keep 85% volume
                CategoryLimits = new Dictionary<string, double>
                {
                    ["Maintenance"] = 4000.0, // Service capacity limit
                    ["Safety"] = 1000.0,       // Safety service limit
                    ["Cosmetic"] = 500.0       // Cosmetic service limit
                }
            },
            
            TargetKPI = RGMObjective.Profit // Focus on profitability
        };
        
        // Every competitor price in this sample is below its product's CurrentPrice: 69.99 against
        // 79.99, 44.99 against 49.99, 139.99 against 149.99 and 189.99 against 199.99.
        return problem;
    }
    
    /// <summary>
    /// Gaming and Entertainment - Video games, DLC, and subscription services
    /// Digital entertainment with platform effects and network dynamics
    /// </summary>
    public static RGMProblem CreateGamingSample()
    {
        // This is the only sample that targets WeightedMultiObjective. Its 0.05 MaxPriceIncrease
        // is the tightest and its 0.92 MinVolumeRetention the highest of the six samples. The 0.70
        // MinMargin is below every product margin; the lowest is 0.75 on SUBSCRIPTION. Current
        // volumes sit under each category limit: 100,000 of 120,000, 40,000 of 60,000, 50,000 of
        // 80,000 and 75,000 of 100,000.
        var problem = new RGMProblem
        {
            Products = new List<RGMProduct>
            {
                new RGMProduct
                {
                    // A 5% cap from 59.99 gives about 62.99, below MaxPrice 69.99. MinPrice 39.99
                    // is roughly two thirds of the current price. The competitor price for this
                    // SKU equals CurrentPrice exactly.
                    SKU = "GAME_AAA",
                    Name = "Premium Adventure Game",
                    CurrentPrice = 59.99,
                    MinPrice = 39.99,
                    MaxPrice = 69.99,
                    CurrentVolume = 100000,
                    Margin = 0.80,
                    PriceElasticity = -1.6, // AAA game, moderately elastic
                    Category = "Premium Games",
                    Attributes = new Dictionary<string, object>
                    {
                        ["metacritic_score"] = 92,
                        ["multiplayer"] = true,
                        ["dlc_available"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "DLC_EXPANSION",
                    Name = "Story Expansion Pack",
                    CurrentPrice = 19.99,
                    MinPrice = 14.99,
                    MaxPrice = 24.99,
                    CurrentVolume = 40000,
                    Margin = 0.90,
                    PriceElasticity = -1.2, // DLC, less elastic
                    Category = "DLC",
                    Attributes = new Dictionary<string, object>
                    {
                        ["hours_content"] = 15,
                        ["requires_base_game"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "SUBSCRIPTION",
                    Name = "Gaming Subscription Monthly",
                    CurrentPrice = 14.99,
                    MinPrice = 9.99,
                    MaxPrice = 19.99,
                    CurrentVolume = 50000,
                    Margin = 0.75,
                    PriceElasticity = -2.1, // Subscription, price sensitive
                    Category = "Subscription",
                    Attributes = new Dictionary<string, object>
                    {
                        ["games_included"] = 100,
                        ["cloud_gaming"] = true,
                        ["monthly_recurring"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "COSMETICS",
                    Name = "Character Skin Pack",
                    CurrentPrice = 9.99,
                    MinPrice = 4.99,
                    MaxPrice = 14.99,
                    CurrentVolume = 75000,
                    Margin = 0.95,
                    PriceElasticity = -2.8, // Cosmetic, very elastic
                    Category = "Cosmetics",
                    Attributes = new Dictionary<string, object>
                    {
                        ["exclusive_limited"] = true,
                        ["cosmetic_only"] = true
                    }
                }
            },
            
            // Digital entertainment ecosystem
            CannibalizationMatrix = new double[,]
            {
                //  AAA_Game  DLC   Subscription Cosmetics
                {   0.00,    0.40,    -0.10,      0.15 }, // Base game
                {   0.30,    0.00,    -0.05,      0.20 }, // DLC expansion
                {  -0.15,   -0.08,    0.00,      -0.25 }, // Subscription
                {   0.10,    0.15,    -0.20,      0.00 }  // Cosmetics
            },
            
            CompetitorPrices = new Dictionary<string, double>
            {
                ["GAME_AAA"] = 59.99,      // Standard AAA pricing
                ["DLC_EXPANSION"] = 17.99, // Competitor DLC
                ["SUBSCRIPTION"] = 12.99,  // Netflix-style competitor
                ["COSMETICS"] = 8.99       // Cosmetic competitor
            },
            
            Constraints = new RGMConstraints
            {
                MinMargin = 0.70,        // 70% minimum margin for digital
                MaxPriceIncrease = 0.05,  // 5% max price increase
                MinVolumeRetention = 0.92, // Keep 92% volume (digital sticky)
                CategoryLimits = new Dictionary<string, double>
                {
                    ["Premium Games"] = 120000.0,
                    ["DLC"] = 60000.0,
                    ["Subscription"] = 80000.0,
                    ["Cosmetics"] = 100000.0
                }
            },
            
            TargetKPI = RGMObjective.WeightedMultiObjective // Multi-objective for entertainment
        };
        
        // The gaming matrix is asymmetric in several pairs, for example 0.40 at [0,1] against 0.30
        // at [1,0], and -0.25 at [2,3] against -0.20 at [3,2]. The subscription row and column are
        // negative throughout. The entries among base game, DLC and cosmetics are all positive.
        return problem;
    }
    
    /// <summary>
    /// Education Platform - Course packages and subscription tiers
    /// Online education with bundling and progressive access models
    /// </summary>
    public static RGMProblem CreateEducationSample()
    {
        // This sample spans the widest price range: a 2,999.99 enterprise license sold at volume
        // 200, against a 49.99 subscription at 8,000. Each category limit is above current volume
        // (5,000 of 8,000, 2,000 of 3,000, 8,000 of 12,000, 200 of 300). The 0.70 MinMargin is
        // below the lowest product margin, 0.75 on ENTERPRISE_LICENSE. The target is Revenue, as
        // in the retail sample.
        var problem = new RGMProblem
        {
            Products = new List<RGMProduct>
            {
                new RGMProduct
                {
                    // An 8% cap from 99.99 gives about 107.99, which is under MaxPrice 129.99 but
                    // above the 89.99 competitor price. For ENTERPRISE_LICENSE the same cap gives
                    // about 3,239.99, still below that SKU's 3,299.99 competitor price.
                    SKU = "COURSE_BASIC",
                    Name = "Basic Programming Course",
                    CurrentPrice = 99.99,
                    MinPrice = 79.99,
                    MaxPrice = 129.99,
                    CurrentVolume = 5000,
                    Margin = 0.85,
                    PriceElasticity = -1.7, // Course, price sensitive
                    Category = "Individual Courses",
                    Attributes = new Dictionary<string, object>
                    {
                        ["duration_weeks"] = 8,
                        ["certificate"] = true,
                        ["beginner_level"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "COURSE_ADVANCED",
                    Name = "Advanced Data Science Track",
                    CurrentPrice = 299.99,
                    MinPrice = 249.99,
                    MaxPrice = 399.99,
                    CurrentVolume = 2000,
                    Margin = 0.88,
                    PriceElasticity = -1.3, // Advanced course, less elastic
                    Category = "Professional Tracks",
                    Attributes = new Dictionary<string, object>
                    {
                        ["duration_weeks"] = 24,
                        ["industry_certification"] = true,
                        ["job_placement_support"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "SUBSCRIPTION_MONTHLY",
                    Name = "All-Access Monthly Subscription",
                    CurrentPrice = 49.99,
                    MinPrice = 39.99,
                    MaxPrice = 64.99,
                    CurrentVolume = 8000,
                    Margin = 0.80,
                    PriceElasticity = -2.2, // Subscription, very elastic
                    Category = "Subscriptions",
                    Attributes = new Dictionary<string, object>
                    {
                        ["unlimited_access"] = true,
                        ["new_content_monthly"] = true,
                        ["community_access"] = true
                    }
                },
                new RGMProduct
                {
                    SKU = "ENTERPRISE_LICENSE",
                    Name = "Corporate Training License",
                    CurrentPrice = 2999.99,
                    MinPrice = 2499.99,
                    MaxPrice = 3999.99,
                    CurrentVolume = 200,
                    Margin = 0.75,
                    PriceElasticity = -0.8, // Enterprise, least elastic
                    Category = "Enterprise",
                    Attributes = new Dictionary<string, object>
                    {
                        ["seats_included"] = 50,
                        ["custom_content"] = true,
                        ["dedicated_support"] = true
                    }
                }
            },
            
            // Educational platform progression and substitution
            CannibalizationMatrix = new double[,]
            {
                //  Basic  Advanced  Subscription Enterprise
                {   0.00,   0.30,    -0.40,       0.05 }, // Basic course
                {   0.25,   0.00,    -0.20,       0.10 }, // Advanced track
                {  -0.50,  -0.35,     0.00,      -0.15 }, // Subscription
                {   0.02,   0.08,    -0.10,       0.00 }  // Enterprise (separate market)
            },
            
            CompetitorPrices = new Dictionary<string, double>
            {
                ["COURSE_BASIC"] = 89.99,      // Udemy-like pricing
                ["COURSE_ADVANCED"] = 279.99,  // Advanced course competitor
                ["SUBSCRIPTION_MONTHLY"] = 44.99, // Coursera-style
                ["ENTERPRISE_LICENSE"] = 3299.99  // Enterprise training competitor
            },
            
            Constraints = new RGMConstraints
            {
                MinMargin = 0.70,        // 70% minimum margin
                MaxPriceIncrease = 0.08,  // 8% max price increase
                MinVolumeRetention = 0.88, // Keep 88% volume
                CategoryLimits = new Dictionary<string, double>
                {
                    ["Individual Courses"] = 8000.0,
                    ["Professional Tracks"] = 3000.0,
                    ["Subscriptions"] = 12000.0,
                    ["Enterprise"] = 300.0
                }
            },
            
            TargetKPI = RGMObjective.Revenue // Focus on revenue for education platform
        };
        
        // The education matrix is asymmetric: [0,2] is -0.40 against [2,0] at -0.50, and [1,2] is
        // -0.20 against [2,1] at -0.35. As in the gaming sample, the subscription row and column
        // are negative throughout, while the basic and advanced course entries between each other
        // are positive.
        return problem;
    }
    
    /// <summary>
    /// Generate random sample for testing variety
    /// </summary>
    public static RGMProblem GetRandomSample()
    {
        // A new Random is created on each call and seeded by the runtime, so the chosen sample is
        // not reproducible from run to run. Tests that need a fixed problem should call a Create
        // method directly.
        var random = new Random();
        // Next(6) returns an integer from 0 to 5 inclusive, one per Create method, each with equal
        // probability.
        var sampleIndex = random.Next(6);
        
        // The index-to-sample mapping here is kept separately from GetAllSamples. Adding a seventh
        // sample needs both a larger bound in the Next call above and a new arm here, or the new
        // sample will never be picked.
        return sampleIndex switch
        {
            0 => CreateWinePortfolioSample(),
            1 => CreateRetailCategorySample(), 
            2 => CreateTechProductSample(),
            3 => CreateAutomotiveSample(),
            4 => CreateGamingSample(),
            5 => CreateEducationSample(),
            _ => CreateWinePortfolioSample()
        };
    }
    
    /// <summary>
    /// Get all available samples with descriptions
    /// </summary>
    public static Dictionary<string, (string description, Func<RGMProblem> generator)> GetAllSamples()
    {
        // A new dictionary is built on every call. Its values are method groups converted to
        // Func<RGMProblem>, so no problem is created until a caller invokes the generator, and
        // each invocation returns a fresh problem. The tuple element names description and
        // generator come from the declared return type, not from this expression.
        return new Dictionary<string, (string, Func<RGMProblem>)>
        {
            // These six keys are exactly the strings GetSampleTutorial switches on. Renaming one
            // here without the other sends that key to the tutorial's not-found text. Each
            // description begins with an emoji character that is part of the string itself.
            ["wine_portfolio"] = ("🍷 Norwegian Wine Portfolio - Real Power BI data optimization with elasticity and cannibalization", CreateWinePortfolioSample),
            ["retail_category"] = ("🛒 Retail Category Management - Coffee, tea, and snacks with cross-category effects", CreateRetailCategorySample),
            ["tech_products"] = ("📱 Technology Product Portfolio - Smartphones, tablets, and accessories with competitive response", CreateTechProductSample),
            ["automotive_services"] = ("🚗 Automotive Parts & Services - Service bundling optimization with seasonal demand", CreateAutomotiveSample),
            ["gaming_content"] = ("🎮 Gaming & Entertainment - Digital content pricing with network effects and DLC", CreateGamingSample),
            ["education_platform"] = ("📚 Educational Content & Software - Subscription model optimization with customer lifetime value", CreateEducationSample)
        };
    }
    
    /// <summary>
    /// Get learning points for each sample
    /// </summary>
    public static string GetSampleTutorial(string sampleKey)
    {
        // The switch uses exact, case-sensitive string equality. A key with different casing, an
        // unknown key or null reaches the discard arm, which returns a message listing the valid
        // keys instead of throwing. Each tutorial is a verbatim literal, so it starts with a line
        // break and keeps the source's line breaks and indentation. The figures quoted in the
        // text, such as elasticities and matrix values, are typed in separately and do not follow
        // changes made to the Create methods.
        return sampleKey switch
        {
            "wine_portfolio" => @"
🍷 WINE PORTFOLIO OPTIMIZATION TUTORIAL

BUSINESS CONTEXT:
This sample is based on real Norwegian wine sales data from Power BI analysis.
The portfolio consists of 5 wines from different countries with varying price elasticities.

KEY LEARNING POINTS:
1. Price Elasticity Modeling:
   - German wine (-1.3): Less elastic, premium positioning opportunity
   - Chilean wines (-2.0, -1.9): Highly elastic, price sensitive
   - Spanish wine (-1.8): Balanced elasticity for volume leadership

2. Cannibalization Effects:
   - Chilean wines have high internal cannibalization (-25%)
   - Cross-country substitution effects (-12% to -15%)
   - Coordination needed for Chilean product pricing

3. Business Constraints:
   - Minimum 20% margin requirement
   - Maximum 15% price increase limit
   - Minimum 85% volume retention target

EXPECTED OPTIMIZATION OUTCOMES:
- German wine: Price increase opportunity due to low elasticity
- Spanish wine: Volume defense strategy
- Chilean wines: Coordinated pricing to minimize cannibalization
- Portfolio rebalancing: Mathematically optimal allocation

RGM TOOLS USED:
- create_cannibalization_matrix: Model cross-product effects
- create_elasticity_constraint: Price-volume relationships
- optimize_rgm: Multi-objective profit optimization
",
            "retail_category" => @"
🛒 RETAIL CATEGORY MANAGEMENT TUTORIAL

BUSINESS CONTEXT:
Coffee shop or specialty retailer optimizing across beverage and snack categories.
Focus on complementary products and cross-selling opportunities.

KEY LEARNING POINTS:
1. Complementary Products:
   - Coffee and snacks show positive cross-effects (+0.05 to +0.12)
   - Tea and snacks have strongest complement relationship (+0.12)
   - Premium vs standard coffee cannibalization (-0.3)

2. Category Strategy:
   - Premium products: Lower elasticity, margin focus
   - Standard products: Higher elasticity, volume focus
   - Snacks: High margin opportunity with beverage bundles

3. Cross-Category Optimization:
   - Bundle pricing opportunities
   - Category volume limits
   - Margin requirements by category

EXPECTED OPTIMIZATION OUTCOMES:
- Bundle pricing for beverages + snacks
- Premium product margin expansion
- Category mix optimization for maximum revenue

RGM TOOLS USED:
- Cross-category cannibalization modeling
- Revenue optimization objective
- Category volume constraints
",
            "tech_products" => @"
📱 TECHNOLOGY PRODUCT PORTFOLIO TUTORIAL

BUSINESS CONTEXT:
Technology company optimizing smartphone, tablet, and accessory pricing.
Focus on ecosystem effects and competitive response modeling.

KEY LEARNING POINTS:
1. Ecosystem Strategy:
   - Accessories complement all devices (+0.10 to +0.20)
   - Phone models cannibalize each other (-0.10 to -0.15)
   - Tablet occupies separate usage category

2. Premium vs Standard Positioning:
   - Pro model: Lower elasticity (-1.5), margin focus
   - Standard model: Higher elasticity (-2.0), volume driver
   - Accessories: High margin, ecosystem lock-in

3. Competitive Intelligence:
   - Competitor price monitoring
   - Market share optimization objective
   - Response modeling constraints

EXPECTED OPTIMIZATION OUTCOMES:
- Ecosystem pricing strategy
- Market share defense vs competitors
- Accessory revenue optimization

RGM TOOLS USED:
- Competitive price constraints
- Market share optimization
- Cross-product complement modeling
",
            "automotive_services" => @"
🚗 AUTOMOTIVE SERVICES OPTIMIZATION TUTORIAL

BUSINESS CONTEXT:
Auto service center optimizing maintenance, safety, and cosmetic services.
Focus on service bundling and customer lifecycle value.

KEY LEARNING POINTS:
1. Service Bundling Strategy:
   - Maintenance services complement each other (+0.15 to +0.25)
   - Safety services have lower elasticity (critical nature)
   - Cosmetic services are discretionary (high elasticity)

2. Service Categories:
   - Maintenance: Regular recurring revenue
   - Safety: Price-insensitive but infrequent
   - Cosmetic: High margin but elastic demand

3. Customer Lifecycle:
   - Bundle opportunities during visits
   - Cross-selling from maintenance to premium services
   - Seasonal demand patterns

EXPECTED OPTIMIZATION OUTCOMES:
- Service bundle pricing strategy
- Premium service revenue growth
- Customer lifetime value optimization

RGM TOOLS USED:
- Service complement modeling
- Category-based constraints
- Profit optimization with high margins
",
            "gaming_content" => @"
🎮 GAMING & ENTERTAINMENT OPTIMIZATION TUTORIAL

BUSINESS CONTEXT:
Gaming company optimizing base game, DLC, subscription, and cosmetic pricing.
Focus on digital content economics and player monetization.

KEY LEARNING POINTS:
1. Digital Content Strategy:
   - Base game drives DLC sales (+0.40 effect)
   - Subscription cannibalizes individual purchases
   - Cosmetics complement game ownership

2. Player Monetization:
   - High margins on digital content (80-95%)
   - Network effects in multiplayer content
   - Lifecycle monetization strategy

3. Content Ecosystem:
   - Free-to-play vs premium models
   - DLC as incremental revenue
   - Subscription vs transaction models

EXPECTED OPTIMIZATION OUTCOMES:
- Balanced subscription vs purchase strategy
- DLC pricing optimization
- Cosmetic revenue maximization

RGM TOOLS USED:
- Multi-objective optimization
- Digital content complement modeling
- Player lifecycle value optimization
",
            "education_platform" => @"
📚 EDUCATION PLATFORM OPTIMIZATION TUTORIAL

BUSINESS CONTEXT:
Online education platform optimizing individual courses, professional tracks,
subscriptions, and enterprise licenses.

KEY LEARNING POINTS:
1. Content Progression Strategy:
   - Basic courses lead to advanced tracks (+0.30)
   - Subscription cannibalizes individual purchases
   - Enterprise market operates independently

2. Customer Segmentation:
   - Individual learners: Price sensitive
   - Professional development: Value focused
   - Enterprise: Relationship and volume based

3. Subscription Economics:
   - Recurring revenue vs one-time purchases
   - Content access vs ownership models
   - Customer lifetime value optimization

EXPECTED OPTIMIZATION OUTCOMES:
- Subscription vs purchase balance
- Course progression pricing
- Enterprise value optimization

RGM TOOLS USED:
- Customer lifetime value modeling
- Subscription cannibalization effects
- Multi-tier pricing optimization
",
            _ => "Sample tutorial not found. Available samples: wine_portfolio, retail_category, tech_products, automotive_services, gaming_content, education_platform"
        };
    }
}
