namespace Drabedex.Core;

public static class Numbering
{
    /// <summary>
    /// Upper-cases the pattern and fills in the {FY}, {YYYY} and {YY} tokens, the
    /// longer tokens first.
    /// </summary>
    public static string Prefix(string pattern, int fy) =>
        pattern.ToUpperInvariant()
            .Replace("{FY}", Fy.Short(fy))
            .Replace("{YYYY}", fy.ToString())
            .Replace("{YY}", (fy % 100).ToString("00"));

    /// <summary>
    /// Width is a minimum number of digits and longer sequences are not cut. Pattern "inv/{FY}/",
    /// width 3, fy 2024 and seq 7 give INV/24-25/007.
    /// </summary>
    public static string Format(string pattern, int width, int fy, long seq) =>
        Prefix(pattern, fy) + seq.ToString(new string('0', Math.Max(1, width)));

    /// <summary>
    /// Why this pattern cannot be used, or "" when it can. Only letters, digits, hyphen
    /// and slash are allowed, and the longest number the series could reach must fit
    /// within the maximum length.
    /// </summary>
    public static string Problem(string pattern, int width, int fy, int maxLength, long upTo = 9999)
    {
        string prefix = Prefix(pattern, fy);
        // Only the prefix is checked here, because the number part is always digits.
        foreach (char c in prefix)
            if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '/'))
                return $"\"{c}\" is not allowed in a document number. Only letters, digits, hyphen (-) and slash (/) are.";
        if (width is < 1 or > 10) return "The number of digits must be between 1 and 10.";

        // The length is measured with upTo, the highest sequence expected. INV/24-25/ with width 4
        // and 9999 gives 14 characters.
        string sample = Format(pattern, width, fy, upTo);
        return sample.Length <= maxLength ? ""
             : $"A number like {sample} has {sample.Length} characters; the limit is {maxLength}. Shorten the prefix or use fewer digits.";
    }
}
