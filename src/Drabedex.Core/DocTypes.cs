namespace Drabedex.Core;

// The document kinds the program knows how to lay out, number and act on.
public static class DocTypes
{
    /// <summary>
    /// Type fields are compared with these strings exactly, so their spelling and case matter.
    /// </summary>
    public const string Invoice = "invoice";
    public const string Bos = "bos";
    public const string Quote = "quote";
    public const string Proforma = "proforma";
    public const string Challan = "challan";
    public const string Credit = "credit";
    public const string Debit = "debit";
    // A receipt is not a document in this model but a payment on one, so it is not in All.
    public const string Receipt = "receipt";

    /// <summary>
    /// Receipt is left out, although Statutory, Name and DefaultPrefix still handle it. Anything
    /// that walks All never sees receipts.
    /// </summary>
    public static readonly string[] All = { Invoice, Bos, Quote, Proforma, Challan, Credit, Debit };

    // Kinds whose number is statutory and cannot be taken back.
    public static bool Statutory(string type) => type == Invoice || type == Bos || type == Credit || type == Debit || type == Challan || type == Receipt;

    // A sale rather than a document about one.
    public static bool IsSale(string type) => type == Invoice || type == Bos;

    // What the document is called on its face and in anything written about it.
    public static string Name(string type) => type switch
    {
        Invoice => "Invoice",
        Bos => "Bill of supply",
        Quote => "Quotation",
        Proforma => "Proforma invoice",
        Challan => "Delivery challan",
        Credit => "Credit note",
        Debit => "Debit note",
        Receipt => "Payment receipt",
        _ => type,
    };

    // The prefix a new series of each kind starts with; {FY} stands for the financial year.
    public static string DefaultPrefix(string type) => type switch
    {
        Invoice => "INV/{FY}/",
        Bos => "BOS/{FY}/",
        Quote => "QTN/{FY}/",
        Proforma => "PI/{FY}/",
        Challan => "DC/{FY}/",
        Credit => "CN/{FY}/",
        Debit => "DN/{FY}/",
        Receipt => "RCT/{FY}/",
        _ => "DOC/{FY}/",
    };
}
