using System.Text.Json.Serialization;

namespace Drabedex.Core;

/// <summary>The business's own details, kept as JSON in business.data; the id, logo and signature have columns of their own.</summary>
public sealed class Business
{
    [JsonIgnore] public long Id { get; set; }

    /// <summary>The name the business trades under, or its legal name where it has no other.</summary>
    [JsonIgnore] public string Name => TradeName.Trim().Length > 0 ? TradeName.Trim() : LegalName.Trim();

    public string LegalName { get; set; } = "";
    public string TradeName { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Pin { get; set; } = "";
    public string StateCode { get; set; } = "";
    public string GstType { get; set; } = GstTypes.Regular;
    public string Gstin { get; set; } = "";
    public string Pan { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string BankName { get; set; } = "";
    public string BankAccount { get; set; } = "";
    public string BankIfsc { get; set; } = "";
    public string BankBranch { get; set; } = "";
    public string UpiId { get; set; } = "";

    // Defaults for new documents.
    public string Terms { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Inclusive { get; set; }
    public bool RoundOff { get; set; } = true;

    /// <summary>Turnover above the HSN threshold: six-digit codes are required.</summary>
    public bool LargeTurnover { get; set; }
    public bool EinvoiceRequired { get; set; }
    public bool EinvoiceAsked { get; set; }

    /// <summary>Only a regular registration charges tax.</summary>
    [JsonIgnore] public bool ChargesTax => GstType == GstTypes.Regular;

    [JsonIgnore] public byte[]? Logo { get; set; }
    [JsonIgnore] public byte[]? Signature { get; set; }

    // The invoice style, read by PrintOptions.For.
    public string Template { get; set; } = "classic";
    public string Accent { get; set; } = "#1F3A5F";
    public string Paper { get; set; } = "A4";
    public bool UpiQr { get; set; } = true;
}

/// <summary>A line of a document, as entered and as worked out.</summary>
public sealed class DocLine
{
    public long Id { get; set; }
    public long? ItemId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Hsn { get; set; } = "";
    public string Unit { get; set; } = "";
    public decimal Qty { get; set; } = 1;
    public decimal Price { get; set; }
    public DiscKind DiscKind { get; set; }
    public decimal Disc { get; set; }
    public decimal Rate { get; set; }
    public TaxKind Kind { get; set; }
    public decimal CessPct { get; set; }
    public decimal CessPerUnit { get; set; }
    public bool IsShipping { get; set; }

    // Worked out by Doc.Recompute.
    public decimal Gross { get; set; }
    public decimal LineDisc { get; set; }
    public decimal InvDisc { get; set; }
    public decimal ShipShare { get; set; }
    public decimal Taxable { get; set; }
    public decimal Cgst { get; set; }
    public decimal Sgst { get; set; }
    public decimal Igst { get; set; }
    public decimal Cess { get; set; }
    public decimal Tax => Cgst + Sgst + Igst + Cess;
}

/// <summary>A state or union territory and its GST code.</summary>
public sealed record StateCode(string Code, string Name, bool UnionTerritory, bool Selectable, DateOnly From);

/// <summary>A figure the law sets, in force from a date.</summary>
public sealed record Threshold(long Id, string Key, string Value, DateOnly From, string Note);

/// <summary>A document that is prepared again as a draft on a schedule.</summary>
public sealed class Recurring
{
    public long Id { get; set; }
    public long BusinessId { get; set; }
    public long SourceDocId { get; set; }
    public string Every { get; set; } = "monthly";   // weekly, monthly, quarterly, yearly
    public DateOnly NextDate { get; set; }
    public bool Active { get; set; } = true;
    public string Label { get; set; } = "";
}

/// <summary>A rule refused a change; the message is meant for the person.</summary>
public sealed class RuleException(string message) : Exception(message);

/// <summary>A write was refused because Drabedex is read-only.</summary>
public sealed class ReadOnlyException() : Exception("Drabedex is in read-only mode: the trial has ended and there is no licence on this PC.");
