namespace Drabedex.Core;

public sealed class Customer
{
    public long Id { get; set; }
    public long BusinessId { get; set; }
    public string Name { get; set; } = "";
    public string Gstin { get; set; } = "";
    /// <summary>
    /// Held apart from the GSTIN, so a customer with no GSTIN still has a state.
    /// </summary>
    public string StateCode { get; set; } = "";
    /// <summary>
    /// Only asks whether a GSTIN is present, not whether it is valid. Any non-empty text, even
    /// spaces, counts.
    /// </summary>
    public bool Registered => Gstin.Length > 0;
    public string BillAddress { get; set; } = "";
    public string ShipAddress { get; set; } = "";       // blank = same as billing
    public string ShipStateCode { get; set; } = "";      // blank = same as the bill-to state
    public string Contact { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public int TermsDays { get; set; }
    public bool Archived { get; set; }
}

public sealed class Item
{
    public long Id { get; set; }
    public long BusinessId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Hsn { get; set; } = "";   // HSN or SAC code
    public string Unit { get; set; } = "NOS";  // UQC code
    public bool Service { get; set; }
    public decimal Price { get; set; }
    // The rate of tax, as a percentage.
    public decimal Rate { get; set; }
    // How the tax on it is worked out.
    public TaxKind Kind { get; set; }
    // GST compensation cess: a percentage of the line and a fixed charge per unit, and a line may have either,
    // both or neither.
    public decimal CessPct { get; set; }
    public decimal CessPerUnit { get; set; }
    public bool Archived { get; set; }
}
