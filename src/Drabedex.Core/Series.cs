/*
 * Numbering settings for one business, one document kind and one financial year: the prefix, a
 * width and the next number.
 */
namespace Drabedex.Core;

public sealed class Series
{
    public long BusinessId { get; set; }
    public string Type { get; set; } = "";   // DocTypes
    public int Fy { get; set; }
    public string Prefix { get; set; } = "";  // may contain {FY}
    public int Width { get; set; } = 4;
    public long Next { get; set; } = 1;
    public long Used { get; set; }
}
