/*
 * Edits a SavedCommand in place: the constructor fills the boxes from it, and Save writes trimmed
 * values back and closes with DialogResult true unless the command text is blank.
 */
using System.Windows;
using Mrdp.Models;

namespace Mrdp.Views;

public partial class CommandEditorWindow : Window
{
    private readonly SavedCommand _command;

    public CommandEditorWindow(SavedCommand command, bool isNew)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        _command = command;
        Title = isNew ? "New Command" : "Edit Command";
        NameBox.Text = command.Name;
        DescriptionBox.Text = command.Description;
        CommandBox.Text = command.CommandText;
        Loaded += (_, _) => NameBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CommandBox.Text))
        {
            ErrorText.Text = "Command is required.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        _command.CommandText = CommandBox.Text.TrimEnd();
        // A blank name falls back to the first command line, so "dir /s\nexit" is named "dir /s";
        // CommandText is set first so this reads the trimmed text.
        _command.Name = string.IsNullOrWhiteSpace(NameBox.Text)
            ? _command.CommandText.Split('\n')[0].Trim()
            : NameBox.Text.Trim();
        _command.Description = DescriptionBox.Text.Trim();
        DialogResult = true;
    }
}
