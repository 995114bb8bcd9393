namespace Drabedex.Core;

/// <summary>How a document is laid out on paper.</summary>
public sealed class PrintOptions
{
    public string Paper { get; set; } = "A4";
    public string Template { get; set; } = "classic";
    public string Accent { get; set; } = "#1F3A5F";
    public bool UpiQr { get; set; } = true;

    /// <summary>The label printed on each copy; empty means one unlabelled copy.</summary>
    public List<string> Copies { get; set; } = [];

    public static PrintOptions For(Business b) => new() { Paper = b.Paper, Template = b.Template, Accent = b.Accent, UpiQr = b.UpiQr };

    /// <summary>The copies the rules ask for: CGST Rule 48 for invoices (goods and services), Rule 55 for a delivery challan.</summary>
    public static List<string> CopyLabels(string type, bool service, int count)
    {
        // The challan test comes first, so the service flag has no effect on a delivery challan.
        string[] labels = type == DocTypes.Challan
            ? ["ORIGINAL FOR CONSIGNEE", "DUPLICATE FOR TRANSPORTER", "TRIPLICATE FOR CONSIGNER"]
            : service
                ? ["ORIGINAL FOR RECIPIENT", "DUPLICATE FOR SUPPLIER"]
                : ["ORIGINAL FOR RECIPIENT", "DUPLICATE FOR TRANSPORTER", "TRIPLICATE FOR SUPPLIER"];
        // Take caps the result at the labels available and Math.Max lifts zero or negative counts
        // to one, so a service invoice asked for 5 copies gets 2 and one asked for 0 gets the
        // original only.
        return labels.Take(Math.Max(1, count)).ToList();
    }
}
