/*
 * Provides a modal window base: a bold title, a caller-supplied body and a right-aligned button
 * row. The row always holds a close or cancel button and, when a confirm label is given, an OK
 * button. OK sets DialogResult to true only after the virtual Accept agrees, so subclasses can
 * keep the dialog open. Inform and Confirm wrap plain text in it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Drabedex.Ui
{
    /// <summary>A dialog: titled, with a body, and close/confirm buttons at the bottom right.</summary>
    public class Dialog : Window
    {
        protected readonly StackPanel Buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        protected readonly Button CloseButton;

        public Dialog(Window owner, string title, UIElement body, string confirm, double width = 600, string cancel = null)
        {
            Title = "Drabedex";
            // A hidden or null owner is dropped. The dialog then centres on screen and gets its
            // own taskbar entry.
            Owner = owner is { IsVisible: true } ? owner : null;
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.Height;
            Width = width;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = Owner == null;
            Background = Kit.Bg;
            FontFamily = new FontFamily("Segoe UI");
            UseLayoutRounding = true;
            try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/drabedex.ico")); } catch { }

            // The label is the caller's cancel text if given. Otherwise it is "Close" when there
            // is no confirm button and "Cancel" when there is one.
            CloseButton = Kit.Ghost(cancel ?? (confirm == null ? "Close" : "Cancel"));
            // IsCancel lets Esc close the dialog. The button is also the Enter default when it is
            // the only one.
            CloseButton.IsCancel = true;
            CloseButton.IsDefault = confirm == null;
            Buttons.Children.Add(CloseButton);
            if (confirm != null)
            {
                var ok = new Button { Content = confirm, Margin = new Thickness(10, 0, 0, 0), IsDefault = true };
                // Setting DialogResult closes a modal window. When Accept returns false, the click
                // leaves the dialog open.
                ok.Click += delegate(object _, RoutedEventArgs _) { if (Accept()) DialogResult = true; };
                Buttons.Children.Add(ok);
            }

            var page = new Border { Background = Kit.Bg, Padding = new Thickness(24) };
            page.Child = Kit.Stack(12, Kit.T(title, 17, bold: true, wrap: true), body, Buttons);
            Content = page;
            // The title bar is given the theme colour once the handle exists, as for the main
            // window.
            SourceInitialized += delegate(object _, EventArgs _) { MainWindow.TitleBar(this); };
        }

        /// <summary>Runs before the dialog closes with OK. Returning false keeps the dialog open.</summary>
        protected virtual bool Accept() => true;

        public static Border Box(params UIElement[] kids) => new Border
        {
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12),
            Child = Kit.Stack(6, kids)
        };

        // ------------------------------------------------------------ convenience

        public static void Inform(Window owner, string title, string text) =>
            new Dialog(owner, title, Kit.T(text, 13, Kit.Dim, wrap: true), null).ShowDialog();

        /// <summary>
        /// Returns true only when OK was accepted. Cancel, Esc or closing the window all give
        /// false.
        /// </summary>
        public static bool Confirm(Window owner, string title, string text, string confirm) =>
            new Dialog(owner, title, Kit.T(text, 13, Kit.Dim, wrap: true), confirm).ShowDialog() == true;
    }
}
