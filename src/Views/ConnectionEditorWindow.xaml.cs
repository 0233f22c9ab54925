/*
 * Code-behind for the connection editor dialog, bound to the view model it is given. It routes
 * pasted URLs to ApplyHostUrl, stores a picked key file in PrivateKeyPath, and on Save passes the
 * password box contents to TryApply.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Mrdp.ViewModels;

namespace Mrdp.Views;

public partial class ConnectionEditorWindow : Window
{
    private readonly ConnectionEditorViewModel _vm;

    public ConnectionEditorWindow(ConnectionEditorViewModel vm)
    {
        InitializeComponent();
        // SourceInitialized fires once the native window handle exists, before the window is
        // shown.
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        _vm = vm;
        DataContext = vm;

        // A pasted connection URL is handed to the view model (see ApplyHostUrl).
        DataObject.AddPastingHandler(HostInput, (_, e) =>
        {
            // The paste is cancelled only when ApplyHostUrl accepts the text. Otherwise the normal
            // paste into HostInput goes ahead.
            if (e.DataObject.GetData(DataFormats.UnicodeText) is string text
                && text.Contains("://")
                && _vm.ApplyHostUrl(text))
                e.CancelCommand();
        });
    }

    private void BrowseKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select private key file",
            Filter = "Key files (*.pem;*.key;id_*)|*.pem;*.key;id_*|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) == true) _vm.PrivateKeyPath = dialog.FileName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal window with a true result. When TryApply returns
        // false, the dialog stays open.
        if (_vm.TryApply(PasswordInput.Password))
            DialogResult = true;
    }
}
