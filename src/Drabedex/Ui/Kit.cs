// The building blocks every page is made from — cards, stat tiles, tables,
// meters, form rows. Nothing here knows about invoices or tax, and that is
// the point: a page says what to *show* and this file makes it look the same
// everywhere, so a new page does not have to relearn the programme.
//
// Colours are named once, in the palette below: its brushes, and the
// application resources of the same names that App.xaml's styles read,
// follow the theme — which is why every screen slots into the one chosen.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TextBox = System.Windows.Controls.TextBox;

namespace Drabedex.Ui;

/// <summary>
/// Its static constructor colours the palette before any brush is read, so even the first screen
/// built has real colours.
/// </summary>
public static class Kit
{
    // Where a control hands off to another page ("Back up now" opens Backup).
    // Null in a host with one page, which then only explains.
    public static Action<string>? Navigate;

    // -- Theme: one palette both faces draw from ---------------------------

    // The three neutral surfaces plus every semantic colour, in dark then
    // light. The brushes are FIXED objects: Apply recolours them in place
    // rather than swapping them out, so every screen that captured a
    // reference (and they all do — default values count) slots into the
    // new palette with no rebuild. That in-place recolouring is what makes
    // a theme change cheap and thorough instead of a page-by-page hunt.
    public static event Action? ThemeChanged;

    // Whether the chosen look is the dark one — code that composes its own
    // colours (alpha washes, gradients) reads this instead of guessing.
    public static bool IsDark { get; private set; } = true;


    public static readonly SolidColorBrush Bg = new();      // page background
    public static readonly SolidColorBrush Side = new();    // sidebar / top bars
    public static readonly SolidColorBrush Panel = new();   // cards
    public static readonly SolidColorBrush Panel2 = new();  // nested surfaces
    public static readonly SolidColorBrush Line = new();    // borders, dividers
    public static readonly SolidColorBrush Fg = new();      // primary text
    public static readonly SolidColorBrush Dim = new();     // secondary text
    public static readonly SolidColorBrush Faint = new();   // tertiary text
    public static readonly SolidColorBrush Accent = new();  // brand / actions
    public static readonly SolidColorBrush Good = new();    // healthy
    public static readonly SolidColorBrush Watch = new();   // degrading / caution
    public static readonly SolidColorBrush Bad = new();     // failing
    public static readonly SolidColorBrush Orange = new();  // severe caution
    public static readonly SolidColorBrush Grey = new();    // unknown, read-only
    public static readonly SolidColorBrush Hover = new();   // a row under the pointer
    public static readonly SolidColorBrush Selected = new();

    /// <summary>
    /// Each name is the resource key App.xaml's styles read, so renaming an entry breaks those
    /// styles; entries with no brush exist only as resources.
    /// </summary>
    static readonly (string Name, SolidColorBrush? Brush, string Dark, string Light)[]
        Palette =
        {
            ("Bg", Bg, "#101018", "#F4F4F8"),
            ("Side", Side, "#14141F", "#FBFBFD"),
            ("Panel", Panel, "#191926", "#FFFFFF"),
            ("Panel2", Panel2, "#232336", "#EAEAF2"),
            ("Line", Line, "#2D2D44", "#D9D9E6"),
            ("Fg", Fg, "#ECEBF5", "#1A1A2B"),
            ("Dim", Dim, "#9B99B6", "#5B5A75"),
            ("Faint", Faint, "#6C6A88", "#8A89A1"),
            ("Accent", Accent, "#8B82FF", "#5A4FCF"),
            ("Good", Good, "#3CCB7F", "#1A9A57"),
            ("Watch", Watch, "#F0B429", "#B37400"),
            ("Bad", Bad, "#EF5B5B", "#D23F3F"),
            ("Orange", Orange, "#FF9F5A", "#D9731F"),
            ("Grey", Grey, "#6E6C88", "#8E8DA3"),
            ("Hover", Hover, "#1D1D2D", "#EEEEF5"),
            ("Selected", Selected, "#24204A", "#ECEAFD"),

            // Two colours that ride with the Accent — text on an accent
            // button and the accent under the pointer — plus two surfaces a
            // reskin must recolour in step with it. Resources only: no brush
            // in code stands for them.
            ("OnAccent", null, "#0F0B2E", "#FFFFFF"),
            ("AccentHover", null, "#A8A1FF", "#6E63E0"),
            ("Input", null, "#101018", "#FFFFFF"),
            ("Thumb", null, "#38385A", "#C6C6D6"),
        };

    // What the app is doing and what it found, as last told by Say.
    public static string Message { get; private set; } = "";

    /// <summary>
    /// Starts dark; if no Application exists yet, resources are only written by the next Apply.
    /// </summary>
    static Kit()
    {
        Apply(true);
    }

    static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// Re-skin the app. Brushes already given out are recoloured in place;
    /// the application's resources are replaced with frozen copies, so
    /// nothing a screen holds is left behind in the old palette.
    public static void Apply(bool dark)
    {
        IsDark = dark;

        foreach (var (name, brush, dk, light) in Palette)
        {
            var colour = C(dark ? dk : light);

            if (brush is not null)
            {
                // This works because these brushes are never frozen; freezing one would make this
                // assignment throw.
                brush.Color = colour;                  // everything already holding this brush follows

            }

            if (Application.Current is not null)
            {
                // Each resource is replaced with a new frozen brush, so only dynamic references
                // follow the change; a static lookup keeps the old colour.
                Application.Current.Resources[name] = B(colour);
            }
        }

        ThemeChanged?.Invoke();
    }

    // The text of a theme setting — shared so the command line and the
    // window apply the same vocabulary rather than each growing its own.
    public static void ApplyTheme(string theme)
        => Apply(theme == "dark" || (theme != "light" && !SystemIsLight()));

    // Windows' own app-colour preference, for the "follow the system" case.
    static bool SystemIsLight()
    {
        try
        {
            // A missing key gives null, which counts as not light, so the app stays dark.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");

            // A value of 0 means the user chose the dark app colours for Windows
            return key?.GetValue("AppsUseLightTheme") is int d && d != 0;
        }
        catch
        {
            // Any failure reading the registry also counts as not light, giving the dark look.
            return false;
        }
    }

    static SolidColorBrush B(Color c)
    {
        var brush = new SolidColorBrush(c);
        // A frozen brush cannot be recoloured, which is why the palette's own brushes never pass
        // through here.
        brush.Freeze();                       // resources are read, never written

        return brush;
    }

    /// A colour at a given opacity — the quiet tints that cost nothing.
    public static SolidColorBrush Alpha(SolidColorBrush b, byte a)
    {
        // The source's alpha is replaced, not multiplied: Alpha(Good, 44) is Good at 44/255, about
        // 17% opacity. The result is frozen and does not follow a later theme change.
        var c = b.Color;
        return B(Color.FromArgb(a, c.R, c.G, c.B));
    }

    // -- Text --------------------------------------------------------------

    public static TextBlock T(string text, double size = 13, Brush? fg = null,
        bool bold = false, bool wrap = false, bool italic = false, bool log = false) => new()
        {
            Text = text,
            FontSize = size,
            Foreground = fg ?? Fg,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,

            // Rows stay one line and say so with an ellipsis rather than
            // stretching a card to fit whatever a customer's name ran to.
            TextTrimming = wrap || log ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextWrapping = wrap || log ? TextWrapping.Wrap : TextWrapping.NoWrap
        };

    public static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 11,
        Foreground = Dim,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 10)
    };

    // -- Cards -------------------------------------------------------------

    public static Border Card(UIElement child, double pad = 16) => new()
    {
        Background = Panel,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(pad),
        Child = child
    };

    /// A card with an upper-cased section title above its content — the one
    /// container the information screens are built from.
    public static Border Titled(string title, UIElement body)
    {
        var stack = new StackPanel();
        stack.Children.Add(Caption(title));
        stack.Children.Add(body);
        return Card(stack);
    }

    // -- Layout ------------------------------------------------------------

    // A vertical stack with consistent gaps, so screens read rhythmically
    // and no page has to thread Margin values through by hand.
    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();

        for (var i = 0; i < kids.Length; i++)
        {
            // The gap is added to each child's existing top margin except the first; passing the
            // same element through twice adds it twice.
            if (i > 0 && kids[i] is FrameworkElement fe)
            {
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
            }

            s.Children.Add(kids[i]);
        }

        return s;
    }

    // Equal-width children in one row, separated by `gap` — stat tiles and
    // button rows.
    public static Grid Row(double gap, double[]? weights, params UIElement[] kids)
    {
        var g = new Grid();

        for (var i = 0; i < kids.Length; i++)
        {
            // When weights are given they need at least one entry per child, or the index throws.
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(weights?[i] ?? 1, GridUnitType.Star)
            });

            if (kids[i] is FrameworkElement fe)
            {
                // The outer edges get no margin and each inner edge half the gap, e.g. a gap of 14
                // gives 7 + 7 between tiles. Any margin the child had is overwritten.
                fe.Margin = new Thickness(i == 0 ? 0 : gap / 2, 0, i == kids.Length - 1 ? 0 : gap / 2, 0);
            }

            Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }

        return g;
    }

    public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

    // Controls side by side on one line, separated by `gap`, each centred
    // vertically on the line.
    public static StackPanel Inline(double gap, params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };

        for (var i = 0; i < kids.Length; i++)
        {
            if (kids[i] is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;

                if (i > 0)
                {
                    // Unlike Row, this adds to the child's own left margin instead of replacing
                    // it.
                    fe.Margin = new Thickness(fe.Margin.Left + gap, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
                }
            }

            row.Children.Add(kids[i]);
        }

        return row;
    }

    // -- Pieces ------------------------------------------------------------

    // A row of actions with a note and a button — the bottom of every page
    // that writes. The button is docked right and the note before it;
    // whatever `left` is fills the rest on the left.
    public static DockPanel Bar(UIElement left, Button button, TextBlock note)
    {
        var bar = new DockPanel();

        // DockPanel stretches its children along the dock axis again after
        // measuring them, so a button is only its own width if it is told to.
        button.HorizontalAlignment = HorizontalAlignment.Right;
        // Order matters: right-docked children stack inward from the right in the order added, so
        // the button sits outermost and the note beside it. The last child, left, fills the rest.
        DockPanel.SetDock(button, Dock.Right);
        bar.Children.Add(button);

        note.VerticalAlignment = VerticalAlignment.Center;
        note.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(note, Dock.Right);
        bar.Children.Add(note);

        bar.Children.Add(left);
        return bar;
    }

    public static Button Ghost(string text) => new()
    {
        Content = text,
        Style = (Style)Application.Current.FindResource("Ghost")
    };

    public static TextBox Input(double width = 0, string tip = "")
    {
        var box = new TextBox
        {
            ToolTip = tip.Length > 0 ? tip : null
        };

        if (width > 0)
        {
            box.Width = width;
            box.HorizontalAlignment = HorizontalAlignment.Left;
        }

        return box;
    }

    // A dropdown. `pick` receives the index of the chosen item; a width of 0
    // fills the row.
    public static ComboBox Choice(string[] options, int initial, Action<int> pick, double width = 0)
    {
        var box = new ComboBox();

        if (width > 0)
        {
            box.Width = width;
            box.HorizontalAlignment = HorizontalAlignment.Left;
        }

        foreach (var o in options)
        {
            box.Items.Add(o);
        }

        // Clamped so an out-of-range initial selects nothing or the last item; with no options it
        // is -1. Set before the handler is attached, so the initial choice does not call pick.
        box.SelectedIndex = Math.Clamp(initial, -1, options.Length - 1);
        box.SelectionChanged += (_, _) =>
        {
            // A cleared selection (-1) is never reported.
            if (box.SelectedIndex >= 0)
            {
                pick(box.SelectedIndex);
            }
        };

        return box;
    }

    // A small button carrying a glyph — the show/hide eye, a refresh arrow.
    // `tip` says what it does, because the glyph rarely does on its own.
    public static Button Icon(string glyph, string tip) => new()
    {
        Content = glyph,
        ToolTip = tip,
        Style = (Style)Application.Current.FindResource("Icon"),
    };

    public static CheckBox Check(string text, bool on = false) => new()
    {
        Content = text,
        IsChecked = on,
        Foreground = Fg,
        FontSize = 13,
        Margin = new Thickness(0, 3, 0, 3)
    };

    // Open a file or a folder with whatever program Windows associates
    // with it.
    public static void OpenPath(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            })?.Dispose();
        }
        catch (Exception ex)
        {
            Say($"Could not open {path}: {ex.Message}", problem: true);
        }
    }

    /// Open Explorer with `path` already selected, so the reader sees the
    /// file rather than a folder they must search. Reports instead when the
    /// file has since gone away.
    public static void Reveal(string path)
    {
        try
        {
            // Checked first so a vanished path gets a plain message instead of an Explorer window.
            if (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path))
            {
                Say($"{path} is no longer there.", problem: true);
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = false
            })?.Dispose();
        }
        catch (Exception ex)
        {
            Say($"Could not open Explorer: {ex.Message}", problem: true);
        }
    }

    // A folder picker that can hand back several folders at once. Returns
    // what was chosen, or nothing when cancelled.
    public static string[] AskFolders(string title, bool many = true)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = title,
            Multiselect = many,
        };

        // An empty array on cancel, never null.
        return dlg.ShowDialog(Application.Current.MainWindow) is true ? dlg.FolderNames : [];
    }

    public static Ellipse Dot(Brush fill, double size = 10) => new()
    {
        Width = size,
        Height = size,
        Fill = fill,
        VerticalAlignment = VerticalAlignment.Center
    };

    // A coloured round-cornered square carrying no content — a colour swatch,
    // a tiny status key.
    public static Border Swatch(Brush fill, double size = 11) => new()
    {
        Width = size,
        Height = size,
        Background = fill,
        CornerRadius = new CornerRadius(3),
        VerticalAlignment = VerticalAlignment.Center,
    };

    // A row of mutually exclusive choices — a pill group. Each option is a
    // (label, value) pair; `pick` receives the chosen value. The radios are
    // linked by their own unique group name, so two groups on one page don't
    // couple to each other.
    public static StackPanel Pills((string Label, int Value)[] options, int initial,
        Action<int> pick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh GUID per group keeps two pill groups on one page from unchecking each other.
        var group = Guid.NewGuid().ToString();

        foreach (var (label, value) in options)
        {
            var pill = new RadioButton
            {
                Content = label,
                Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = group,
                IsChecked = value == initial,
                Tag = value,
            };

            pill.Checked += (_, _) => pick(value);
            row.Children.Add(pill);
        }

        return row;
    }

    // A save dialog for a CSV named after `name` and today's date.
    // null when cancelled — the caller does nothing rather than throwing.
    public static string? AskCsvFile(string name)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{name}-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV file (*.csv)|*.csv",
            DefaultExt = ".csv"
        };

        return dlg.ShowDialog() is true ? dlg.FileName : null;
    }

    // The status line — what the app is doing and what it found, and
    // whether that is a problem. Whoever shows it listens to MessageChanged.
    public static bool MessageIsProblem { get; private set; }
    public static event Action? MessageChanged;
    /// <summary>
    /// Replaces the previous message outright; listeners read Message and MessageIsProblem when the
    /// event fires.
    /// </summary>
    public static void Say(string text, bool problem = false)
    {
        Message = text;
        MessageIsProblem = problem;
        MessageChanged?.Invoke();
    }

    /// Label above a control, hint below — the unit every form in the app uses.
    public static StackPanel Field(string label, UIElement control, string? hint = null)
    {
        var s = new StackPanel();

        s.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = Dim,
            Margin = new Thickness(0, 0, 0, 5)
        });

        // Only a control given a fixed width is pulled left; one without a width keeps stretching
        // across the form.
        if (control is FrameworkElement fe && fe.Width > 0)
        {
            fe.HorizontalAlignment = HorizontalAlignment.Left;
        }

        s.Children.Add(control);

        if (hint is not null)
        {
            s.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 11.5,
                Foreground = Faint,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        return s;
    }


    /// <summary>
    /// Unlike Input, no left alignment is set here; Field does that for any control with a width.
    /// </summary>
    public static PasswordBox Secret(double width = 0)
    {
        var box = new PasswordBox();

        if (width > 0)
        {
            box.Width = width;
        }

        return box;
    }

    public static Slider Slide(double min, double max, double value,
        Action<double> moved, double width = 200)
    {
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = value,
            Width = width,
            VerticalAlignment = VerticalAlignment.Center,

            // A click on the track is the point asked for, as in every tool.
            IsMoveToPointEnabled = true
        };

        // Value is set before this handler is attached, so creating the slider never calls moved.
        slider.ValueChanged += (_, e) => moved(e.NewValue);
        return slider;
    }

    /// A tinted capsule carrying text — count, warning marker.
    public static Border Badge(string text, SolidColorBrush colour, string? tip = null) => new()
    {
        Background = Alpha(colour, 44),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(8, 2, 8, 2),
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = tip,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = colour,
            FontWeight = FontWeights.SemiBold
        }
    };

    /// A save dialog for a PDF, defaulting to `suggested`'s folder and name.
    /// Returns null on cancel.
    public static string? AskPdfFile(string suggested)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = System.IO.Path.GetFileName(suggested),
            InitialDirectory = System.IO.Path.GetDirectoryName(suggested) ?? "",
            Filter = Ux.PdfFilter,
            DefaultExt = ".pdf",
            AddExtension = true,
            OverwritePrompt = true
        };

        return dlg.ShowDialog(Application.Current.MainWindow) is true
            ? dlg.FileName
            : null;
    }
}

/// One figure with its label and a line of what it means underneath.
public sealed class Stat : StackPanel
{
    readonly TextBlock _value, _sub;

    public Stat(string label, double size = 24, bool wrap = true)
    {
        Children.Add(Kit.T(label, 12, Kit.Dim));
        // The dash shows until Set gives a value.
        Children.Add(_value = Kit.T("–", size, bold: true));
        Children.Add(_sub = Kit.T("", 12, Kit.Dim, wrap: wrap));
        _sub.Visibility = Visibility.Collapsed;
    }

    public void Set(string value, string? sub = null, Brush? color = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? Kit.Fg;

        _sub.Text = sub ?? "";
        // The tooltip repeats the sub line, so the whole text can be read when wrap is off and it
        // is trimmed.
        ToolTip = string.IsNullOrEmpty(sub) ? null : sub;
        _sub.Visibility = string.IsNullOrEmpty(sub)
            ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// A horizontal bar at a percentage, with a colour.
public sealed class Meter : Border
{
    double _pct;
    readonly Border _fill = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        CornerRadius = new CornerRadius(4)
    };

    public Meter(double height = 8)
    {
        Height = height;
        Background = Kit.Panel2;
        CornerRadius = new CornerRadius(4);
        Child = _fill;
        _fill.Background = Kit.Accent;

        // ActualWidth is 0 until layout, so the fill is recomputed on every resize: 37.5% of a
        // 200-pixel meter is 75 pixels.
        SizeChanged += (_, _) => Apply();
    }

    public void Set(double pct, Brush? color = null)
    {
        // NaN draws as empty; anything outside 0–100 is held at the nearest end.
        _pct = double.IsNaN(pct) ? 0 : Math.Clamp(pct, 0, 100);
        _fill.Background = color ?? Kit.Accent;
        Apply();
    }

    void Apply() => _fill.Width = Math.Max(0, ActualWidth * _pct / 100);
}

/// A flat table — a document's totals, the licence comparison. WPF's DataGrid
/// carries its own white chrome across every theme and columns it can neither
/// right-align nor de-emphasise without template surgery; this is the whole
/// widget instead, on palette resources, so it matches by construction.
///
/// `cols` gives each column a name, a width weight and an alignment. Rows are
/// string arrays in column order; `color` optionally tints a cell.
public sealed class Table : Grid
{
    readonly (string Name, double Weight, bool Right)[] _cols;

    public Table(params (string Name, double Weight, bool Right)[] cols)
    {
        _cols = cols;

        foreach (var c in cols)
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(c.Weight, GridUnitType.Star)
            });

        SetRows(Array.Empty<string[]>());
    }

    public void SetRows(IReadOnlyList<string[]> rows,
        Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.")
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 is always defined, even with no header, so data and the empty note always start at
        // row 1.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Header names every data column. A nameless column — the comparison's first —
        // shows no label rather than one the data has no cell for.
        if (_cols.Any(c => c.Name != ""))
        {
            for (var c = 0; c < _cols.Length; c++)
                Add(Kit.T(_cols[c].Name, 11.5, Kit.Dim, bold: true), 0, c,
                    top: 0, bottom: 8);

            // The rule shares row 0 with the header, pinned to its bottom, rather than taking a
            // row of its own.
            var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }

        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var note = Kit.T(empty, 12.5, Kit.Faint);
            note.Margin = new Thickness(0, 10, 0, 4);
            SetRow(note, 1);
            SetColumnSpan(note, _cols.Length);
            Children.Add(note);
            return;
        }

        for (var r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Cells past the last column are ignored and short rows leave later columns blank.
            for (var c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                var text = rows[r][c];

                // The first column is what the row is _about_ — a total, a
                // feature — so it carries the text colour; the rest are figures
                // and sit in the softer one. A tint from `color` wins.
                var size = 12.5;
                Brush? fg = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);

                // r + 1 skips the header row.
                Add(Kit.T(text, size, fg), r + 1, c, 7, 0);
            }
        }
    }

    void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column but the first is set off 8 pixels from its neighbour.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        SetRow(t, row);
        SetColumn(t, col);
        Children.Add(t);
    }
}
