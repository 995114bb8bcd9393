using System.Text.RegularExpressions;

namespace Drabedex.Core;

// There is no table of states here. Ladakh was carved out of Jammu and Kashmir on the 31st of October 2019 and
// given code 38, and a list written before that would have called a good number wrong. What makes a number
// possibly valid is the number itself: its shape, and a character in it that depends on every character before
// it. Whether a state code exists is left to the caller.
public static partial class Gstin
{
    const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    // 2 digits for the state, 5 letters, 4 digits and a letter for the PAN, 1 character for the entity,
    // 1 more (usually Z), then the check character.
    [GeneratedRegex("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z][0-9A-Z]{2}$")]
    private static partial Regex Shape();

    [GeneratedRegex("^[A-Z]{5}[0-9]{4}[A-Z]$")]
    private static partial Regex PanShape();

    // Capitals and no spaces, so that two ways of writing the same number compare equal.
    public static string Clean(string text) => (text ?? "").Trim().ToUpperInvariant().Replace(" ", "");

    // The check character: each of the first 14 characters is weighted 1 and 2 in turn, and the base-36 digits
    // of each product are summed.
    public static char CheckChar(string first14)
    {
        // The factor alternates 1, 2, 1, 2 through 3 - factor.
        int factor = 1;
        int sum = 0;
        for (int i = 0; i < 14; i++)
        {
            // Only digits and capital letters are in Alphabet. A lowercase letter or a space
            // throws, so text must be cleaned first.
            int v = Alphabet.IndexOf(first14[i]);
            if (v < 0)
            {
                throw new ArgumentException("Not a letter or digit.");
            }
            int p = v * factor;
            // For example, Z is 35; at weight 2 that gives 70, which counts as 1 + 34 = 35.
            sum += p / 36 + p % 36;
            factor = 3 - factor;
        }
        // Chooses the value that brings the total to a multiple of 36. The outer % maps a
        // remainder of 0 to 0 rather than 36.
        int r = (36 - sum % 36) % 36;
        return Alphabet[r];
    }

    // Why the number is not usable, which is what you want to say to the person who typed it. Empty if it is.
    // With stateExists null the state code is not checked.
    public static string Problem(string gstin, Func<string, bool> stateExists = null)
    {
        string g = Clean(gstin);
        // The length check comes before the shape check, so the message can give the count the
        // person typed.
        if (g.Length != 15)
        {
            // Most mistakes in this field are not in the number: the field is empty or holds something else.
            return $"A GSTIN has 15 characters; this has {g.Length}.";
        }
        if (!Shape().IsMatch(g))
        {
            return "This does not have the form of a GSTIN: 2 digits for the state, the 10-character PAN, then 3 more characters.";
        }
        if (stateExists != null && !stateExists(g.Substring(0, 2)))
        {
            return $"{g.Substring(0, 2)} is not a state code.";
        }
        // This runs only after Shape has matched, so every character is in Alphabet and CheckChar
        // cannot throw here.
        if (CheckChar(g.Substring(0, 14)) != g[14])
        {
            return "The last character does not match the rest of the number. Check for a mistyped character.";
        }
        return "";
    }

    /// <summary>
    /// No state check: a number with a well-formed shape and a correct check character passes
    /// whatever its state code.
    /// </summary>
    public static bool IsValid(string gstin) => Problem(gstin) is "";

    /// <summary>
    /// Returns the first two characters even when the rest of the number is malformed.
    /// </summary>
    public static string StateCode(string gstin) { string g = Clean(gstin); return g is null || g.Length < 2 ? "" : g[..2]; }
    /// <summary>
    /// Only the length is checked; the PAN's own shape is not.
    /// </summary>
    public static string Pan(string gstin) { string g = Clean(gstin); return g is not null && g.Length == 15 ? g.Substring(2, 10) : ""; }

    // A PAN on its own, which is useful before there are 15 characters to look at.
    public static string PanProblem(string pan)
    {
        string p = Clean(pan);
        // An empty PAN reports no problem, so a blank field passes.
        return p.Length == 0 || PanShape().IsMatch(p) ? "" : "A PAN is 5 letters, 4 digits and a letter.";
    }

    // Builds a number of the right form from a state code and a PAN, with a correct check character. It is not
    // allocated by anyone and not verified against the GST portal.
    public static string Invent(string stateCode, string pan, char entity = '1')
    {
        // head must come to 14 characters, meaning a 2-character code and a 10-character PAN. A
        // shorter head throws in CheckChar. A longer one gets a check character that ignores the
        // extra characters.
        string head = stateCode + pan + entity + 'Z';
        return head + CheckChar(head);
    }
}
