/*
 * Modal dialog that collects a PIN, optionally twice for confirmation, and lets the user reveal
 * each entry. Each PIN field is a PasswordBox paired with a TextBox. SetupVisibilityToggle keeps
 * each pair in sync, swaps which one is shown and carries the caret position across. OnOkClick
 * reads whichever control is visible, rejects mismatched confirmations inside the dialog, and on
 * success stores the PIN and sets DialogResult to true. Cancel sets it to false and leaves PIN
 * unset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NeuroTrac.Framework;

namespace NeuroTracServer.Views
{
    /// <summary>
    /// Interaction logic for PinInputDialog.xaml
    /// </summary>
    public partial class PinInputDialog : Window
    {
        public string PIN { get; set; }
        private readonly bool _requireConfirmation;

        public PinInputDialog(string title, string prompt, bool requireConfirmation = false)
        {
            InitializeComponent();
            
            _requireConfirmation = requireConfirmation;
            
            Title = title;
            
            // Get translated prompts (fallback to default if not available)
            var confirmPinPrompt = NeuroTrac.Localization.Translate.String("ConfirmPIN") ?? "Confirm PIN:";
            
            // DataContext is an anonymous object, so the view can bind to these values by name but
            // nothing can change them later.
            DataContext = new
            {
                Title = title,
                Prompt = prompt,
                ConfirmPinPrompt = confirmPinPrompt
            };

            if (requireConfirmation)
            {
                ConfirmPinLabel.Visibility = Visibility.Visible;
                ConfirmPinGrid.Visibility = Visibility.Visible;
            }

            SetupVisibilityToggle(TogglePinVisibility, PinInput, PinInputVisible);
            SetupVisibilityToggle(ToggleConfirmPinVisibility, ConfirmPinInput, ConfirmPinInputVisible);

            OK.Click += OnOkClick;
            Cancel.Click += (s, e) => { DialogResult = false; };
        }

        private void SetupVisibilityToggle(System.Windows.Controls.Primitives.ToggleButton toggle, PasswordBox passwordBox, TextBox textBox)
        {
            var icon = toggle.Content as System.Windows.Shapes.Path;
            // Both handlers capture this, so each field pair keeps its own saved caret. The value
            // -1 means no position has been saved yet, and the caret then goes to the end.
            int savedCaretIndex = -1;

            toggle.Checked += (s, e) =>
            {
                // Update icon to "show" state (blue)
                if (icon != null)
                {
                    icon.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078D4"));
                }
                
                // This copy happens while the text box is still hidden, so the TextChanged handler
                // below does not write it straight back.
                textBox.Text = passwordBox.Password;
                passwordBox.Visibility = Visibility.Collapsed;
                textBox.Visibility = Visibility.Visible;
                textBox.Focus();
                // A saved index beyond the current text is clamped; for example, 8 on a
                // 5-character PIN gives 5.
                textBox.CaretIndex = savedCaretIndex >= 0 ? Math.Min(savedCaretIndex, textBox.Text.Length) : textBox.Text.Length;
            };

            toggle.Unchecked += (s, e) =>
            {
                // Save caret position before hiding
                savedCaretIndex = textBox.CaretIndex;
                
                // Update icon to "hide" state (gray)
                if (icon != null)
                {
                    icon.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666"));
                }
                
                // Copying back here and in TextChanged keeps the PasswordBox current, which
                // OnOkClick relies on whenever the box is shown.
                passwordBox.Password = textBox.Text;
                textBox.Visibility = Visibility.Collapsed;
                passwordBox.Visibility = Visibility.Visible;
                passwordBox.Focus();
                
                // Restore caret position
                SetPasswordBoxCaretIndex(passwordBox, savedCaretIndex);
            };

            textBox.TextChanged += (s, e) =>
            {
                // Sync text box to password box when typing in visible mode
                if (textBox.Visibility == Visibility.Visible)
                {
                    passwordBox.Password = textBox.Text;
                }
            };

        }

        /// <summary>
        /// PasswordBox has no public caret setter, so its non-public Select method is called with a
        /// zero length, which places the caret at index. If the method is not found or throws, the
        /// caret stays where focus left it.
        /// </summary>
        private void SetPasswordBoxCaretIndex(PasswordBox passwordBox, int index)
        {
            try
            {
                var selectMethod = typeof(PasswordBox).GetMethod("Select", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                selectMethod?.Invoke(passwordBox, new object[] { index, 0 });
            }
            catch
            {
                // Ignore any reflection errors
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            string pin = PinInputVisible.Visibility == Visibility.Visible 
                ? PinInputVisible.Text 
                : PinInput.Password;

            if (_requireConfirmation)
            {
                string confirmPin = ConfirmPinInputVisible.Visibility == Visibility.Visible 
                    ? ConfirmPinInputVisible.Text 
                    : ConfirmPinInput.Password;
                
                // Returning without setting DialogResult keeps the dialog open so the user can
                // correct the entries.
                if (pin != confirmPin)
                {
                    // Show error message inside the dialog
                    ErrorMessage.Text = NeuroTrac.Localization.Translate.String("PINsDoNotMatch") ?? "PINs do not match. Please try again.";
                    ErrorMessage.Visibility = Visibility.Visible;
                    return;
                }
            }
            
            PIN = pin;
            // Setting DialogResult closes a dialog shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
