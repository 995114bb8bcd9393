using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>The pattern every page extends: a title, whether it fills the content area, and a
/// rebuild that runs only when the page has been marked out of date.</summary>
public abstract class PageBase : UserControl
{
    /// <summary>
    /// The name the page is shown under.
    /// </summary>
    public abstract string Title { get; }

    /// <summary>Should this page's control fill the whole content area?</summary>
    public virtual bool Fills => false;

    /// <summary>Called when the page is shown.</summary>
    public virtual void Shown() { }

    /// <summary>Build the page's whole picture from the current data.</summary>
    public virtual void Stage() { }

    /// <summary>Refresh the page's picture from the current data. Run by <see cref="Catch"/> when the
    /// page is out of date.</summary>
    public virtual void Refresh() { }

    /// <summary>Whether the page's picture is out of date. Starts true, so the first showing builds it.</summary>
    private bool _stale = true;

    /// <summary>
    /// Only marks the page; nothing is rebuilt until Catch runs.
    /// </summary>
    public void Invalidate() => _stale = true;

    /// <summary>Refresh the picture on first showing, and again only if the page was invalidated since
    /// the last time.</summary>
    public void Catch()
    {
        if (!_stale) return;
        // The flag is cleared before Refresh, so a Refresh that throws still leaves the page
        // counted as up to date, and one that calls Invalidate leaves it stale for the next
        // showing.
        _stale = false;
        Refresh();
    }
}

/// <summary>House formats, file dialogs and the one rule by which a refused write becomes a message a
/// person reads.</summary>
public static class Ux
{
    /// <summary>
    /// Trimmed first, then matched against DateForms only; anything else gives null. Invariant
    /// culture makes MMM the English month abbreviations.
    /// </summary>
    public static DateOnly? Date(string text) =>
        DateOnly.TryParseExact(text.Trim(), DateForms, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Written out, so a date can never be read the wrong way round.</summary>
    private static readonly string[] DateForms = { "d-M-yyyy", "d/M/yyyy", "d.M.yyyy", "yyyy-M-d", "d-M-yy", "d/M/yy", "d MMM yyyy", "d-MMM-yyyy" };

    /// <summary>
    /// Always two-digit day and month: 3 April 2024 shows as 03-04-2024. No date gives an empty
    /// string.
    /// </summary>
    public static string Show(DateOnly? d) => d?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? "";

    /// <summary>Run a write, and if the business layer refuses it, say so properly — and answer false,
    /// because a false return is how a form knows to stay open.</summary>
    public static bool Try(Window? owner, Action action)
    {
        // Any other exception propagates to the caller instead of becoming a message.
        try { action(); return true; }
        catch (ReadOnlyException)
        {
            Dialog.Inform(owner, "Read-only mode",
                "Drabedex is in read-only mode: the trial has ended and there is no licence on this PC. " +
                "Everything already here can be viewed, printed, exported and backed up. Enter a licence key to add or change anything.");
        }
        catch (RuleException e) { Dialog.Inform(owner, "That cannot be done", e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Dialog.Inform(owner, "The file could not be written", e.Message);
        }
        return false;
    }

    /// <summary>
    /// Falls back to the main window when the element is not in a window.
    /// </summary>
    public static Window? Owner(DependencyObject from) => Window.GetWindow(from) ?? Application.Current.MainWindow;

    public const string XlsxFilter = "Excel workbook (*.xlsx)|*.xlsx";
    public const string PdfFilter = "PDF document (*.pdf)|*.pdf";

    public static string? AskSave(string name, string filter, string ext)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Exchange.SafeName(name), Filter = filter, DefaultExt = ext,
            AddExtension = true, OverwritePrompt = true,
        };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }

    public const string TableFilter = "Excel or CSV (*.xlsx;*.csv)|*.xlsx;*.csv";
    public const string ImageFilter = "Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";

    public static string? AskOpen(string filter)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }
}

/// <summary>Disables every control handed to it while read-only mode is on, with a tooltip saying why,
/// and enables it again when the mode ends. A disabled control also cannot take focus or typing.</summary>
public static class Writers
{
    /// <summary>Weak references: a control left behind by a page that has gone must not be kept alive
    /// (and repainted) by this registry.</summary>
    private static readonly List<WeakReference<FrameworkElement>> All = new();

    public static T Mark<T>(T control) where T : FrameworkElement
    {
        All.Add(new WeakReference<FrameworkElement>(control));
        // The current mode is applied at once, and the control is returned so a page can mark it
        // where it builds it.
        Set(control);
        return control;
    }

    private static void Set(FrameworkElement control)
    {
        bool off = Licensing.ReadOnly;
        control.IsEnabled = !off;
        // Without this, a disabled control would never show the tooltip that explains why it is
        // off.
        ToolTipService.SetShowOnDisabled(control, true);

        if (off)
        {
            control.ToolTip = "Read-only mode: enter a licence key to add or change anything.";
            return;
        }
        // Remove the read-only explanation once the control is switched back on; any other
        // tooltip is left alone.
        if (control.ToolTip is string reason && reason.StartsWith("Read-only mode", StringComparison.Ordinal))
            control.ToolTip = null;
    }

    /// <summary>Run when the licence state changes: drop controls that have gone, then bring
    /// every remaining one back into line.</summary>
    public static void Apply()
    {
        // Dead references are pruned first so the list does not grow with every page built.
        All.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var wr in All)
            if (wr.TryGetTarget(out var control)) Set(control);
    }
}
