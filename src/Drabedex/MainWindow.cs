/*
 * Builds the app's main window: a 200-pixel sidebar with one radio button per page, and a right
 * column with a read-only banner that is usually hidden, a title row and the open page. Each page
 * is registered once under a string key. Selecting its radio button by click, Go, Kit.Navigate or
 * Ctrl+digit runs Show, which moves the page into a scrolling host or a filling host. Licence
 * state is re-read on Licensing.Changed and on a 30-second timer, and a switch into or out of
 * read-only mode reaches every page. The status line and business label follow Kit and Session
 * events.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using Drabedex.Core;
using Drabedex.Ui;
using Mint.Client;

namespace Drabedex
{
    /// <summary>Drabedex's window: the pages in a sidebar on the left, the open page on the right.</summary>
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// Pages and sidebar buttons are added together under the same key by Add. _pages backs
        /// Ctrl+digit and PageKeys, and _nav backs Go.
        /// </summary>
        private readonly Dictionary<string, PageBase> _pages = new Dictionary<string, PageBase>();
        private readonly Dictionary<string, RadioButton> _nav = new Dictionary<string, RadioButton>();
        /// <summary>
        /// _scroll and _fill share one grid cell. Show makes exactly one of them visible, depending
        /// on whether the page sets Fills.
        /// </summary>
        private readonly ScrollViewer _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(26, 0, 14, 0) };
        private readonly Border _fill = new Border { Padding = new Thickness(26, 0, 26, 16) };
        private readonly TextBlock _title = Kit.T("", 22, null, true);
        private readonly TextBlock _where = Kit.T("Everything stays on this PC", 12.5, Kit.Dim);
        private readonly TextBlock _status = Kit.T("Ready", 12, Kit.Dim, wrap: true);
        private readonly System.Windows.Shapes.Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
        private readonly TextBlock _licence = Kit.T("", 12, Kit.Dim, true, true);
        private readonly Border _readOnly;
        /// <summary>
        /// Polls the licence state every 30 seconds as well as on Licensing.Changed, so a change
        /// that raises no event still reaches the window.
        /// </summary>
        private readonly DispatcherTimer _licenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private PageBase _current;
        /// <summary>
        /// Read-only state at the last check. ApplyLicence uses it to react only when the state
        /// flips.
        /// </summary>
        private bool _wasReadOnly;

        public MainWindow()
        {
            Title = "Drabedex";
            // The window opens at 1480×920 or at the work area less 24 pixels, whichever is
            // smaller in each direction.
            Width = Math.Min(1480, SystemParameters.WorkArea.Width - 24);
            Height = Math.Min(920, SystemParameters.WorkArea.Height - 24);
            MinWidth = 1080;
            MinHeight = 640;
            Background = Kit.Bg;
            FontFamily = new FontFamily("Segoe UI");
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            PreviewKeyDown += delegate(object _, KeyEventArgs e)
            {
                // Ctrl+1 to Ctrl+9 jump to pages. Keys typed into a TextBox are left alone so they
                // still reach the text.
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key >= Key.D1 && e.Key <= Key.D9
                    && !(e.OriginalSource is TextBox))
                {
                    var keys = _pages.Keys.ToList();
                    // Ctrl+3 gives index 2, the third key _pages yields. A digit past the page
                    // count is still marked handled but navigates nowhere.
                    int index = e.Key - Key.D1;
                    if (index < keys.Count) Go(keys[index]);
                    e.Handled = true;
                }
            };

            // The banner must exist before BuildApp, which docks it at the top of the right
            // column.
            _readOnly = ReadOnlyBanner();
            Content = BuildApp();
            Licensing.Changed += ApplyLicence;
            _licenceTimer.Tick += delegate(object _, EventArgs _) { ApplyLicence(); };
            _licenceTimer.Start();
            // Seeding _wasReadOnly first means the ApplyLicence call below only sets the banner
            // and label. Startup is not treated as a change, so nothing is logged and no page is
            // invalidated.
            _wasReadOnly = Licensing.ReadOnly;
            ApplyLicence();
            // The window handle does not exist until SourceInitialized, so TitleBar waits for it
            // there. A theme change repeats it.
            SourceInitialized += delegate(object _, EventArgs _) { TitleBar(this); };
            Kit.ThemeChanged += delegate { TitleBar(this); };
            // If the icon cannot be loaded, the exception is swallowed and the window keeps its
            // default icon.
            try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/drabedex.ico")); } catch { }
        }

        // ---------------------------------------------------------------- licence

        /// <summary>The strip shown when Drabedex is read-only - that is, the trial is over and there
        /// is no licence.</summary>
        private Border ReadOnlyBanner()
        {
            // Built collapsed. ApplyLicence shows it whenever Licensing.ReadOnly is true.
            var text = Kit.T("Drabedex is in read-only mode: the trial has ended and there is no licence on this PC. "
                + "Everything already here can be viewed, printed, exported and backed up. Enter a licence key to add "
                + "or change anything.", 12.5, wrap: true);
            text.VerticalAlignment = VerticalAlignment.Center;
            var enter = new Button { Content = "Enter licence key", Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var buy = Kit.Ghost("Buy");
            buy.Margin = new Thickness(8, 0, 0, 0);
            buy.VerticalAlignment = VerticalAlignment.Center;
            enter.Click += delegate(object _, RoutedEventArgs _) { Go("Licence"); };
            buy.Click += delegate(object _, RoutedEventArgs _) { Kit.OpenPath(Licensing.StoreUrl); };

            var row = new DockPanel();
            // Both buttons dock right in the order added, so Buy sits at the far edge and the
            // enter button is just left of it. The text fills what remains.
            DockPanel.SetDock(buy, Dock.Right);
            DockPanel.SetDock(enter, Dock.Right);
            row.Children.Add(buy);
            row.Children.Add(enter);
            row.Children.Add(text);

            return new Border
            {
                Background = Kit.Selected,
                BorderBrush = Kit.Accent,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(26, 10, 26, 10),
                Child = row,
                Visibility = Visibility.Collapsed
            };
        }

        /// <summary>The licence state changed - a key was entered, or the trial has come to an end.</summary>
        private void ApplyLicence()
        {
            var status = Licensing.Status;
            bool readOnly = Licensing.ReadOnly;

            _readOnly.Visibility = readOnly ? Visibility.Visible : Visibility.Collapsed;
            _licence.Text = Licensing.ShortLabel(status);
            // The label is drawn dim only in the NotActivated state. Every other state uses the
            // accent colour.
            _licence.Foreground = status.State == LicenceState.NotActivated ? Kit.Dim : Kit.Accent;

            // The work below runs only on a transition. Later timer ticks with the same state just
            // refresh the banner and label.
            if (readOnly != _wasReadOnly)
            {
                // Tell the pages, and the one on screen at once.
                _wasReadOnly = readOnly;
                Log.Write(readOnly ? "Drabedex is now read-only: no trial left and no licence."
                                   : "Drabedex is writable again.");
                Writers.Apply();
                // Every registered page is invalidated, not just the visible one, so hidden pages
                // also pick up the new state.
                foreach (var page in _pages.Values) page.Invalidate();
                _current?.Catch();
            }
        }

        private Grid BuildApp()
        {
            Add("Dashboard", "\uE80F", new DashboardPage());
            Add("Documents", "\uE8A5", new DocumentsPage());
            Add("Customers", "\uE716", new CustomersPage());
            Add("Items", "\uE8FD", new ItemsPage());
            Add("Dues", "\uE8C7", new DuesPage());
            Add("Reports", "\uE9D2", new ReportsPage());
            Add("Recurring", "\uE8EE", new RecurringPage());
            Add("Business", "\uE80B", new BusinessPage());
            Add("Tax", "\uE8EF", new TaxTablesPage());
            Add("Backup", "\uE74E", new BackupPage());
            Add("Settings", "\uE713", new SettingsPage());
            Add("Licence", "\uE8D7", new LicencePage());
            // Lets code outside the window change page by key through the same Go path as the
            // sidebar.
            Kit.Navigate = Go;

            var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
            brand.Children.Add(Logo(26));
            var name = Kit.T("Drabedex", 19, null, true);
            name.Margin = new Thickness(11, 0, 0, 0);
            name.VerticalAlignment = VerticalAlignment.Center;
            brand.Children.Add(name);

            var nav = new StackPanel();
            foreach (var rb in _nav.Values) nav.Children.Add(rb);

            var status = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
            _statusDot.VerticalAlignment = VerticalAlignment.Top;
            _statusDot.Margin = new Thickness(0, 4, 9, 0);
            DockPanel.SetDock(_statusDot, Dock.Left);
            status.Children.Add(_statusDot);
            _status.MaxHeight = 120;
            status.Children.Add(_status);

            _licence.Margin = new Thickness(22, 0, 14, 0);
            _licence.Cursor = Cursors.Hand;
            _licence.MouseLeftButtonUp += delegate(object _, System.Windows.Input.MouseButtonEventArgs _) { Go("Licence"); };

            var side = new DockPanel { Background = Kit.Side };
            // Docking order decides the layout. The brand sits at the top, status at the very
            // bottom and the licence label just above it, because it is docked bottom after
            // status. The nav list takes the remaining height.
            DockPanel.SetDock(brand, Dock.Top);
            DockPanel.SetDock(status, Dock.Bottom);
            DockPanel.SetDock(_licence, Dock.Bottom);
            side.Children.Add(brand);
            side.Children.Add(status);
            side.Children.Add(_licence);
            side.Children.Add(nav);

            var titleRow = new DockPanel { Margin = new Thickness(26, 18, 26, 12) };
            _where.VerticalAlignment = VerticalAlignment.Bottom;
            _where.Margin = new Thickness(0, 0, 0, 4);
            DockPanel.SetDock(_where, Dock.Right);
            titleRow.Children.Add(_where);
            titleRow.Children.Add(_title);

            var right = new DockPanel();
            // The banner docks above the title row. While collapsed it takes no space, so the
            // title moves up.
            DockPanel.SetDock(_readOnly, Dock.Top);
            DockPanel.SetDock(titleRow, Dock.Top);
            right.Children.Add(_readOnly);
            right.Children.Add(titleRow);
            var stack = new Grid();
            stack.Children.Add(_scroll);
            stack.Children.Add(_fill);
            right.Children.Add(stack);

            var all = new Grid { Background = Kit.Bg };
            all.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            all.ColumnDefinitions.Add(new ColumnDefinition());
            // A one-pixel line aligned to the right edge of column 0 divides the sidebar from the
            // page area.
            var edge = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
            all.Children.Add(side);
            all.Children.Add(edge);
            Grid.SetColumn(right, 1);
            all.Children.Add(right);

            Kit.MessageChanged += ShowStatus;
            Session.BusinessChanged += ShowStatus;
            // Checking the first sidebar button fires its Checked handler, which runs Show. A page
            // is therefore on screen, and _current set, before the window opens.
            _nav.Values.First().IsChecked = true;
            ShowStatus();
            return all;
        }

        /// <summary>Drabedex's own logo at the given size.</summary>
        public static UIElement Logo(double size)
        {
            var image = new Image { Width = size, Height = size,
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")) };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            return image;
        }

        private void ShowStatus()
        {
            // The dot is grey with no message, Watch when the message is a problem, and Good
            // otherwise.
            _statusDot.Fill = Kit.Message.Length == 0 ? Kit.Grey : Kit.MessageIsProblem ? Kit.Watch : Kit.Good;
            _status.Text = Kit.Message.Length > 0 ? Kit.Message : "Ready";
            var b = Session.Business;
            // A business named X with GSTIN G reads "X   G". With an empty GSTIN it reads just
            // "X", and with no business the default text returns.
            _where.Text = b != null ? b.Name + (b.Gstin.Length > 0 ? "   " + b.Gstin : "") : "Everything stays on this PC";
        }

        /// <summary>Registers a page and its button in the sidebar.</summary>
        private void Add(string key, string glyph, PageBase page)
        {
            _pages[key] = page;
            // The glyph travels in Tag for the "Nav" style to use. FindResource throws if the
            // application resources lack that style.
            var rb = new RadioButton { Content = page.Title, Tag = glyph, Style = (Style)Application.Current.FindResource("Nav"),
                GroupName = "Nav" };
            // The handler captures this page's key. The shared GroupName unchecks the previous
            // button, so only one page is selected at a time.
            rb.Checked += delegate(object _, RoutedEventArgs _) { Show(key); };
            _nav[key] = rb;
        }

        public IEnumerable<string> PageKeys => _pages.Keys;

        public void Stage()
        {
            // Forwards to the page on screen. It does nothing if no page has been shown.
            _current?.Stage();
        }

        public void Go(string key)
        {
            // Setting IsChecked raises Checked only when the value changes. Going to the page
            // already shown therefore does nothing, and an unknown key is ignored.
            if (_nav.TryGetValue(key, out var rb)) rb.IsChecked = true;
        }

        private void Show(string key)
        {
            _current = _pages[key];
            _title.Text = _current.Title;
            // A WPF element may have only one parent. The page is detached from its previous
            // Border host, a scroll wrapper or _fill, before it is placed again.
            if (_current.Parent is Border old) old.Child = null;
            _scroll.Content = null;
            _fill.Child = null;
            if (_current.Fills)
            {
                _fill.Child = _current;
                _fill.Visibility = Visibility.Visible;
                _scroll.Visibility = Visibility.Collapsed;
            }
            else
            {
                // A fresh padded Border wraps the page on each visit, and the scroll offset is
                // reset so the page opens at its top.
                _scroll.Content = new Border { Child = _current, Padding = new Thickness(0, 0, 12, 26) };
                _scroll.ScrollToTop();
                _scroll.Visibility = Visibility.Visible;
                _fill.Visibility = Visibility.Collapsed;
            }
            _current.Shown();
            _current.Catch();
        }

        /// <summary>Gives the window a dark title bar when the dark theme is on. Windows, not
        /// XAML, draws the caption of a window, so this is the part that needs asking.</summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(System.IntPtr hwnd, int attr, ref int value, int size);

        public static void TitleBar(Window window)
        {
            try
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                // Before SourceInitialized the handle is zero and there is nothing to set.
                if (hwnd == System.IntPtr.Zero) return;
                int dark = Kit.IsDark ? 1 : 0;
                // Attribute 20 is tried first. Only if that call returns nonzero is the same value
                // sent as attribute 19. Any exception from the call is swallowed.
                if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
            }
            catch { }
        }
    }
}
