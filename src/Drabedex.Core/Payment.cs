namespace Drabedex.Core;

// Who has paid what. A payment is voided, never deleted.
public sealed class Payment
{
    public long Id { get; set; }
    public long BusinessId { get; set; }
    public long DocId { get; set; }
    public decimal Amount { get; set; }
    public DateOnly Date { get; set; } = Clock.Today;
    public string Mode { get; set; } = "Bank transfer";
    public string Reference { get; set; } = "";   // UTR, cheque number
    public string Note { get; set; } = "";
    // The receipt number; blank until a receipt is issued.
    public string ReceiptNo { get; set; } = "";
    public long CreatedAt { get; set; }
    /// <summary>
    /// Epoch seconds, like CreatedAt. A void is recorded here and in VoidReason, because the row is
    /// kept.
    /// </summary>
    public long VoidedAt { get; set; }
    public string VoidReason { get; set; } = "";
    public string DocNumber { get; set; } = "";    // for display only, not stored back
    // The customer's name as held with the payment.
    public string CustName { get; set; } = "";
}
