/*
 * Loads a text file, by name, into Body when the window is built. If the file is missing, it shows
 * a not-found message with the full path instead of throwing.
 */
using System.IO;
using System.Windows;

namespace Mrdp.Views;

public partial class DocumentWindow : Window
{
    public DocumentWindow(string title, string documentFileName)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        Title = title;

        // Documents ship in a "docs" folder next to the executable.
        string path = Path.Combine(AppContext.BaseDirectory, "docs", documentFileName);
        Body.Text = File.Exists(path) ? File.ReadAllText(path) : $"Document not found: {path}";
    }
}
