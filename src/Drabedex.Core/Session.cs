namespace Drabedex.Core;

/// <summary>Which business is on screen, among those this ledger holds.</summary>
public static class Session
{
    /// <summary>
    /// Must be assigned before Business is read.
    /// </summary>
    public static Db Data = null!;
    public static long BusinessId;

    /// <summary>
    /// 0 means no business has been chosen.
    /// </summary>
    public static Business? Business => BusinessId == 0 ? null : Data.GetBusiness(BusinessId);

    /// <summary>Raised after the current business is switched.</summary>
    public static event Action? BusinessChanged;

    /// <summary>
    /// This only notifies. Callers set BusinessId first, then raise it.
    /// </summary>
    public static void RaiseBusinessChanged() => BusinessChanged?.Invoke();
}
