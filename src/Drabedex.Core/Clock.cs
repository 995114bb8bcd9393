namespace Drabedex.Core;

// The one place the program asks what day it is. Tests replace it through Override.
public static class Clock
{
    /// <summary>
    /// Null means the system clock; when set, it answers Now, Today and Unix alike.
    /// </summary>
    public static Func<DateTime> Override;
    public static DateTime Now => Override?.Invoke() ?? DateTime.Now;

    public static DateOnly Today => DateOnly.FromDateTime(Now);

    // Epoch seconds, from the same clock.
    public static long Unix => new DateTimeOffset(Now).ToUnixTimeSeconds();
}
