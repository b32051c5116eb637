/*
 * Checks the printing path. StampAsync burns markups into the page content, and RenderPagesAsync
 * feeds OutputIntent, which picks a grey or colour intent from the rendered pages and writes it
 * into a PDF. Content streams are read back as Latin-1, so every byte maps to one character for
 * the string checks.
 */
using System.Collections.Immutable;
using System.Text;
using Avalonia;
using Avalonia.Media;
using PdfSharp.Pdf.IO;
using PdfTool.Pdf;

namespace PdfTool.Tests;

public class PrintStepTests
{
    /// <summary>
    /// Both pages of the sample plan, in their own order.
    /// </summary>
    private static readonly ImmutableList<PageEntry> Plan = [new(0), new(1)];

    private static ImmutableDictionary<int, ImmutableList<Markup>> OnFirstPage(params Markup[] markups) =>
        ImmutableDictionary<int, ImmutableList<Markup>>.Empty.Add(0, [.. markups]);

    private static readonly Markup RedBox = new(1, MarkupKind.Rectangle, new(200, 200), new(400, 300), Color.Parse("#E53935"), 2, "", 12, null, null, FillStyle.Solid);

    [Fact]
    public async Task Stamping_draws_the_markups_into_the_page_content()
    {
        var note = new Markup(2, MarkupKind.Text, new(500, 120), new(500, 120), Colors.Black, 0, "Check (bench) height", 12, null, null);
        Point[] room = [new(600, 200), new(800, 200), new(800, 400)];
        var area = new Markup(3, MarkupKind.Area, room[0], room[2], Color.Parse("#1E63D6"), 1, "Room", 12, null, room, FillStyle.Solid);
        var stamped = await MarkupPdf.StampAsync(MainWindow.SamplePlan(), Plan, OnFirstPage(RedBox, note, area), ImmutableDictionary<int, double>.Empty, null);
        using var doc = PdfReader.Open(new MemoryStream(stamped), PdfDocumentOpenMode.Import);
        var content = string.Concat(Enumerable.Range(0, doc.Pages[0].Contents.Elements.Count)
            .Select(i => Encoding.Latin1.GetString(doc.Pages[0].Contents.Elements.GetDictionary(i)!.Stream.UnfilteredValue)));
        // #E53935 as the stroke colour: 229, 57 and 53, each divided by 255.
        Assert.Contains("0.898 0.224 0.208 RG", content);
        // Page y is flipped from top-down to PDF's bottom-up using the 841.89 pt page height, so
        // 200 becomes 641.89 and 300 becomes 541.89; B fills and strokes the closed path.
        Assert.Contains("200 641.89 m 400 641.89 l 400 541.89 l 200 541.89 l h B", content);
        // Parentheses in the text must be escaped inside the PDF string literal.
        Assert.Contains(@"(Check \(bench\) height) Tj", content);
        // A solid fill is see-through while its outline stays opaque.
        Assert.Contains("0.118 0.388 0.839 RG 0.118 0.388 0.839 rg /PdfToolA64_255 gs", content);
        var alpha = doc.Pages[0].Resources.Elements.GetDictionary("/ExtGState")!.Elements.GetDictionary("/PdfToolA64_255")!;
        // A fill alpha of 0.251 is 64/255 and the stroke alpha is 255/255, matching the two
        // numbers in the state's name.
        Assert.Equal((0.251, 1.0), (alpha.Elements.GetReal("/ca"), alpha.Elements.GetReal("/CA")));
        Assert.Equal(2, doc.PageCount);
        // Drawn into the page, the markups are no longer markups.
        Assert.Empty(MarkupPdf.Strip(stamped).Markups);
    }

    [Fact]
    public async Task The_output_intent_follows_the_colours_of_the_render()
    {
        var plan = MainWindow.SamplePlan();
        // No markups with a false last flag must yield the grey policy, while the red box with
        // true yields colour.
        var grey = await MainWindow.RenderPagesAsync(plan, Plan, OnFirstPage(), false, null, 36, false);
        Assert.Equal(2, grey.Count);
        Assert.Equal(OutputIntent.Grey, OutputIntent.PolicyFor(grey));
        var coloured = await MainWindow.RenderPagesAsync(plan, Plan, OnFirstPage(RedBox), false, null, 36, true);
        Assert.Equal(OutputIntent.Colour, OutputIntent.PolicyFor(coloured));
        using var doc = PdfReader.Open(new MemoryStream(OutputIntent.With(plan, OutputIntent.Colour)), PdfDocumentOpenMode.Import);
        var intent = doc.Internals.Catalog.Elements.GetArray("/OutputIntents")!.Elements.GetDictionary(0)!;
        Assert.Equal("sRGB IEC61966-2.1", intent.Elements.GetString("/OutputConditionIdentifier"));
    }
}
