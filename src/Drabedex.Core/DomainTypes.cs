namespace Drabedex.Core;

/// <summary>One go/no-go finding — *why* a document cannot ship, or won't reconcile.</summary>
public sealed record Finding(bool Blocks, string Text);

/// <summary>Filters for the document list — every one optional.</summary>
public sealed class DocFilter {
    public string? Type, Status;
    public System.DateOnly? From, To;
    public long? CustomerId;
    public string Search = "";
    public long? Id;
    public int Limit = 2000;
}

/// <summary>One row of the document list, with the customer already joined.</summary>
public sealed class DocRow {
    public long Id;
    public string Type = "", Status = "", Number = "";
    public System.DateOnly Date;
    public System.DateOnly? DueDate;
    public string CustName = "", CustGstin = "";
    public string Title = "";
    public decimal Taxable, Tax, Payable, Paid, Credited;
    /// <summary>The balance still due — receivables only, and only once final. Every other kind is zero.</summary>
    public decimal Balance {
        // Payable 1000, Paid 600, Credited 100 gives 300.
        get => Receivable ? Payable - Paid - Credited : 0;
    }
    /// <summary>
    /// The `or` patterns bind tighter than &amp;&amp;, so only final invoices, bos and debit
    /// documents are receivable.
    /// </summary>
    public bool Receivable => Status == "final" && Type is "invoice" or "bos" or "debit";
    /// <summary>The one word for where a receivable stands.</summary>
    public string PayState(System.DateOnly today) {
        if (Status == "draft") return "Draft";
        if (Status == "cancelled") return "Cancelled";
        if (!Receivable) return "Issued";
        // Overpayment or excess credit, which makes the balance negative, still reads as Paid.
        if (Balance <= 0) return "Paid";
        // Strictly before today, so a document due today is not yet overdue. One with no due date
        // never is.
        if (DueDate is { } d && d < today) return "Overdue";
        return Paid + Credited > 0 ? "Part-paid" : "Unpaid";
    }
}
