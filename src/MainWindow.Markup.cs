using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PdfTool.Pdf;
using SkiaSharp;
namespace PdfTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Post-increments the sample's id counter, so each field gets a distinct id; id is passed by
    /// ref so the increment persists to the caller's copy.
    /// </summary>
    private static void SampleField(List<Markup> fields, ref int id, FieldType type, string name, Point a, Point b,
        params string[] options)
        => fields.Add(new Markup(
            id++, MarkupKind.Field, a, b, Colors.Black, 0.75, "", 11.0, null, null,
            FillStyle.Stroke, 8.0, MarkupFont.Helvetica, null,
            MarkupStatus.None, LineEnd.ClosedArrow, 0, null,
            new FormField(type, name, options, false, "", "", false),
            false, null, LineType.Solid));

    /// <summary>
    /// Without an explicit height, SampleLabel draws a 22-unit-tall box from x 170 to 545 with its label at
    /// x 50, left of the box.
    /// </summary>
    private static void SampleLabel(SampleCanvas c, double y, string label, double height = 22)
    {
        // Label baseline sits 15 units below the box top, so with the default 22-unit height the
        // text lands inside the box's vertical span.
        c.Text(new Point(50, y + 15), 11, label);
        c.Rect(new Point(170, y), new Point(545, y + height));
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

    // ---------------------------------------------------------------- markups on the pages

    /// <summary>Page points per plan metre: the sample plan is drawn at 1:50.</summary>
    private const double PlanScale = SampleCanvas.PlanScale;

    /// <summary>The title block at the lower right of the A3 landscape plan page.</summary>
    private static readonly Rect TitleBlock = new(870, 490, 296, 328);

    private static readonly Color HighlightColour = Color.FromArgb(0x66, 0xFF, 0xD5, 0x00);

    /// <summary>An answer for each field of the sample building permit form.</summary>
    private static readonly Dictionary<string, string> SampleAnswers = new()
    {
        ["Applicant name"] = "J. Citizen",
        ["Site address"] = "12 Example Street",
        ["Suburb"] = "Springfield",
        ["Postcode"] = "3000",
        ["Building class"] = "Class 1a",
        ["New dwelling"] = "Off",
        ["Extension"] = "Yes",
        ["Alteration"] = "Off",
        ["Description"] = "Single-storey rear extension:\nnew kitchen and living room.",
    };

    private int? _selected;

    internal ImmutableList<Markup> MarkupsFor(int page) => _markups.GetValueOrDefault(page) ?? [];

    private double? ScaleOf(int page) => _scales.TryGetValue(page, out var scale) ? scale : null;

    internal void RefreshMarkups()
    {
        for (int i = 0; i < _frames.Count; i++)
        {
            var layer = _frames[i].Layer;
            var page = _layout[i].Source;
            (layer.Markups, layer.Scale, layer.Selected) = (MarkupsFor(page), ScaleOf(page), _selected);
            layer.InvalidateVisual();
        }
        if (MarkupPanel.IsVisible) FillMarkupList();
    }

    private void SelectMarkup(Markup? markup)
    {
        _selected = markup?.Id;
        RefreshMarkups();
    }

    internal void ToggleMarkupList()
    {
        MarkupPanel.IsVisible = !MarkupPanel.IsVisible;
        if (MarkupPanel.IsVisible) FillMarkupList();
    }

    /// <summary>Lists every markup with its page, text and measured value, and totals them.</summary>
    private void FillMarkupList()
    {
        var all = _layout.SelectMany((e, i) => MarkupsFor(e.Source).Select(m => (Page: i, Markup: m, Scale: ScaleOf(e.Source)))).ToList();
        this.Get<ListBox>("MarkupList").ItemsSource = all.Select(x => string.Join(" · ", new[]
        {
            x.Markup.Kind.ToString(), "page " + (x.Page + 1), x.Markup.Text.Split('\n')[0], MarkupMeasure.Format(x.Markup, x.Scale),
        }.Where(part => part != ""))).ToList();
        var totals = all.GroupBy(x => x.Markup.Kind).OrderBy(g => g.Key).Select(g => $"{g.Key}: {g.Count()}").Prepend($"{all.Count} markups").ToList();
        // Measured and unmeasured pages are totalled apart, as their units differ.
        foreach (var measured in all.GroupBy(x => x.Scale is null).OrderBy(g => g.Key))
        {
            var scale = measured.Key ? (double?)null : 1;
            var areas = measured.Where(x => x.Markup.Kind == MarkupKind.Area).ToList();
            var lengths = measured.Where(x => x.Markup.Kind == MarkupKind.Distance).ToList();
            if (areas.Count > 0) totals.Add("Total area " + MarkupMeasure.FormatArea(areas.Sum(x => MarkupMeasure.Area(x.Markup, x.Scale)), scale));
            if (lengths.Count > 0) totals.Add("Total length " + MarkupMeasure.FormatLength(lengths.Sum(x => MarkupMeasure.Length(x.Markup, x.Scale)), scale));
        }
        this.Get<TextBlock>("MarkupTotals").Text = string.Join("\n", totals);
    }

    /// <summary>Shows the form field tools when the setting is on.</summary>
    internal void ApplyFormTools()
    {
        foreach (var name in new[] { "FormToolsSeparator", "TextFieldButton", "CheckboxFieldButton", "RadioFieldButton", "DropdownFieldButton", "DateFieldButton", "SignatureFieldButton" })
            this.Get<Control>(name).IsVisible = _settings.FormTools;
    }

    private void SetTool(Tool tool)
    {
        this.Get<Button>("SelectToolButton").Classes.Set("active", tool == Tool.Select);
        this.Get<Button>("TextFieldButton").Classes.Set("active", tool == Tool.Field);
    }

    /// <summary>
    /// Copies a markup, with a new id, to every other page, at the same offset from the corner the
    /// anchor names: pages of the same size get it in the same place.
    /// </summary>
    internal void CopyToEveryPage(int page, int id, PageAnchor anchor)
    {
        var original = MarkupsFor(page).Single(m => m.Id == id);
        var from = _pageSizes[page];
        foreach (var other in _layout.Select(e => e.Source).Distinct().Where(p => p != page))
        {
            var to = _pageSizes[other];
            var by = anchor switch
            {
                PageAnchor.BottomRight => new Vector(to.Width - from.Width, to.Height - from.Height),
                _ => throw new ArgumentOutOfRangeException(nameof(anchor)),
            };
            Point Move(Point p) => p + by;
            var copy = original with
            {
                Id = _nextMarkupId++,
                A = Move(original.A),
                B = Move(original.B),
                Points = original.Points?.Select(Move).ToArray(),
                Bends = original.Bends?.Select(Move).ToArray(),
            };
            _markups = _markups.SetItem(other, MarkupsFor(other).Add(copy));
        }
        RefreshMarkups();
    }

    /// <summary>Every field markup, with the source page it is on.</summary>
    private IEnumerable<(int Page, Markup Markup)> AllFields() =>
        _layout.SelectMany(e => MarkupsFor(e.Source).Where(m => m.Field is not null).Select(m => (e.Source, m)));

    /// <summary>A value the field's type keeps: text, lines of text, a date, a ticked checkbox or one of its options.</summary>
    private static string FilledFieldValue(Markup markup) => markup.Field!.Type switch
    {
        FieldType.Checkbox => "Yes",
        FieldType.Dropdown => markup.Field.Options.LastOrDefault() ?? "",
        FieldType.Date => "26/10/2026",
        FieldType.MultilineText => "Filled in by the form check,\nover two lines.",
        _ => SampleAnswers.GetValueOrDefault(markup.Field.Name, "Sample " + markup.Field.Name),
    };

    /// <summary>The page scales to save with the document: those of the pages in its layout.</summary>
    private static ImmutableDictionary<int, double> SaveScales(Document doc) =>
        doc.Scales.Where(s => doc.Layout.Any(e => e.Source == s.Key)).ToImmutableDictionary();

    /// <summary>
    /// The pages with their markups drawn in, rendered at dpi (in grey when grayscale); dithering
    /// is handed to Skia as the pages are drawn out. Measured texts are left in page units.
    /// </summary>
    internal static async Task<IReadOnlyList<SKBitmap>> RenderPagesAsync(byte[] bytes, IReadOnlyList<PageEntry> layout,
        IReadOnlyDictionary<int, ImmutableList<Markup>> markups, bool grayscale, string? password, int dpi, bool dithering)
    {
        var stamped = await MarkupPdf.StampAsync(bytes, layout, markups, ImmutableDictionary<int, double>.Empty, password);
        return await Task.Run(() => PDFtoImage.Conversion.ToImages(stamped, password, PageOptions(dpi, grayscale)).Select(page =>
        {
            using var _ = page;
            var drawn = new SKBitmap(page.Info);
            using var canvas = new SKCanvas(drawn);
            using var paint = new SKPaint { IsDither = dithering };
            canvas.DrawBitmap(page, 0, 0, paint);
            return drawn;
        }).ToList());
    }
}
