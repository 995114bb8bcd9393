/*
 * Prompts for a password in a modal dialog. Ask builds the body panel first, creates the dialog,
 * then fills the panel with the lead text, the password box and an optional note. The box is an
 * instance field, reachable only once the dialog exists. Accept refuses an empty password, so OK
 * does nothing until something is typed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Drabedex.Ui
{
    /// <summary>Asks for a password and returns it, or null if the dialog is cancelled.</summary>
    public sealed class PasswordDialog : Dialog
    {
        private readonly PasswordBox _box = Kit.Secret(0);

        private PasswordDialog(Window owner, string title, UIElement body, string confirm)
            : base(owner, title, body, confirm, 520)
        {
        }

        public static string Ask(Window owner, string title, string lead, string note = "", string confirm = "Open")
        {
            // The panel is passed empty to the constructor and filled afterwards, since _box
            // belongs to the dialog instance.
            var stack = new StackPanel();
            var dialog = new PasswordDialog(owner, title, stack, confirm);
            stack.Children.Add(Kit.T(lead, 13, Kit.Dim, wrap: true));
            stack.Children.Add(new Border { Height = 10 });
            stack.Children.Add(dialog._box);
            // An empty note adds nothing. Any other note appears under the box in the Bad colour.
            if (note.Length > 0)
            {
                var warning = Kit.T(note, 12.5, Kit.Bad, wrap: true);
                warning.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(warning);
            }
            dialog.Loaded += delegate(object _, RoutedEventArgs _) { dialog._box.Focus(); };
            // Gives the typed password on OK and null on cancel or close.
            return dialog.ShowDialog() == true ? dialog._box.Password : null;
        }

        protected override bool Accept() => _box.Password.Length > 0;
    }
}
