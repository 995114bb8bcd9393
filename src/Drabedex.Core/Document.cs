namespace Drabedex.Core;

// What the model keeps about a document that is not a line on it and not part of its tax: how the invoice
// discount is given, the shipping, the customer's own address and number, the terms, and the numbers the
// calculation works out so that the printed form agrees with the saved row.
public sealed class DocExtra
{
    public DiscKind InvDiscKind { get; set; }
    public decimal InvDisc { get; set; }
    public decimal Shipping { get; set; }
    public ShippingMode ShippingMode { get; set; }
    /// <summary>
    /// The generated shipping row takes its tax rate and HSN from these two values.
    /// </summary>
    public decimal ShippingRate { get; set; } = 18;
    public string ShippingSac { get; set; } = "9965";
    public bool RoundOffOn { get; set; } = true;
    public string BillAddress { get; set; } = "";
    public string ShipAddress { get; set; } = "";
    public string ShipState { get; set; } = "";        // where the goods were delivered, as recorded, not recomputed
    public string CustPhone { get; set; } = "";
    public string CustEmail { get; set; } = "";
    public string PosReason { get; set; } = "";
    public string PoRef { get; set; } = "";
    public string PoDate { get; set; } = "";
    public string Transporter { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public string LrNo { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Terms { get; set; } = "";
    public string RefNumber { get; set; } = "";        // the original document this corrects (credit and debit notes)
    public string RefDate { get; set; } = "";
    public string Reason { get; set; } = "";           // why this note exists, e.g. "return of 20.00 pcs of GLASS zz"
    // The business a received document is from; null on the business's own documents.
    public Business Supplier { get; set; } = null;
    /// <summary>
    /// Recompute writes Gross and Discount, so a value set here by hand is overwritten the next
    /// time it runs.
    /// </summary>
    public decimal Gross { get; set; }
    public decimal Discount { get; set; }
}

// A document kept as data: the values the printed form is laid out from.
public sealed class Doc
{
    public long Id { get; set; }
    public long BusinessId { get; set; }
    public string Type { get; set; } = DocTypes.Invoice;
    public string Status { get; set; } = "draft";
    public string Number { get; set; } = "";     // "" while the row is a draft
    public int Fy { get; set; }
    public long Seq { get; set; }
    /// <summary>
    /// Read through Clock once, when the object is built, so a test that fixes Clock fixes this
    /// date too.
    /// </summary>
    public DateOnly Date { get; set; } = Clock.Today;
    public DateOnly? DueDate { get; set; }
    public long? CustomerId { get; set; }
    public string CustName { get; set; } = "";
    public string CustGstin { get; set; } = "";
    public string CustState { get; set; } = "";
    public string PosState { get; set; } = "";   // place of supply, which may differ from the state named on the bill
    public bool InterState { get; set; }
    public bool Inclusive { get; set; }
    public bool ChargeTax { get; set; } = true;
    public bool ReverseCharge { get; set; }
    public string Title { get; set; } = "";
    // The charges: shipping, the invoice discount, round-off and the rest of what is not a line.
    public DocExtra X { get; set; } = new();
    public decimal Taxable { get; set; }
    public decimal Cgst { get; set; }
    public decimal Sgst { get; set; }
    public decimal Igst { get; set; }
    public decimal Cess { get; set; }
    /// <summary>
    /// Derived from the four parts each time it is read, so it cannot disagree with them.
    /// </summary>
    public decimal Tax => Cgst + Sgst + Igst + Cess;
    public decimal Total { get; set; }
    public decimal RoundOff { get; set; }
    public decimal Payable { get; set; }
    // The document this one adjusts: the sale a credit note or debit note corrects, and the quotation a
    // proforma answers.
    public long? RefDocId { get; set; }
    public string CancelReason { get; set; } = "";
    public long? RecurringId { get; set; }
    // Epoch seconds.
    public long CreatedAt { get; set; }
    public long FinalisedAt { get; set; }
    public long CancelledAt { get; set; }
    /// <summary>
    /// A Status other than these three strings makes all three of these false.
    /// </summary>
    public bool IsDraft => Status == "draft";
    public bool IsFinal => Status == "final";
    public bool IsCancelled => Status == "cancelled";
    // The lines the user entered, without the generated shipping row.
    public System.Collections.Generic.IEnumerable<DocLine> Entered => Lines.Where(l => !l.IsShipping);
    public List<DocLine> Lines { get; set; } = new();

    // Works out the lines and the totals from the entered lines and the charges. The generated shipping row is
    // removed and rebuilt, so calling this twice cannot count the shipping twice.
    public void Recompute()
    {
        // Removing the old shipping row first keeps Lines and the inputs passed to Compute
        // aligned, index for index.
        Lines.RemoveAll(l => l.IsShipping);
        static void Put(DocLine l, LineOut r) { l.Gross = r.Gross; l.LineDisc = r.LineDisc; l.InvDisc = r.InvDisc; l.ShipShare = r.ShipShare; l.Taxable = r.Taxable; l.Cgst = r.Cgst; l.Sgst = r.Sgst; l.Igst = r.Igst; l.Cess = r.Cess; }
        var o = Drabedex.Core.Tax.Compute(new DocIn
        {
            Inclusive = Inclusive, InterState = InterState, ChargeTax = ChargeTax, ReverseCharge = ReverseCharge,
            InvDiscKind = X.InvDiscKind, InvDisc = X.InvDisc, Shipping = X.Shipping, ShippingMode = X.ShippingMode, ShippingRate = X.ShippingRate, RoundOff = X.RoundOffOn,
            Lines = Lines.Select(l => new LineIn { Qty = l.Qty, Price = l.Price, DiscKind = l.DiscKind, Disc = l.Disc, Rate = l.Rate, Kind = l.Kind, CessPct = l.CessPct, CessPerUnit = l.CessPerUnit }).ToList(),
        });
        // This relies on Compute returning one output per input line, in the same order, so that
        // o.Lines[i] belongs to Lines[i].
        for (int i = 0; i < Lines.Count; i++) Put(Lines[i], o.Lines[i]);
        // Compute decides whether shipping needs a row. With none, Lines holds only the entered
        // lines.
        if (o.ShippingLine is { } sh)
        {
            // Qty 1 and Price equal to the charge make the row read as a single unit. Its amounts
            // come from sh.
            var l = new DocLine { IsShipping = true, Hsn = X.ShippingSac, Name = "Shipping and handling", Qty = 1, Price = X.Shipping, Rate = X.ShippingRate, Kind = TaxKind.Taxable };
            Put(l, sh);
            Lines.Add(l);
        }
        Taxable = o.Taxable; Cgst = o.Cgst; Sgst = o.Sgst; Igst = o.Igst; Cess = o.Cess;
        Total = o.Total; RoundOff = o.RoundOff; Payable = o.Payable;
        // The gross is the sum of what was entered, before any discount or shipping.
        X.Gross = o.Gross;
        // Line discounts and the invoice discount together. For example, 50 off the lines plus 100
        // off the invoice gives 150.
        X.Discount = o.LineDisc + o.InvDisc;
    }
}
