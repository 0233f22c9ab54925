/*
 * Shows a modal prompt with a message, optionally a text or password field, and an optional Cancel
 * button. Callers read InputText after ShowDialog returns true, which only the OK button sets.
 */
using System.Windows;

namespace Mrdp.Views;

/// <summary>Single-value input/confirmation dialog.</summary>
public partial class PromptDialog : Window
{
    private readonly bool _isPassword;

    /// <summary>
    /// Reads whichever field was used: the password box when isPassword was set, otherwise the text
    /// box.
    /// </summary>
    public string InputText => _isPassword ? PasswordInput.Password : InputBox.Text;

    public PromptDialog(string title, string message, string initial = "",
        bool showInput = true, bool isPassword = false, bool showCancel = true)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        Title = title;
        MessageText.Text = message;
        _isPassword = isPassword;

        if (!showCancel) CancelButton.Visibility = Visibility.Collapsed;
        // Returning early means initial is ignored and the password box keeps its markup
        // visibility.
        if (!showInput)
        {
            InputBox.Visibility = Visibility.Collapsed;
            return;
        }

        if (isPassword)
        {
            InputBox.Visibility = Visibility.Collapsed;
            PasswordInput.Visibility = Visibility.Visible;
            // Focus is requested on Loaded, once the window is shown.
            Loaded += (_, _) => PasswordInput.Focus();
        }
        else
        {
            InputBox.Text = initial;
            // Selecting all lets typing replace the initial text.
            InputBox.SelectAll();
            Loaded += (_, _) => InputBox.Focus();
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
