namespace Drabedex.Core;

public sealed class LineIn
{
    public decimal Qty = 1, Price;
    public DiscKind DiscKind; public decimal Disc; public decimal Rate;
    public TaxKind Kind; public decimal CessPct, CessPerUnit;
}

public sealed class DocIn
{
    public bool Inclusive, InterState, ReverseCharge;
    public DiscKind InvDiscKind; public decimal InvDisc;
    public decimal Shipping; public ShippingMode ShippingMode; public decimal ShippingRate;
    public bool RoundOff;
    /// <summary>False for supplies the store can make but is not charging tax on.</summary>
    public bool ChargeTax = true;
    public List<LineIn> Lines = [];
}

public sealed class LineOut
{
    public decimal Gross, LineDisc, InvDisc, ShipShare, Taxable, Cgst, Sgst, Igst, Cess;
    public decimal Tax => Cgst + Sgst + Igst + Cess;
    public decimal Total => Taxable + Tax;
}

public sealed class DocOut
{
    public List<LineOut> Lines = [];
    public LineOut? ShippingLine;
    public decimal Gross, LineDisc, InvDisc, Shipping;
    public decimal Taxable, Cgst, Sgst, Igst, Cess, Total, RoundOff, Payable;
    public decimal Tax => Cgst + Sgst + Igst + Cess;
    public IEnumerable<LineOut> AllLines => ShippingLine == null ? Lines : Lines.Append(ShippingLine);
}

/// <summary>
/// Document maths: discounts, shipping apportionment, tax and totalling.
/// </summary>
public static class Tax
{
    /// <summary>
    /// All rounding to paise in this class goes through this one helper.
    /// </summary>
    private static decimal R2(decimal v) => Money.R2(v);

    /// <summary>
    /// Splits an amount between the lines in proportion to their weights, by the
    /// largest remainder method on whole paise, so the shares sum exactly to the amount.
    /// </summary>
    public static decimal[] Allocate(decimal amount, IReadOnlyList<decimal> weights)
    {
        var n = weights.Count; var share = new decimal[n];
        var pool = weights.Sum(); var cents = Money.ToPaise(amount);
        // No weights or a zero amount gives all-zero shares. No weights gives an empty array.
        if (n == 0 || cents == 0) return share;
        // No proportions to go on, assign the whole thing in one place rather
        // than fabricating some
        if (pool <= 0) { share[0] = amount; return share; }

        var whole = new long[n]; var rem = new decimal[n]; long taken = 0;
        for (int i = 0; i < n; ++i)
        {
            // This is the exact share in paise. The floor is kept, and the fraction decides who
            // gets the leftover paise.
            var exact = (decimal)cents * weights[i] / pool;
            whole[i] = (long)Math.Floor(exact); rem[i] = exact - whole[i]; taken += whole[i];
        }
        // The leftover is fewer than n paise, and each one goes to the largest remainder, with
        // ties to the lower index. Example: 10.00 over weights 1, 1, 1 gives floors of 333 paise
        // each, leaving 1 paisa, so the shares are 3.34, 3.33, 3.33.
        foreach (var i in Enumerable.Range(0, n).OrderByDescending(i => rem[i]).ThenBy(i => i)
                                    .Take((int)(cents - taken)))
            whole[i]++;
        for (int i = 0; i < n; ++i) share[i] = Money.FromPaise(whole[i]);
        return share;
    }

    public static DocOut Compute(DocIn d)
    {
        DocOut o = new();
        int n = d.Lines.Count;
        var basis = new decimal[n];

        for (int i = 0; i < n; ++i)
        {
            var li = d.Lines[i];
            LineOut r = new() { Gross = R2(li.Qty * li.Price) };
            // The line discount is held within 0 and Gross, so an Amount discount of 500 on a
            // gross of 300 becomes 300. A negative gross allows no discount.
            r.LineDisc = Math.Clamp(li.DiscKind switch
            {
                DiscKind.Percent => R2(r.Gross * li.Disc / 100m),
                DiscKind.Amount => R2(li.Disc),
                _ => 0,
            }, 0, Math.Max(0, r.Gross));
            // The basis is the value after the line discount. It is also the weight for the
            // invoice discount.
            basis[i] = r.Gross - r.LineDisc;
            o.Lines.Add(r);
        }

        // The invoice discount is apportioned over the items in proportion to
        // their value, so that the invoice-level taxable amount is consistent
        // with the item details. GST is levied on the post-discount taxable value.
        decimal linesNet = basis.Sum();
        // A Percent invoice discount is taken on the lines' total after line discounts.
        decimal invDisc = d.InvDiscKind switch
        {
            DiscKind.Percent => R2(linesNet * d.InvDisc / 100m),
            DiscKind.Amount => R2(d.InvDisc),
            _ => 0,
        };
        // The invoice discount is clamped to 0 to linesNet, so the lines' total cannot go
        // negative. When linesNet is zero or less the clamp gives zero, and Allocate returns no
        // shares.
        var invShares = Allocate(Math.Clamp(invDisc, 0, Math.Max(0, linesNet)), basis);
        for (int i = 0; i < n; ++i)
        {
            o.Lines[i].InvDisc = invShares[i];
            // From here on, the basis is the value after both discounts. It weights the shipping
            // split below.
            basis[i] -= invShares[i];
        }

        // Shipping: GST rules require that shipping charged separately is included
        // in the invoice and dealt with as taxable value at the applicable rate.
        // FixedRate treats it as its own service line, outside invoice-discount
        // apportionment.
        decimal shipping = Math.Max(0, R2(d.Shipping));
        // Apportion needs lines to spread over. With no lines, shipping becomes its own line even
        // in Apportion mode.
        bool apportion = shipping > 0 && d.ShippingMode == ShippingMode.Apportion && n > 0;
        if (apportion)
        {
            var s = Allocate(shipping, basis);
            for (int i = 0; i < n; ++i) o.Lines[i].ShipShare = s[i];
        }

        // Under reverse charge, prices are taken as exclusive: the basis becomes the taxable
        // value.
        bool split = d.Inclusive && d.ChargeTax && !d.ReverseCharge;
        for (int i = 0; i < n; ++i)
            Apply(o.Lines[i], d.Lines[i], basis[i] + o.Lines[i].ShipShare, d, split);
        if (shipping > 0 && !apportion)
        {
            o.ShippingLine = new LineOut { Gross = shipping };
            Apply(o.ShippingLine,
                  new() { Qty = 1, Price = shipping, Rate = d.ShippingRate },
                  shipping, d, split);
        }

        // The tax totals include the separate shipping line. Gross and the discounts below count
        // item lines only.
        foreach (var l in o.AllLines)
        {
            o.Taxable += l.Taxable; o.Cgst += l.Cgst; o.Sgst += l.Sgst;
            o.Igst += l.Igst; o.Cess += l.Cess;
        }
        foreach (var l in o.Lines)
        {
            o.Gross += l.Gross; o.LineDisc += l.LineDisc; o.InvDisc += l.InvDisc;
        }
        o.Shipping = shipping;
        // Under reverse charge, the tax is still computed and reported but is left out of Total.
        o.Total = o.Taxable + (d.ReverseCharge ? 0 : o.Tax);
        // This is the difference to the whole-rupee value from Money.R0, so Payable is exactly
        // that whole value.
        o.RoundOff = d.RoundOff ? Money.R0(o.Total) - o.Total : 0;
        o.Payable = o.Total + o.RoundOff;
        return o;
    }

    /// <summary>
    /// Splits the basis into taxable value and tax. An exclusive basis is the taxable
    /// value; an inclusive one has the tax backed out of it and is corrected once so
    /// that taxable value and tax add up to the basis.
    /// </summary>
    private static void Apply(LineOut r, LineIn l, decimal basis, DocIn d, bool inclusive)
    {
        // Lines not charged tax, or not taxable, carry their basis as taxable value.
        if (!d.ChargeTax || l.Kind != TaxKind.Taxable)
        {
            // Such lines get no tax fields at all, not even per-unit cess.
            r.Taxable = basis;
            return;
        }

        // Per-unit cess depends on quantity, not value. It is added outside the rate-based split.
        decimal cess = R2(l.Qty * l.CessPerUnit);

        (decimal Cgst, decimal Sgst, decimal Igst, decimal Cess) Comp(decimal taxable)
        {
            // Intra-state tax is two halves, each rounded on its own. At 18% on 100.05, each half
            // is R2(9.0045) = 9.00, so 18.00 in all, where IGST would be R2(18.009) = 18.01.
            var cs = R2(taxable * l.CessPct / 100);
            if (d.InterState) return (0, 0, R2(taxable * l.Rate / 100), cs);
            var half = R2(taxable * l.Rate / 200);
            return (half, half, 0, cs);
        }

        var t = Comp(basis);
        decimal taxable = basis;
        if (inclusive)
        {
            // Per-unit cess is taken out before backing out the rate. The net floors at zero when
            // that cess exceeds the basis.
            var net = Math.Max(0, basis - cess);
            // Example: basis 118 at 18% with no cess gives 100.00, then CGST 9.00 and SGST 9.00.
            t = Comp(R2(net * 100 / (100 + l.Rate + l.CessPct)));
            // The taxable value is net minus the rounded tax, so taxable plus rate tax equals net
            // exactly.
            taxable = net - (t.Cgst + t.Sgst + t.Igst + t.Cess);
            // At most one correction is adopted. The second pass computes but always breaks, so
            // taxable + tax = net still holds.
            for (int k = 0; k < 2; ++k)
            {
                var u = Comp(taxable);
                if (u.Cgst + u.Sgst + u.Igst + u.Cess == t.Cgst + t.Sgst + t.Igst + t.Cess
                    || k == 1)
                    break;
                t = u; taxable = net - (t.Cgst + t.Sgst + t.Igst + t.Cess);
            }
        }

        r.Taxable = taxable;
        r.Cgst = t.Cgst; r.Sgst = t.Sgst; r.Igst = t.Igst; r.Cess = t.Cess + cess;
    }
}
