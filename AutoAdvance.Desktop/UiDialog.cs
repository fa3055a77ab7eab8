using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AutoAdvance.Desktop;

/// <summary>
/// Questions and notices in a small themed window instead of MessageBox, whose colours and button
/// texts follow Windows rather than the chosen theme and language.
/// </summary>
internal static class UiDialog
{
    internal static MessageBoxResult Show(Window owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        => Ask<MessageBoxResult>(owner, message, title, buttons switch
        {
            MessageBoxButton.OKCancel => [("OK", MessageBoxResult.OK), ("Cancel", MessageBoxResult.Cancel)],
            MessageBoxButton.YesNo => [("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No)],
            MessageBoxButton.YesNoCancel => [("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No), ("Cancel", MessageBoxResult.Cancel)],
            _ => [("OK", MessageBoxResult.OK)]
        });

    internal static EditDecision Unsaved(Window owner)
        => Ask<EditDecision>(owner, L.T("UnsavedPrompt"), L.T("EditorTitle"),
            [(nameof(EditDecision.Save), EditDecision.Save), (nameof(EditDecision.Discard), EditDecision.Discard), (nameof(EditDecision.Cancel), EditDecision.Cancel)]);

    /// <summary>
    /// The first choice is the default button. Closing the window, or Escape, gives the last
    /// choice, as a message box gives No or Cancel. Every button closes the dialog from its own
    /// Click handler, so a click raised on the button works like a real one.
    /// </summary>
    static T Ask<T>(Window owner, string message, string title, (string Key, T Value)[] choices)
    {
        // A self-test answers through the Prompt of the capture window that owns the dialog,
        // directly or through an editor, instead of a click; the answer is used once.
        for (var window = owner; window != null; window = window.Owner)
            if (window is MainWindow { Prompt.Answer: { } answer } main) { main.Prompt.Answer = null; return choices.Single(c => c.Key == answer).Value; }
        var result = choices[^1].Value;
        var dialog = new Window
        {
            Owner = owner, Title = title, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        dialog.SetResourceReference(Window.BackgroundProperty, "Surface");
        dialog.SetResourceReference(Window.ForegroundProperty, "Text");
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 460, Margin = new Thickness(0, 0, 0, 16) });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (key, value) in choices)
        {
            var button = new Button { Content = L.T(key), MinWidth = 90, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = row.Children.Count == 0 };
            button.Click += (_, _) => { result = value; dialog.Close(); };
            row.Children.Add(button);
        }
        root.Children.Add(row);
        dialog.Content = root;
        dialog.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { dialog.Close(); e.Handled = true; } };
        dialog.ShowDialog();
        return result;
    }
}
