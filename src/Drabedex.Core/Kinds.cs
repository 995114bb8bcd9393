/*
 * Enumerations and string constants name the discount, shipping, tax and registration choices used
 * across the core.
 */
namespace Drabedex.Core;

public enum DiscKind { None, Percent, Amount }

public enum ShippingMode { Apportion, FixedRate }

public enum TaxKind { Taxable, Nil, Exempt, NonGst }

public static class GstTypes
{
    public const string Regular = "regular";
    public const string Composition = "composition";
    public const string Unregistered = "unregistered";
}
