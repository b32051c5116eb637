using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PdfTool.Pdf;
namespace PdfTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Post-increments the sample's id counter, so each field gets a distinct id; c is passed by
    /// ref so the increment persists to the caller's copy.
    /// </summary>
    private static void AddField(PdfTool.Pdf.FieldType type, string name, Point a, Point b,
        string[]? options, ref MainWindow.PdfSample c)
        => c.fields.Add(new PdfTool.Pdf.Markup(
            c.id++, MarkupKind.Field, a, b, Colors.Black, 0.75, "", 11.0, null, null,
            FillStyle.Stroke, 8.0, MarkupFont.Helvetica, null,
            MarkupStatus.None, LineEnd.ClosedArrow, 0, null,
            new PdfTool.Pdf.FormField(type, name, options, false, "", "", false),
            false, null, LineType.Solid));

    /// <summary>
    /// Without an explicit height, Lab draws a 22-unit-tall box from x 170 to 545 with its label at
    /// x 50, left of the box.
    /// </summary>
    private static void Lab(double y, string label, [Optional, DefaultParameterValue(22d)] double height,
        ref MainWindow.PdfSample c)
    {
        // Label baseline sits 15 units below the box top, so with the default 22-unit height the
        // text lands inside the box's vertical span.
        c.c.Text(new Point(50, y + 15), 11, label);
        c.c.Rect(new Point(170, y), new Point(545, y + height));
    }

    // ---------------------------------------------------------------- layout primitives

    private static void TitleBlockArt(SampleCanvas c, string title, string number, string scale)
    {
        var t = TitleBlock;
        // Border is drawn at width 1, then width drops to 0.5 for the inner rules and text.
        c.Width(1).Rect(t.TopLeft, t.BottomRight).Width(0.5);
        // Horizontal rules split the title block into bands; the text offsets below are placed to
        // fall inside these bands, so change them together.
        foreach (double dy in new[] { 40.0, 80, 130, 180, 250 })
            c.Line(new Point(t.X, t.Y + dy), new Point(t.Right, t.Y + dy));
        c.Text(new Point(t.X + 8, t.Y + 26), 16, "SAMPLE HOUSE")
            .Text(new Point(t.X + 8, t.Y + 52), 8, "Client")
            .Text(new Point(t.X + 60, t.Y + 68), 11, "J. Citizen, 12 Example Street")
            .Text(new Point(t.X + 8, t.Y + 98), 8, "Drawing")
            .Text(new Point(t.X + 8, t.Y + 118), 13, title)
            .Text(new Point(t.X + 8, t.Y + 150), 11, "Dwg No. " + number + "    Rev B")
            .Text(new Point(t.X + 8, t.Y + 172), 9, "Scale " + scale)
            .Text(new Point(t.X + 8, t.Y + 208), 8, "Approved by")
            .Text(new Point(t.X + 8, t.Y + 228), 8, "Date")
            .Text(new Point(t.X + 8, t.Y + 246), 8, "Signed")
            .Text(new Point(t.X + 8, t.Y + 300), 9, "Drawn with PDF Tool sample data")
            .Text(new Point(t.X + 8, t.Y + 316), 8, "pdftool.example");
    }
}
