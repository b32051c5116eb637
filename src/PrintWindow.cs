/*
 * Shows a fixed summary of a print job beside a page preview. The left column gives the printer,
 * the sides setting and the page count. The rest of the window shows the current page. The preview
 * is filled only after the window opens: render is asked for the PDF, and page current is then
 * rasterised from it off the UI thread.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PdfTool.Pdf;

namespace PdfTool;

/// <summary>
/// The print dialog: the printer, the sides and the pages, with a preview of the current page drawn
/// from the PDF that render returns.
/// </summary>
public sealed class PrintWindow : Window
{
    public PrintWindow(int pages, int current, bool optionA, bool optionB, bool optionC, string printer,
        Func<bool, Task<byte[]>> render, string? password, PrintSides sides)
    {
        Title = "Print";
        Width = 760;
        Height = 560;
        var preview = new Image { Stretch = Stretch.Uniform };
        var details = new StackPanel { Width = 240, Spacing = 10, Margin = new Thickness(20) };
        details.Children.Add(new TextBlock { Text = "Print", FontSize = 18, FontWeight = FontWeight.SemiBold });
        details.Children.Add(new TextBlock { Text = "Printer: " + printer, TextWrapping = TextWrapping.Wrap });
        // Any value other than the two flip edges reads as one-sided.
        details.Children.Add(new TextBlock
        {
            Text = "Sides: " + sides switch { PrintSides.LongEdge => "both, flip on long edge", PrintSides.ShortEdge => "both, flip on short edge", _ => "one" },
        });
        // current is zero-based, so page 0 shows as page 1.
        details.Children.Add(new TextBlock { Text = $"Pages: all {pages} (showing page {current + 1})" });
        var dock = new DockPanel();
        DockPanel.SetDock(details, Dock.Left);
        dock.Children.Add(details);
        // Because the border is added last, it takes the space the left-docked details leave.
        dock.Children.Add(new Border { Background = Brushes.LightGray, Padding = new Thickness(16), Child = preview });
        Content = dock;
        Opened += async (_, _) =>
        {
            var pdf = await render(false);
            preview.Source = await Task.Run(() => MainWindow.RenderPage(pdf, current, password, 60));
        };
    }
}
