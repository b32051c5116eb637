/*
 * Shows a modal dialog over an owner window and returns the label of the button the user clicked.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PdfTool;

public static class Dialogs
{
    /// <summary>A small modal window with the message and a button per choice: the chosen label, or null when it is closed.</summary>
    public static Task<string?> ChooseAsync(Window owner, string title, string message, params string[] choices)
    {
        // The buttons line up on the right in the order the choices are given.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    buttons,
                },
            },
        };
        // Each button closes the dialog with its own label as the result; closing the window any
        // other way yields the default, null.
        foreach (var choice in choices)
        {
            var button = new Button { Content = choice, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Click += (_, _) => dialog.Close(choice);
            buttons.Children.Add(button);
        }
        // The task completes when the dialog closes, and the owner window takes no input until
        // then.
        return dialog.ShowDialog<string?>(owner);
    }
}
