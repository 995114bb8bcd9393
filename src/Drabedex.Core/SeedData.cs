/*
 * Fills a new database through the Db seeding calls, in this order: state codes with territory and
 * domestic flags, quantity units, percentage tax rates, and named threshold settings. Every entry
 * carries a date from which it applies and, for rates and thresholds, a description. The key
 * constants are the names the thresholds are stored under, so code that reads a threshold back
 * must use the same strings.
 */
namespace Drabedex.Core;

/// <summary>
/// What we fill a new database with: states, units, tax rates and thresholds.
/// </summary>
public static class Seed
{
    /// <summary>
    /// Each key is passed as the name to SeedThreshold in Fill, and each is used exactly once.
    /// </summary>
    public const string EinvoiceTurnover = "einvoice_turnover";
    public const string HsnTurnover = "hsn_turnover";
    public const string HsnDigitsSmall = "hsn_digits_small";
    public const string HsnDigitsLarge = "hsn_digits_large";
    public const string B2cDetailsValue = "b2c_details_value";
    public const string B2cLargeInterState = "b2c_large_interstate";
    public const string NumberMaxLength = "doc_number_max_length";

    /// <summary>
    /// Two-digit state codes are listed with flags for union territory and for domestic. Code 25 is
    /// the only entry whose domestic flag is false.
    /// </summary>
    private static readonly (string Code, string Name, bool Territory, bool Domestic)[] States =
    [
        ("01","Jammu and Kashmir",false,true), ("02","Himachal Pradesh",false,true),
        ("03","Punjab",false,true), ("04","Chandigarh",true,true),
        ("05","Uttarakhand",false,true), ("06","Haryana",false,true),
        ("07","Delhi",false,true), ("08","Rajasthan",false,true),
        ("09","Uttar Pradesh",false,true), ("10","Bihar",false,true),
        ("11","Sikkim",false,true), ("12","Arunachal Pradesh",false,true),
        ("13","Nagaland",false,true), ("14","Manipur",false,true),
        ("15","Mizoram",false,true), ("16","Tripura",false,true),
        ("17","Meghalaya",false,true), ("18","Assam",false,true),
        ("19","West Bengal",false,true), ("20","Jharkhand",false,true),
        ("21","Odisha",false,true), ("22","Chhattisgarh",false,true),
        ("23","Madhya Pradesh",false,true), ("24","Gujarat",false,true),
        ("25","Daman and Diu (before the 2020 merger)",true,false),
        ("26","Dadra and Nagar Haveli and Daman and Diu",true,true),
        ("27","Maharashtra",false,true), ("29","Karnataka",false,true),
        ("30","Goa",false,true), ("31","Lakshadweep",true,true),
        ("32","Kerala",false,true), ("33","Tamil Nadu",false,true),
        ("34","Puducherry",false,true), ("35","Andaman and Nicobar Islands",true,true),
        ("36","Telangana",false,true), ("37","Andhra Pradesh",false,true),
        ("38","Ladakh",true,true), ("97","Other Territory",true,true),
    ];

    // Units of quantity as "CODE|Name".
    private static readonly string[] Units =
    [
        "BAG|Bags", "BAL|Bale", "BDL|Bundles", "BKL|Buckles", "BOU|Billion of units",
        "BOX|Box", "BTL|Bottles", "BUN|Bunches", "CAN|Cans", "CBM|Cubic meters",
        "CCM|Cubic centimeters", "CMS|Centimeters", "CTN|Cartons", "DOZ|Dozens",
        "DRM|Drums", "GGK|Great gross", "GMS|Grammes", "GRS|Gross",
        "GYD|Gross yards", "KGS|Kilograms", "KLR|Kilolitre", "KME|Kilometre",
        "LTR|Litres", "MLT|Millilitre", "MTR|Meters", "MTS|Metric ton",
        "NOS|Numbers", "OTH|Others", "PAC|Packs", "PCS|Pieces", "PRS|Pairs",
        "QTL|Quintal", "ROL|Rolls", "SET|Sets", "SQF|Square feet",
        "SQM|Square meters", "SQY|Square yards", "TBS|Tablets", "TGM|Ten gross",
        "THD|Thousands", "TON|Tonnes", "TUB|Tubes", "UGS|US gallons", "UNT|Units",
        "YDS|Yards",
    ];

    /// <summary>
    /// The seed starts at 1 July 2017; the demerit rate applies from 22 September 2025.
    /// </summary>
    public static void Fill(Db db)
    {
        // States, units, every rate except the 40 percent one, and the first two thresholds all
        // start at epoch; gst20 is used only by the 40 percent rate.
        DateOnly epoch = new(2017, 7, 1), gst20 = new(2025, 9, 22);

        foreach (var s in States)
            db.SeedState(s.Code, s.Name, s.Territory, s.Domestic, epoch);
        // Each entry is a three-letter code, a bar and then the name, so [..3] takes the code and
        // [4..] skips the bar; for example, "KGS|Kilograms" gives KGS and Kilograms.
        foreach (string u in Units)
            db.SeedUnit(u[..3], u[4..]);

        // Rates are percentages. The 12 and 28 percent slabs keep the epoch start, and only their
        // descriptions warn about later changes.
        db.SeedRate(0m, epoch, "Nil");
        db.SeedRate(0.25m, epoch, "Special rate (for example rough diamonds)");
        db.SeedRate(1.5m, epoch, "Special rate (for example cut and polished diamonds)");
        db.SeedRate(3m, epoch, "Special rate (for example gold and jewellery)");
        db.SeedRate(5m, epoch, "Merit rate");
        db.SeedRate(12m, epoch, "Older slab; since 22 September 2025 only a few goods such as bricks. Check before using");
        db.SeedRate(18m, epoch, "Standard rate");
        db.SeedRate(28m, epoch, "Older slab; largely replaced on 22 September 2025. Check before using");
        db.SeedRate(40m, gst20, "Demerit rate");

        // Threshold values are passed as strings. For example, Numbering.Problem checks a pattern
        // against a maxLength such as this 16: "INV/{FY}/" with four digits at seq 9999 gives
        // INV/24-25/9999, which is 14 characters and so fits.
        db.SeedThreshold(NumberMaxLength, "16", epoch,
            "Longest document number allowed. CGST Rules 46(b), 49(b), 50(b), 53, 55.");
        db.SeedThreshold(B2cDetailsValue, "50000", epoch,
            "An invoice to an unregistered buyer of this value or more must carry the buyer's name, address and state. CGST Rule 46(e).");
        // The HSN turnover and the two digit counts share one start date, so they take effect
        // together.
        db.SeedThreshold(HsnTurnover, "50000000", new(2021, 4, 1),
            "Turnover above which six-digit HSN codes are required. Notification 78/2020-Central Tax.");
        db.SeedThreshold(HsnDigitsSmall, "4", new(2021, 4, 1),
            "HSN digits at or below that turnover (optional on invoices to unregistered buyers).");
        db.SeedThreshold(HsnDigitsLarge, "6", new(2021, 4, 1),
            "HSN digits above that turnover.");
        // Uses the same turnover figure as the HSN threshold, but has its own key and start date,
        // so either can change without touching the other.
        db.SeedThreshold(EinvoiceTurnover, "50000000", new(2023, 8, 1),
            "Turnover in any year since 2017-18 above which e-invoicing is compulsory. Notification 10/2023-Central Tax.");
        // Has the latest start date of the thresholds, and its note marks the figure as
        // unverified.
        db.SeedThreshold(B2cLargeInterState, "100000", new(2024, 8, 1),
            "Inter-state invoices to unregistered buyers above this value are listed one by one in the sales register. NOT VERIFIED against the official text; check with your accountant.");
    }
}
