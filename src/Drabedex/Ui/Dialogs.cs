/*
 * Builds three reusable WPF pieces: a modal form dialog that keeps refused saves on screen, a
 * weighted-column list that reports selection and activation, and a search box with a popup of
 * matching records. Each keeps the caller's object in the Tag of the element built for it, and the
 * Selected, Chosen and Activated members read it back from there. The caller supplies the
 * behaviour through delegates: FormDialog's save callback, DataList's row cells and colours, and
 * SuggestBox's find function. Colours and text come from Kit, so they follow its theme palette.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>The form dialog: `save` answers an empty string when it saved, or the reason it refused,
/// which is shown beneath the form while the dialog stays open.</summary>
public sealed class FormDialog : Dialog
{
    private readonly Func<string> _save;
    /// <summary>
    /// Wrapping text in the Bad colour, empty until a save is refused.
    /// </summary>
    private readonly TextBlock _error = Kit.T("", 12.5, Kit.Bad, false, true);

    private FormDialog(Window? owner, string title, UIElement body, string confirm, Func<string> save, double width)
        : base(owner, title, body, confirm, width, null) => _save = save;

    /// <summary>
    /// The stack is created before the dialog so it can be passed in as the body, then filled with
    /// the form and the error line below it.
    /// </summary>
    public static bool Show(Window? owner, string title, UIElement form, string confirm, Func<string> save, double width = 640)
    {
        var stack = new StackPanel();
        var d = new FormDialog(owner, title, stack, confirm, save, width);
        stack.Children.Add(form);
        d._error.Margin = new Thickness(0, 10, 0, 0); d._error.Visibility = Visibility.Collapsed;
        stack.Children.Add(d._error);
        // Keeps a tall form 40 units inside the screen's work area.
        d.MaxHeight = SystemParameters.WorkArea.Height - 40;
        // ShowDialog returns a nullable bool, and only an explicit true counts as saved.
        return d.ShowDialog() == true;
    }

    protected override bool Accept()
    {
        string reason;
        // Only the read-only and rule exceptions become on-screen reasons; any other exception is
        // not caught here.
        try { reason = _save(); }
        catch (ReadOnlyException)
        {
            reason = "Drabedex is in read-only mode: the trial has ended and there is no licence on this PC. " +
                     "Everything already here can be viewed, printed, exported and backed up. Enter a licence key to add or change anything.";
        }
        catch (RuleException e) { reason = e.Message; }
        // An empty reason collapses the line, so a message left by an earlier refused attempt
        // disappears once a save succeeds.
        _error.Text = reason; _error.Visibility = reason.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        return reason.Length == 0;
    }
}

/// <summary>The shared list shape: a fixed header, one-line rows from a delegate, one event for "open
/// this". Columns are weighted rather than measured so the list keeps its shape as the window resizes.</summary>
public sealed class DataList : DockPanel
{
    /// <summary>
    /// The header and every row are built from this one array, so their star weights line up. For
    /// example, weights 2, 1, 1 give the columns half, a quarter and a quarter of the width.
    /// </summary>
    private readonly (string Label, double Weight, bool Right)[] _cols;
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly TextBlock _empty = Kit.T("", 12.5, Kit.Faint);

    public DataList(params (string Label, double Weight, bool Right)[] cols)
    {
        _cols = cols;
        // A head line uses 11.5 bold text in the Dim colour.
        var header = Line(cols.Select(c => c.Label).ToArray(), (_, _) => Kit.Dim, head: true);
        header.Margin = new Thickness(3, 0, 8, 6); DockPanel.SetDock(header, Dock.Top); Children.Add(header);
        var rule = new Border { Height = 1, Background = Kit.Line }; DockPanel.SetDock(rule, Dock.Top); Children.Add(rule);
        // Docked above the list, so the empty message appears right under the header rule.
        _empty.Margin = new Thickness(8, 12, 0, 0); DockPanel.SetDock(_empty, Dock.Top); Children.Add(_empty);
        // Without a horizontal scroll bar the rows are held to the viewport width, so star columns
        // shrink instead of pushing text out of view.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _list.MouseDoubleClick += (_, _) => { if (Selected is { } o) Activated?.Invoke(o); };
        // Enter is marked handled only when a row is selected, so with no selection the key goes
        // on as normal.
        _list.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter && Selected is { } o) { Activated?.Invoke(o); e.Handled = true; } };
        _list.SelectionChanged += (_, _) => Picked?.Invoke();
        Children.Add(_list);
    }

    /// <summary>Fires whenever the selection changes; the object the selected row was built over is
    /// read from <see cref="Selected"/>.</summary>
    public event Action? Picked;

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    public object? Selected => (_list.SelectedItem as FrameworkElement)?.Tag;

    private Grid Line(string[] cells, Func<int, string, Brush?> color, bool head = false)
    {
        var grid = new Grid();
        for (int c = 0; c < _cols.Length; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_cols[c].Weight, GridUnitType.Star) });
            // Every column gets a definition even when the row has fewer cells, so short rows
            // still line up. Cells beyond the column count are ignored.
            if (c >= cells.Length) continue;
            // A colour from the callback wins; otherwise column 0 uses the main text colour and
            // the others Dim.
            var t = Kit.T(cells[c], head ? 11.5 : 12.5, color(c, cells[c]) ?? (c == 0 ? Kit.Fg : Kit.Dim), head);
            t.Margin = new Thickness(c == 0 ? 0 : 10, 0, 0, 0);
            t.HorizontalAlignment = _cols[c].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            // A long value may not fit its column; the whole value is kept and shown on demand.
            t.ToolTip = cells[c].Length > 30 ? cells[c] : null;
            Grid.SetColumn(t, c); grid.Children.Add(t);
        }
        return grid;
    }

    /// <summary>Rebuild the rows, keeping the previously selected object selected if it is still there.</summary>
    public void SetRows(IEnumerable<(object Item, string[] Cells)> rows, Func<int, string, Brush?>? color = null,
        string empty = "Nothing to show yet.")
    {
        // Read before Clear, which drops the selection.
        var was = Selected;
        _list.Items.Clear();
        foreach (var (item, cells) in rows)
        {
            var line = Line(cells, color ?? ((_, _) => null));
            line.Tag = item; line.Margin = new Thickness(0, 3, 0, 3);
            _list.Items.Add(line);
            // Matching uses Equals, so an equal new object counts as the same. If several rows
            // match, the last one ends up selected.
            if (was != null && Equals(item, was)) _list.SelectedItem = line;
        }
        _empty.Text = empty; _empty.Visibility = _list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public event Action<object>? Activated;
}

/// <summary>Type-to-search over existing records, answering with the record itself.</summary>
public sealed class SuggestBox : Grid
{
    public readonly TextBox Box = new();
    private readonly Popup _popup = new() { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom };
    /// <summary>
    /// The popup is capped at 260 units high, so a long result list scrolls.
    /// </summary>
    private readonly ListBox _list = new() { MaxHeight = 260, MinWidth = 320 };
    private readonly Func<string, IEnumerable<(object Item, string Title, string Detail)>> _find;
    /// <summary>
    /// Set only while the Text setter runs, so a change made in code neither raises Typed nor opens
    /// suggestions.
    /// </summary>
    private bool _quiet;

    public SuggestBox(Func<string, IEnumerable<(object Item, string Title, string Detail)>> find)
    {
        _find = find;
        Children.Add(Box);
        _popup.PlacementTarget = Box;
        _popup.Child = new Border { Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(2), Child = _list };
        Children.Add(_popup);

        Box.TextChanged += (_, _) => { if (!_quiet) { Typed?.Invoke(); Offer(); } };
        Box.PreviewKeyDown += (_, e) =>
        {
            // With the popup closed, Down offers everything, passing the find function an empty
            // string.
            if (!_popup.IsOpen) { if (e.Key == System.Windows.Input.Key.Down) { Offer(all: true); e.Handled = true; } return; }
            // The index is clamped. With three items, Down at index 2 stays at 2, and Up at 0
            // stays at 0.
            if (e.Key == System.Windows.Input.Key.Down) { _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1); _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Up) { _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1); _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Enter) { Take(); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Tab) { Take(); }
            else if (e.Key == System.Windows.Input.Key.Escape) { _popup.IsOpen = false; e.Handled = true; }
        };
        // Deferred, so the list has processed the click and updated its selection before Take
        // reads it.
        _list.PreviewMouseLeftButtonUp += (_, _) => Dispatcher.BeginInvoke(Take);
        // Focus moving into the popup's list, as during a click, leaves it open.
        Box.LostKeyboardFocus += (_, _) => { if (!_list.IsKeyboardFocusWithin) _popup.IsOpen = false; };
    }

    public event Action<object>? Chosen;

    /// <summary>Fires when someone actually types — never when Text is set in code.</summary>
    public event Action? Typed;

    public string Text { get => Box.Text; set { _quiet = true; Box.Text = value; _quiet = false; } }

    private void Offer(bool all = false)
    {
        _list.Items.Clear();
        if (Box.Text.Trim().Length == 0 && !all) { _popup.IsOpen = false; return; }
        // The find function gets trimmed text, and at most 40 results are shown.
        foreach (var (item, title, detail) in _find(Box.Text.Trim()).Take(40))
        {
            var row = new DockPanel { Tag = item, Margin = new Thickness(2) };
            // The detail is docked right, so the title fills the space left of it.
            var d = Kit.T(detail, 11.5, Kit.Faint); d.Margin = new Thickness(14, 0, 0, 0); DockPanel.SetDock(d, Dock.Right);
            row.Children.Add(d); row.Children.Add(Kit.T(title, 12.5));
            _list.Items.Add(row);
        }
        // The first result is preselected so that Enter takes it straight away.
        _list.SelectedIndex = _list.Items.Count > 0 ? 0 : -1;
        _popup.IsOpen = _list.Items.Count > 0;
    }

    private void Take()
    {
        // The popup closes even when there is no selection and nothing is chosen.
        if (_list.SelectedItem is FrameworkElement { Tag: { } item }) Chosen?.Invoke(item);
        _popup.IsOpen = false;
    }
}
