/*
 * Works with financial years that run from 1 April to 31 March and are numbered by the calendar
 * year they start in.
 */
namespace Drabedex.Core;

public static class Fy
{
    public static int Of(DateOnly date) => date.Month >= 4 ? date.Year : date.Year - 1;
    public static DateOnly Start(int fy) => new(fy, 4, 1);
    public static DateOnly End(int fy) => new(fy + 1, 3, 31);
    /// <summary>
    /// For example, 2024 gives "2024-25", and Short gives "24-25".
    /// </summary>
    public static string Label(int fy) => $"{fy}-{(fy + 1) % 100:00}";
    public static string Short(int fy) => $"{fy % 100:00}-{(fy + 1) % 100:00}";
}
