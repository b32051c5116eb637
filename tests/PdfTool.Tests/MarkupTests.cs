/*
 * Exercises markups on a MainWindow: drawing and measuring them under a page scale, listing them
 * with totals, copying one across pages of different sizes, and showing the form tools. The tests
 * reach into the window's state directly, replacing _scales and _markups with immutable updates.
 * They then call RefreshMarkups or CopyToEveryPage so the view reflects the new state.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PdfSharp.Pdf;
using PdfTool.Pdf;

namespace PdfTool.Tests;

public class MarkupTests
{
    /// <summary>
    /// Millimetres per page point at 1:50, that is 50 × 25.4 / 72 ≈ 17.639.
    /// </summary>
    private const double OneToFifty = 17.638888888888886;

    /// <summary>
    /// A and B are the first and last points; colour, width, text size and fill are fixed, so only
    /// id, kind, text and shape vary.
    /// </summary>
    private static Markup Shape(int id, MarkupKind kind, string text, params Point[] points) =>
        new(id, kind, points[0], points[^1], Colors.Green, 1.5, text, 12, null, points, FillStyle.Solid);

    [AvaloniaFact]
    public async Task Markups_are_drawn_measured_and_listed_with_their_totals()
    {
        var window = await TestApp.OpenAsync(MainWindow.SamplePlan());
        window.SetZoom(1, null, false);
        // 6.8 m by 4.8 m and 4.35 m + 4.35 m, drawn at 1:50.
        var m = SampleCanvas.PlanScale;
        var living = Shape(1, MarkupKind.Area, "Living", new(100, 100), new(100 + 6.8 * m, 100), new(100 + 6.8 * m, 100 + 4.8 * m), new(100, 100 + 4.8 * m));
        var benches = Shape(2, MarkupKind.Distance, "Kitchen benches", new(600, 100), new(600 + 4.35 * m, 100), new(600 + 4.35 * m, 100 + 4.35 * m));
        // The expected readings in m² and mm need this scale on page 0; without it they would be
        // in page units.
        window._scales = window._scales.SetItem(0, OneToFifty);
        window._markups = window._markups.SetItem(0, [living, benches]);
        window.RefreshMarkups();
        window.ToggleMarkupList();
        Assert.True(window.Get<Control>("MarkupPanel").IsVisible);
        var items = window.Get<ListBox>("MarkupList").ItemsSource!.Cast<string>().ToList();
        // Living is 6.8 × 4.8 = 32.64 m², and the benches run 4.35 + 4.35 = 8.7 m, shown as 8700
        // mm.
        Assert.Equal(["Area · page 1 · Living · 32.64 m²", "Distance · page 1 · Kitchen benches · 8700 mm"], items);
        var totals = window.Get<TextBlock>("MarkupTotals").Text;
        Assert.Contains("Total area 32.64 m²", totals);
        Assert.Contains("Total length 8700 mm", totals);
        // The area's translucent green fill lies over the white page.
        window.UpdateLayout();
        var frame = window.Get<StackPanel>("Pages").Children[0];
        // Page points times 96/72 give pixels at zoom 1, so the sample is taken at (120, 220) pt,
        // inside the Living polygon.
        var (r, g, b) = TestApp.PixelAt(frame, (int)(120 * 96 / 72.0), (int)(220 * 96 / 72.0));
        Assert.True(g > r + 20 && g > b + 20, $"{r},{g},{b}");
        window.ToggleMarkupList();
        Assert.False(window.Get<Control>("MarkupPanel").IsVisible);
    }

    [Fact]
    public void Measures_are_real_units_under_a_page_scale_and_page_units_without()
    {
        var square = Shape(1, MarkupKind.Area, "", new(0, 0), new(100, 0), new(100, 50), new(0, 50));
        // Without a scale, 100 × 50 gives 5000 pt²; at 1:50 that is 5000 × 17.639² ≈ 1 555 650
        // mm², about 1.56 m².
        Assert.Equal("5000 pt²", MarkupMeasure.Format(square, null));
        Assert.Equal("1.56 m²", MarkupMeasure.Format(square, OneToFifty));
        // The way round the points run doesn't change the area.
        Assert.Equal("5000 pt²", MarkupMeasure.Format(square with { Points = square.Points!.Reverse().ToArray() }, null));
        var walk = Shape(2, MarkupKind.Distance, "", new(0, 0), new(30, 40), new(30, 100));
        // The walk is 50 pt along a 30-40-50 diagonal plus 60 pt straight down, 110 pt in all, and
        // 110 × 17.639 ≈ 1940 mm.
        Assert.Equal("110 pt", MarkupMeasure.Format(walk, null));
        Assert.Equal("1940 mm", MarkupMeasure.Format(walk, OneToFifty));
        // A plain line has no measure, even under a scale.
        Assert.Equal("", MarkupMeasure.Format(walk with { Kind = MarkupKind.Line }, OneToFifty));
    }

    [AvaloniaFact]
    public async Task Copying_to_every_page_keeps_the_offset_from_the_anchored_corner()
    {
        var doc = new PdfDocument();
        // A narrow page, a double-width page and another narrow page, all the same height, so only
        // x should move.
        foreach (var (width, height) in new[] { (595.0, 842.0), (1190.0, 842.0), (595.0, 842.0) })
        {
            var page = doc.AddPage();
            (page.Width, page.Height) = (PdfSharp.Drawing.XUnit.FromPoint(width), PdfSharp.Drawing.XUnit.FromPoint(height));
        }
        var window = await TestApp.OpenAsync(MarkupPdf.Save(doc));
        var stamp = Shape(7, MarkupKind.Rectangle, "Approved", new(500, 780), new(560, 820));
        window._markups = window._markups.SetItem(0, [stamp]);
        window.CopyToEveryPage(0, 7, PageAnchor.BottomRight);
        Assert.Equal([stamp], window.MarkupsFor(0));
        var wide = window.MarkupsFor(1).Single();
        // Anchored bottom right, the stamp sits 95 and 35 pt from the right edge of a 595 pt page,
        // so on the 1190 pt page it runs from 1095 to 1155.
        Assert.Equal((new Point(1095, 780), new Point(1155, 820)), (wide.A, wide.B));
        Assert.Equal([new(1095, 780), new(1155, 820)], wide.Points!);
        var same = window.MarkupsFor(2).Single();
        Assert.Equal((stamp.A, stamp.B, "Approved"), (same.A, same.B, same.Text));
        // Each copy gets an id of its own, distinct from the source.
        Assert.Equal(3, new[] { stamp.Id, wide.Id, same.Id }.Distinct().Count());
    }

    [AvaloniaFact]
    public void The_form_tools_show_and_hide_with_their_setting()
    {
        var window = new MainWindow();
        window._settings.FormTools = true;
        // The buttons' visibility follows the setting only once ApplyFormTools is called again.
        window.ApplyFormTools();
        Assert.True(window.Get<Control>("FormToolsSeparator").IsVisible);
        Assert.True(window.Get<Control>("DateFieldButton").IsVisible);
        window._settings.FormTools = false;
        window.ApplyFormTools();
        Assert.False(window.Get<Control>("SignatureFieldButton").IsVisible);
    }
}
