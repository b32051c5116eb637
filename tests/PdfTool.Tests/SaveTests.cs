/*
 * Checks that saving round-trips. PdfEditor.Build writes pages in layout order with their markups,
 * page scales and form fields. MarkupPdf.Strip reads them back as a bare PDF, markups per page and
 * scales per page. Markups and scales are keyed by output page index, so reordering pages moves
 * them along. Fields already in a loaded PDF come back foreign, while fields added in the tool
 * stay ours.
 */
using System.Collections.Immutable;
using System.Text;
using Avalonia;
using Avalonia.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfTool.Pdf;

namespace PdfTool.Tests;

public class SaveTests
{
    private static readonly ImmutableList<PageEntry> Plan = [new(0), new(1)];
    private static readonly ImmutableDictionary<int, double> NoScales = ImmutableDictionary<int, double>.Empty;

    private static Markup Note(int id, string text) => new(id, MarkupKind.Text, new(100, 100), new(100, 100), Colors.Red, 1, text, 12, null, null);

    /// <summary>
    /// Decodes only the first content stream of the page, byte for byte via Latin-1.
    /// </summary>
    private static string PageText(byte[] pdf, int page)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        return Encoding.Latin1.GetString(doc.Pages[page].Contents.Elements.GetDictionary(0)!.Stream.UnfilteredValue);
    }

    [Fact]
    public void Markups_of_every_kind_read_back_as_they_were_saved()
    {
        // One markup per kind with every optional member set, including fractional coordinates and
        // a translucent ARGB colour, so any member lost or rounded on save breaks the strict
        // equality; only the Field kind carries a form field.
        var markups = Enum.GetValues<MarkupKind>().Select((kind, i) => new Markup(i + 1, kind, new(100.25 + i, 200), new(300, 400.5 + i),
            Color.Parse("#801E63D6"), 1.5, "First line\nsecond line of " + kind, 11, "Subject", [new(100, 200), new(150.125, 260), new(300, 400)],
            FillStyle.Diagonal, 6, MarkupFont.Handwriting, "Group", MarkupStatus.None, LineEnd.None, 24, [0.35f, 0.6f, 0.85f],
            kind == MarkupKind.Field ? new FormField(FieldType.Dropdown, "Class", ["Class 1a", "Class 2"], true, "Tip", "Format", false) : null,
            true, [new(120.5, 210)], LineType.DashDot)).ToImmutableList();
        var saved = PdfEditor.Build(MainWindow.SamplePlan(), null, Plan, ImmutableDictionary<int, ImmutableList<Markup>>.Empty.Add(0, markups), NoScales);
        var (pdf, back, _) = MarkupPdf.Strip(saved);
        Assert.Equivalent(markups, back[0], strict: true);
        // Page 1 had no markups, so it gets no entry rather than an empty list.
        Assert.False(back.ContainsKey(1));
        // What is left is the plan without them.
        Assert.Empty(MarkupPdf.Strip(pdf).Markups);
    }

    [Fact]
    public void The_sample_plan_is_two_a3_landscape_pages_with_its_drawing()
    {
        using var doc = PdfReader.Open(new MemoryStream(MainWindow.SamplePlan()), PdfDocumentOpenMode.Import);
        Assert.Equal(2, doc.PageCount);
        // Widths and heights are rounded to two places before being compared with A3 landscape in
        // points.
        Assert.All(doc.Pages.Cast<PdfPage>(), page => Assert.Equal((1190.55, 841.89), (Math.Round(page.Width.Point, 2), Math.Round(page.Height.Point, 2))));
        Assert.Contains("(GROUND FLOOR PLAN) Tj", PageText(MainWindow.SamplePlan(), 0));
        Assert.Contains("(NORTH ELEVATION) Tj", PageText(MainWindow.SamplePlan(), 1));
    }

    [Fact]
    public void The_forms_own_fields_come_back_foreign_with_their_values_and_new_ones_stay_ours()
    {
        var (pdf, markups, _) = MarkupPdf.Strip(MainWindow.SampleForm());
        var fields = markups[0];
        Assert.Equal(9, fields.Count);
        Assert.All(fields, f => Assert.True(f.Field!.Foreign));
        Assert.Equal(["Class 1a", "Class 2", "Class 10a"], fields.Single(f => f.Field!.Type == FieldType.Dropdown).Field!.Options);
        Assert.Equal(3, fields.Count(f => f.Field!.Type == FieldType.Checkbox));
        // Ids must be unique across the nine loaded fields so that each edit addresses one field.
        Assert.Equal(fields.Count, fields.Select(f => f.Id).Distinct().Count());
        // Fills each field by type: checkboxes on, the dropdown on one of its options, and text
        // fields with a two-line value.
        var filled = fields.Select(f => f with
        {
            Text = f.Field!.Type switch { FieldType.Checkbox => "Yes", FieldType.Dropdown => "Class 2", _ => "Lines of\n" + f.Field.Name },
        }).ToList();
        // A new date field, not foreign, added beside the nine loaded ones.
        var date = filled[0] with { Id = 50, Text = "26/10/2026", Field = new FormField(FieldType.Date, "Lodged", [], false, "", "", false) };
        // The nine loaded fields plus the new date field must give ten entries in the AcroForm's
        // field array.
        var saved = PdfEditor.Build(pdf, null, [new(0)], ImmutableDictionary<int, ImmutableList<Markup>>.Empty.Add(0, [.. filled, date]), NoScales);
        // Every field is in the document's form, where other readers fill it in.
        using (var doc = PdfReader.Open(new MemoryStream(saved), PdfDocumentOpenMode.Import))
            Assert.Equal(10, doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetArray("/Fields")!.Elements.Count);
        var back = MarkupPdf.Strip(saved).Markups[0];
        // Loaded fields are matched by name, type and value, with a tolerance of 0.001 on each
        // corner, while the new field must come back exactly equal.
        foreach (var field in filled)
            Assert.Contains(back, b => b.Field!.Foreign && b.Field.Name == field.Field!.Name && b.Text == field.Text && b.Field.Type == field.Field.Type
                && Point.Distance(b.A, field.A) < 0.001 && Point.Distance(b.B, field.B) < 0.001);
        Assert.Equivalent(date, back.Single(b => !b.Field!.Foreign), strict: true);
    }

    [Fact]
    public void Pages_are_saved_in_layout_order_with_their_markups_and_scales()
    {
        var markups = ImmutableDictionary<int, ImmutableList<Markup>>.Empty.Add(0, [Note(1, "plan")]).Add(1, [Note(2, "elevation")]);
        var scales = NoScales.Add(1, 17.638888888888886);
        // Layout [1, 0] puts the elevation first, so its markup and its scale, stored under source
        // page 1, come back under output page 0.
        var saved = PdfEditor.Build(MainWindow.SamplePlan(), null, [new(1), new(0)], markups, scales);
        var (pdf, back, backScales) = MarkupPdf.Strip(saved);
        Assert.Contains("NORTH ELEVATION", PageText(pdf, 0));
        Assert.Equal("elevation", back[0].Single().Text);
        Assert.Equal("plan", back[1].Single().Text);
        Assert.Equal(NoScales.Add(0, 17.638888888888886), backScales);
        // Measured markups tell other readers how to convert: X from points to mm, D in mm, A from mm² to m².
        Point[] room = [new(100, 100), new(400, 100), new(400, 300)];
        // Page 0 gets the 1:50 scale here, so both annotations carry a measure dictionary.
        var measured = PdfEditor.Build(MainWindow.SamplePlan(), null, Plan, ImmutableDictionary<int, ImmutableList<Markup>>.Empty.Add(0,
            [new(3, MarkupKind.Area, room[0], room[2], Colors.Blue, 1, "Room", 12, null, room), new(4, MarkupKind.Distance, room[0], room[2], Colors.Blue, 1, "Wall", 12, null, room)]), scales.Add(0, 17.638888888888886));
        using var doc = PdfReader.Open(new MemoryStream(measured), PdfDocumentOpenMode.Import);
        var annots = doc.Pages[0].Elements.GetArray("/Annots")!;
        Assert.Equal(2, annots.Elements.Count);
        // Both annotations, area and distance alike, must carry the same three number formats.
        for (int i = 0; i < annots.Elements.Count; i++)
        {
            var measure = annots.Elements.GetDictionary(i)!.Elements.GetDictionary("/Measure")!;
            (string, double) Format(string key, int digits = 6)
            {
                // Reads the first number format in the named array as its unit and its conversion
                // factor, rounded to the given number of digits.
                var format = measure.Elements.GetArray(key)!.Elements.GetDictionary(0)!.Elements;
                return (format.GetString("/U"), Math.Round(format.GetReal("/C"), digits));
            }
            Assert.Equal(("mm", 17.6389), Format("/X", 4));
            Assert.Equal(("mm", 1.0), Format("/D"));
            Assert.Equal(("m²", 0.000001), Format("/A"));
        }
    }
}
