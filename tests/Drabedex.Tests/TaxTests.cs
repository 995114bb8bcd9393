/*
 * Exercises the document arithmetic on DocIn and DocOut alone, with no storage. Run builds a
 * document with shipping taxed at 18, lets a test change it, and returns the computed result. Each
 * test traces one small case through discounts, shipping, inclusive prices, cess, reverse charge
 * and round-off. A final test covers how money is formatted and parsed.
 */
using Drabedex.Core;

namespace Drabedex.Tests;

/// <summary>The document arithmetic, through Tax.Compute as Doc.Recompute calls it.</summary>
public sealed class TaxTests
{
    static DocOut Run(Action<DocIn>? set = null, params LineIn[] lines)
    {
        var d = new DocIn { Lines = [.. lines], ShippingRate = 18 };
        set?.Invoke(d);
        return Tax.Compute(d);
    }

    static LineIn Line(decimal qty, decimal price, decimal rate = 18) => new() { Qty = qty, Price = price, Rate = rate };

    [Fact]
    public void DiscountsComeOffBeforeTaxAndTheInvoiceDiscountIsSpreadByValue()
    {
        // Line one is 300 less 10%, or 270. Line two's 500 discount is capped at its 230 value,
        // leaving 0. The invoice discount of 10 is shared 270:0:100 as 7.3, 0 and 2.7, so taxable
        // is 360 and 18% of it splits 32.4 each way.
        var a = Line(3, 100); a.DiscKind = DiscKind.Percent; a.Disc = 10;
        var b = Line(1, 230, 5); b.DiscKind = DiscKind.Amount; b.Disc = 500;
        var o = Run(d => { d.InvDiscKind = DiscKind.Amount; d.InvDisc = 10; }, a, b, Line(1, 100));

        Assert.Equal((30m, 230m), (o.Lines[0].LineDisc, o.Lines[1].LineDisc));
        Assert.Equal([7.3m, 0m, 2.7m], o.Lines.Select(l => l.InvDisc));
        Assert.Equal((360m, 32.4m, 32.4m, 0m), (o.Taxable, o.Cgst, o.Sgst, o.Igst));
        Assert.Equal((630m, 260m, 10m), (o.Gross, o.LineDisc, o.InvDisc));
    }

    [Fact]
    public void ShippingIsSpreadOverTheLinesOrTaxedAtItsOwnRate()
    {
        // 100 of shipping shared 300:100 gives 75 and 25. That makes 375 at 5% and 125 at 18%. The
        // tax is 41.26 because each half of the 5% tax, 9.375, rounds to 9.38.
        var spread = Run(d => d.Shipping = 100, Line(1, 300, 5), Line(1, 100, 18));
        Assert.Null(spread.ShippingLine);
        Assert.Equal([75m, 25m], spread.Lines.Select(l => l.ShipShare));
        Assert.Equal((500m, 41.26m), (spread.Taxable, spread.Tax));

        // Taxed at its own 18%, shipping adds 18 to the lines' 15 and 18, making 51.
        var own = Run(d => { d.Shipping = 100; d.ShippingMode = ShippingMode.FixedRate; }, Line(1, 300, 5), Line(1, 100, 18));
        Assert.Equal((100m, 18m), (own.ShippingLine!.Taxable, own.ShippingLine.Tax));
        Assert.Equal((500m, 51m), (own.Taxable, own.Tax));
    }

    [Fact]
    public void InclusivePricesAreWorkedBackToTheSameTotal()
    {
        // 118 at 18% works back to 100 taxable plus 9 and 9. For three units at 33.33 and 12%,
        // taxable and tax still add to 99.99.
        var o = Run(d => d.Inclusive = true, Line(1, 118), Line(3, 33.33m, 12));
        Assert.Equal((100m, 9m, 9m), (o.Lines[0].Taxable, o.Lines[0].Cgst, o.Lines[0].Sgst));
        Assert.Equal(99.99m, o.Lines[1].Taxable + o.Lines[1].Tax);
        Assert.Equal(217.99m, o.Total);

        var notCharged = Run(d => { d.Inclusive = true; d.ChargeTax = false; }, Line(1, 118));
        Assert.Equal((118m, 0m), (notCharged.Taxable, notCharged.Tax));
    }

    [Fact]
    public void ReverseChargeInterStateCessAndRoundOff()
    {
        // Ten units at 99.95 make 999.50. IGST at 28% is 279.86. Cess is 12%, or 119.94, plus 1.50
        // a unit, for 134.94. The 1414.30 total rounds off by -0.30.
        var c = Line(10, 99.95m, 28); c.CessPct = 12; c.CessPerUnit = 1.5m;
        var o = Run(d => { d.InterState = true; d.RoundOff = true; }, c);
        Assert.Equal((0m, 279.86m, 134.94m), (o.Cgst, o.Igst, o.Cess));
        Assert.Equal((1414.30m, -0.30m, 1414m), (o.Total, o.RoundOff, o.Payable));

        // Under reverse charge the 18 tax is worked out but not added to the total, and the
        // inclusive price is not worked back.
        var rc = Run(d => { d.ReverseCharge = true; d.Inclusive = true; }, Line(1, 100));
        Assert.Equal((100m, 18m, 100m), (rc.Taxable, rc.Tax, rc.Total));

        var exempt = Line(1, 100); exempt.Kind = TaxKind.Exempt;
        Assert.Equal(0m, Run(null, exempt).Tax);
    }

    [Fact]
    public void MoneyIsGroupedAndWrittenTheIndianWay()
    {
        Assert.Equal(("1,23,45,678.90", "-999.00", "₹0.01"), (Money.Format(12345678.9m), Money.Format(-999), Money.Rupees(0.005m)));
        Assert.Equal(("5,00,00,000", "1,234.5", "0.25"), (Money.Number(50000000), Money.Number(1234.50m), Money.Plain(0.250m)));
        Assert.Equal("Rupees One Crore Twenty Lakh Five Thousand Eleven and Fifty Paise Only", Money.InWords(1_20_05_011.50m));
        // Parse strips the rupee sign and grouping commas, reads blank text as 0, and gives null
        // for text that is not a number.
        Assert.Equal([1234.5m, 0m, null], new[] { "₹ 1,234.50", " ", "12a" }.Select(Money.Parse));
        Assert.Equal((1m, -1m), (Money.R0(0.5m), Money.R0(-0.5m)));
    }
}
