using Drabedex.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Drabedex.Tests;

/// <summary>A business's book in a data folder of its own, joined to the store the way the program joins it.</summary>
public abstract class Book : IDisposable
{
    /// <summary>
    /// Each test gets a fresh temporary data folder, which Dispose deletes along with everything in
    /// it.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("drabedex-").FullName;
    /// <summary>
    /// Every test starts at 10:00 on 15 July 2026, in the 2026-27 financial year. Clock.Override
    /// reads this field on each call, so a test moves time by assigning Now.
    /// </summary>
    protected DateTime Now = new(2026, 7, 15, 10, 0, 0);
    protected readonly Db Data;
    protected readonly Business B;

    protected Book()
    {
        // Paths, Clock, Db.CanWrite and Session are static, which is why this assembly turns off
        // test parallelisation.
        Paths.Init(["--data", Dir]);
        Clock.Override = () => Now;
        // Writes are allowed only while licensing is not read-only.
        Db.CanWrite = () => !Licensing.ReadOnly;
        Session.Data = Data = new Db();
        B = new Business { LegalName = "Asha Traders Private Limited", TradeName = "Asha Traders", StateCode = "27",
            Gstin = Gstin.Invent("27", "AAACA1234B"), Address = "1 Market Road", City = "Pune", Pin = "411001", UpiId = "asha@bank" };
        Data.SelectBusiness(Data.SaveBusiness(B));
    }

    public void Dispose()
    {
        Data.Dispose();
        Clock.Override = null;
        Directory.Delete(Dir, true);
    }

    protected Customer Buyer(string state = "27", string name = "Mehta Stores")
    {
        // State "27" matches the business, so by default the sale stays within the state. The 30
        // terms days set the due date.
        var c = new Customer { BusinessId = B.Id, Name = name, Gstin = Gstin.Invent(state, "AABCM1234D"), BillAddress = "2 Station Road", TermsDays = 30 };
        Data.SaveCustomer(c);
        return c;
    }

    protected Item Lamp() 
    {
        var i = new Item { BusinessId = B.Id, Name = "Desk lamp", Hsn = "940520", Unit = "PCS", Price = 1000, Rate = 18 };
        Data.SaveItem(i);
        return i;
    }

    /// <summary>A saved draft with one line per (quantity, price, rate).</summary>
    protected Doc Draft(Customer? c, string type = DocTypes.Invoice, params (decimal Qty, decimal Price, decimal Rate)[] lines)
    {
        var d = Data.NewDoc(B, type, c);
        // With no lines given, the draft gets one line of 2 at 1000 and 18%: 2000 taxable, 360
        // tax, 2360 payable. Many tests assert these figures.
        foreach (var (q, p, r) in lines.Length > 0 ? lines : [(2m, 1000m, 18m)])
            d.Lines.Add(new DocLine { Name = "Desk lamp", Hsn = "940520", Unit = "PCS", Qty = q, Price = p, Rate = r });
        Data.SaveDraft(d);
        return d;
    }

    protected long Issue(Customer? c, params (decimal, decimal, decimal)[] lines)
    {
        var d = Draft(c, DocTypes.Invoice, lines);
        Data.Finalise(d.Id);
        return d.Id;
    }
}
