/*
 * Builds the program's modal dialogs in Avalonia. Ask puts the caller's content in a scroll viewer
 * above a right-aligned row of buttons and returns the value of the button that closed the window.
 * AlertAsync is Ask with a single OK button. Spacing holds the gaps the row uses.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dordabex.Desktop;

/// <summary>Gaps between controls, in device-independent pixels.</summary>
internal static class Spacing
{
    /// <summary>
    /// In the dialog, S separates the buttons in a row and M sets the gap above the row.
    /// </summary>
    public const double S = 8, M = 12;
}

internal static class MessageBox
{
    public static Task AlertAsync(Window owner, string text) =>
        Ask(owner, "Сканцеляр", new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, ("OK", true));

    /// <summary>
    /// A modal dialog: the content above a row of buttons, each closing it with its value. Closing
    /// it any other way gives default.
    /// </summary>
    public static async Task<T?> Ask<T>(Window owner, string title, Control content, params (string Text, T Value)[] buttons)
    {
        var dialog = new Window { Title = title, Width = 520, SizeToContent = SizeToContent.Height, MaxHeight = 720, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Spacing.S, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, Spacing.M, 0, 0) };
        foreach (var (text, value) in buttons)
        {
            // The count is read before the button is added, so only the first button becomes the
            // default (Enter) and gets the primary style.
            var button = new Button { Content = text, IsDefault = row.Children.Count == 0 };
            if (row.Children.Count == 0) button.Classes.Add("primary");
            button.Click += (_, _) => dialog.Close(value);
            row.Children.Add(button);
        }
        var layout = new DockPanel { Margin = new Thickness(16) };
        // The row is docked at the bottom before it is added, so the scroll viewer, added last,
        // fills the space that is left.
        DockPanel.SetDock(row, Dock.Bottom);
        layout.Children.Add(row);
        layout.Children.Add(new ScrollViewer { Content = content });
        dialog.Content = layout;
        try { return await dialog.ShowDialog<T?>(owner); }
        finally { dialog.Content = null; }
    }
}
