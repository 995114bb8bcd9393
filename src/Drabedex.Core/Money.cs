using System.Globalization;
using System.Text;

namespace Drabedex.Core;

/// <summary>Amounts are decimal rupees, stored as whole paise; rounding is half away from zero.</summary>
public static class Money
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    public static decimal R0(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    public static long ToPaise(decimal v) => (long)Math.Round(v * 100, 0, MidpointRounding.AwayFromZero);
    public static decimal FromPaise(long paise) => paise / 100m;

    /// <summary>Invariant, no grouping, no trailing zeros: "18", "0.25". What TEXT columns and edit boxes hold.</summary>
    public static string Plain(decimal v) => v.ToString("0.############################", Inv);

    public static decimal FromPlain(string text) =>
        string.IsNullOrWhiteSpace(text) ? 0 : decimal.Parse(text, NumberStyles.Number, Inv);

    /// <summary>What a person typed: blank is 0; commas, spaces and a rupee sign are allowed; anything else is null.</summary>
    public static decimal? Parse(string text)
    {
        var t = (text ?? "").Replace(",", "").Replace(" ", "").Replace("₹", "");
        if (t.Length == 0) return 0;
        return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var v) ? v : null;
    }

    /// <summary>Two decimals with Indian grouping: 1,23,456.78.</summary>
    public static string Format(decimal v)
    {
        var s = Math.Abs(R2(v)).ToString("0.00", Inv);
        return (v < 0 && R2(v) != 0 ? "-" : "") + Group(s[..^3]) + s[^3..];
    }

    public static string Rupees(decimal v) => (v < 0 && R2(v) != 0 ? "-₹" : "₹") + Format(Math.Abs(v));

    /// <summary>Indian grouping and no trailing zeros: quantities, counts, thresholds.</summary>
    public static string Number(decimal v)
    {
        var s = Plain(Math.Abs(v));
        int dot = s.IndexOf('.');
        return (v < 0 ? "-" : "") + (dot < 0 ? Group(s) : Group(s[..dot]) + s[dot..]);
    }

    /// <summary>Lakh and crore: the last three digits, then pairs.</summary>
    static string Group(string digits)
    {
        if (digits.Length <= 3) return digits;
        var head = digits[..^3];
        var sb = new StringBuilder();
        for (int i = 0; i < head.Length; i++)
        {
            if (i > 0 && (head.Length - i) % 2 == 0) sb.Append(',');
            sb.Append(head[i]);
        }
        return sb + "," + digits[^3..];
    }

    static readonly string[] Ones =
    [
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve",
        "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    ];

    static readonly string[] Tens = ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    /// <summary>The amount in words in the Indian system, as invoices print it: "Rupees One Lakh Five Thousand and Fifty Paise Only".</summary>
    public static string InWords(decimal amount)
    {
        var paise = Math.Abs(ToPaise(amount));
        long rupees = paise / 100, p = paise % 100;
        var words = "Rupees " + Words(rupees) + (p > 0 ? " and " + Words(p) + " Paise" : "") + " Only";
        return amount < 0 && paise > 0 ? "Minus " + words : words;
    }

    static string Words(long n)
    {
        if (n < 20) return Ones[n];
        if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
        if (n < 1000) return Ones[n / 100] + " Hundred" + (n % 100 > 0 ? " " + Words(n % 100) : "");
        foreach (var (size, name) in new[] { (1_00_00_000L, "Crore"), (1_00_000L, "Lakh"), (1_000L, "Thousand") })
            if (n >= size) return Words(n / size) + " " + name + (n % size > 0 ? " " + Words(n % size) : "");
        return "";
    }
}
