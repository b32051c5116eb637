/*
 * Runs a scripted tour of the window that writes sample documents, replaces the page's markups
 * stage by stage through TourMarkups, and takes a named Shot after each stage. The stages depend
 * on order: the sample plan is opened first, and later stages change _scales, _settings.FormTools,
 * the current tool and the markup list panel, then partly restore them. Several stages also check
 * behaviour and throw InvalidOperationException if a check fails: bends and line types must come
 * back after a save, a copy must reach page 2 unmoved, printers must accept two-sided settings,
 * and the sample form must open with nine fields. On Windows the print window is also captured,
 * and the tour ends on a second sample document, a form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using PdfTool.Pdf;

namespace PdfTool;

public partial class MainWindow
{
    private async Task TakeVisualTourAsync(string folder)
    {
        // The sample plan is written to the parent of folder. Path.GetFullPath resolves the ".."
        // segment before the file is opened.
        var path = Path.Combine(folder, "..", "Sample house.pdf");
        File.WriteAllBytes(path, SamplePlan());
        await OpenFileAsync(Path.GetFullPath(path));
        SetFit(FitMode.Page);
        await Shot(folder, "01-open", 2500);

        // The callout gets one bend point, and the check after saving requires exactly one to come
        // back.
        var callout = TourMarkup(MarkupKind.Callout, M(10.6, 0.5), M(12.8, -1.3), "#E53935", 1.5,
            "Check bench height\nwith client", 12) with
        {
            Landing = 24,
            Bends = new[] { M(12.4, -0.35) }
        };
        // The four points trace the cloud's outline as a rectangle spanning 4.4 to 7.1 by 4.9 to
        // 8.1, separate from the A and B points passed before them.
        var cloud = TourMarkup(MarkupKind.Cloud, M(4.4, 4.9), M(4.6, 9.2), "#1E63D6", 1.5,
            "Rev B: bathroom re-planned", 12, new[]
            {
                M(4.4, 4.9), M(7.1, 4.9), M(7.1, 8.1), M(4.4, 8.1)
            }) with
        {
            End = LineEnd.None
        };
        var arrow = TourMarkup(MarkupKind.Arrow, M(-1.2, 2.5), M(0, 2.5), "#E53935", 2);
        var rectangle = TourMarkup(MarkupKind.Rectangle, M(10, 5.3), M(11.7, 7.7), "#F08C00", 1.5) with
        {
            Fill = FillStyle.Diagonal,
            HatchSpacing = 8,
            LineType = LineType.Dashed
        };
        var line = TourMarkup(MarkupKind.Line, M(3.5, -0.8), M(3.5, 5.6), "#1E63D6", 1) with
        {
            LineType = LineType.Centre
        };
        // Four vertical lines, one per line type, at x = 5.2, 6.0, 6.8 and 7.6 (index times 0.8).
        // Together with rectangle and line, these are the six markups given a non-solid line type
        // here, which is the count the save check expects.
        var lineTypes = new[] { LineType.Dashed, LineType.Dotted, LineType.DashDot, LineType.Phantom }
            .Select((lineType, index) => TourMarkup(MarkupKind.Line, M(5.2 + index * 0.8, 0.4), M(5.2 + index * 0.8, 5.6), "#8E24AA", 1) with { LineType = lineType });
        var text = TourMarkup(MarkupKind.Text, M(8.4, 8.5), M(8.4, 8.5), "#2E9E44", 0,
            "Existing slab to be retained", 14) with
        {
            Font = MarkupFont.Handwriting
        };
        var newWindowLabel = TourMarkup(MarkupKind.Text, M(-2.4, 1.9), M(-2.4, 1.9), "#E53935", 0, "New window", 11);
        // The spread adds the four line-type lines after the seven named markups, 11 in all.
        TourMarkups([callout, cloud, arrow, rectangle, text, newWindowLabel, line, .. lineTypes]);
        await Shot(folder, "02-markup");

        // The extras round-trip via PDF rather than coming back unchanged from memory
        var saved = PdfEditor.Build(_doc.Bytes, null, _layout, _markups, SaveScales(_doc));
        // A copy of the saved bytes is also written beside the sample plan.
        File.WriteAllBytes(Path.Combine(folder, "..", "line-types.pdf"), saved);
        // Only the per-page markups are checked; the page index 0 lookup falls back to
        // null when nothing came back for that page.
        var loaded = MarkupPdf.Strip(saved).Markups;
        var loadedBends = loaded.GetValueOrDefault(0)?.FirstOrDefault(
            m => m.Kind == MarkupKind.Callout)?.Bends;
        // The pattern fails for null as well as for any other length, so a missing callout,
        // missing bends or a wrong bend count all throw.
        if (loadedBends is not { Length: 1 })
            throw new InvalidOperationException("The callout's bend didn't survive saving");
        var loadedMarkups = loaded.GetValueOrDefault(0);
        if (loadedMarkups is null || loadedMarkups.Count(m => m.LineType != LineType.Solid) != 6)
            throw new InvalidOperationException("Line types didn't survive saving");
        // SetItem returns a new collection, so the result must be assigned back for page 0's scale
        // to change before the measuring stage.
        _scales = _scales.SetItem(0, 17.638888888888886);

        var livingRoom = TourMarkup(MarkupKind.Area, M(0.15, 0.15), M(7.0, 5.0),
            "#2E9E44", 1.5, "Living", 12, new[]
            {
                M(0.15, 0.15), M(6.95, 0.15), M(6.95, 4.95), M(0.15, 4.95)
            }) with
        {
            Fill = FillStyle.Solid
        };
        var bedOne = TourMarkup(MarkupKind.Area, M(0.15, 5.05), M(4.45, 7.85),
            "#1E63D6", 1.5, "Bed 1", 12, new[]
            {
                M(0.15, 5.05), M(4.45, 5.05), M(4.45, 7.85), M(0.15, 7.85)
            }) with
        {
            Fill = FillStyle.Solid
        };
        // The three points make a two-segment run: along y = 0.6 from 7.05 to 11.4 (4.35), then
        // down x = 11.4 from 0.6 to 4.95 (another 4.35).
        var kitchenBenches = TourMarkup(MarkupKind.Distance, M(7.05, 0.15), M(11.85, 4.95),
            "#8E24AA", 1.5, "Kitchen benches", 12, new[]
            {
                M(7.05, 0.6), M(11.4, 0.6), M(11.4, 4.95)
            });
        TourMarkups([livingRoom, bedOne, kitchenBenches]);
        UpdatePageUi();
        await Shot(folder, "03-measure");

        // Each bay is a 0.3 by 0.3 m ellipse centred on its point, offset 0.15 m either way.
        var bays = new[]
        {
            M(1.8, 1.4), M(5.2, 1.4), M(1.8, 3.7), M(5.2, 3.7), M(3.4, 7.1), M(9.5, 3.5)
        }.Select(p => TourMarkup(MarkupKind.Ellipse, p + new Vector(-0.15, -0.15) * PlanScale, p + new Vector(0.15, 0.15) * PlanScale, "#E53935", 1.5));
        // Same 0.3-sized squares as the bays, but drawn as rectangles in a second colour.
        var bayFamilies = new[]
        {
            M(0.5, 2.5), M(6.6, 4.5), M(11.5, 1.2)
        }.Select(p => TourMarkup(MarkupKind.Rectangle, p + new Vector(-0.15, -0.15) * PlanScale, p + new Vector(0.15, 0.15) * PlanScale, "#8E24AA", 1.5));
        // The three measuring markups are passed again alongside six ellipses and three
        // rectangles, 12 in all.
        TourMarkups([livingRoom, bedOne, kitchenBenches, .. bays, .. bayFamilies]);
        await Shot(folder, "04-count");

        // The list is opened only if it is hidden, so the shot always shows it. The toggle after
        // the shot then closes it whatever its earlier state was.
        if (!MarkupPanel.IsVisible)
            ToggleMarkupList();
        await Shot(folder, "05-markup-list");
        ToggleMarkupList();

        var signature = SignatureStroke(new Point(TitleBlock.X + 70, TitleBlock.Y + 238));
        // Both points are listed again as the highlight's own point array, spanning the same band
        // as A and B.
        var highlight = new Markup(_nextMarkupId++, MarkupKind.Highlight,
            new Point(TitleBlock.X + 6, TitleBlock.Y + 138), new Point(TitleBlock.X + 170, TitleBlock.Y + 156),
            HighlightColour, 0, "", 12, null,
            new[] { new Point(TitleBlock.X + 6, TitleBlock.Y + 138), new Point(TitleBlock.X + 170, TitleBlock.Y + 156) },
            FillStyle.None, 8, MarkupFont.Standard, null, MarkupStatus.None, LineEnd.ClosedArrow, 0, null, null,
            false, null, LineType.Solid);
        var redaction = new Markup(_nextMarkupId++, MarkupKind.Redact,
            new Point(TitleBlock.X + 60, TitleBlock.Y + 54), new Point(TitleBlock.X + 230, TitleBlock.Y + 72),
            Colors.Black, 0, "Black", 12, null, null,
            FillStyle.None, 8, MarkupFont.Standard, null, MarkupStatus.None, LineEnd.ClosedArrow, 0, null, null,
            false, null, LineType.Solid);
        TourMarkups([signature, highlight, redaction]);
        // The view is zoomed onto the title block so the signature, highlight and redaction all
        // fit in the shot.
        await ZoomTo(TitleBlock);
        await Shot(folder, "06-ink-highlight-redact");

        // Form tools are switched on only when off. Further down they are switched off without a
        // check, so the setting ends off either way.
        if (!_settings.FormTools)
        {
            _settings.FormTools = true;
            ApplyFormTools();
        }
        var approvedBy = new Markup(_nextMarkupId++, MarkupKind.Field,
            new Point(TitleBlock.X + 70, TitleBlock.Y + 196), new Point(TitleBlock.X + 240, TitleBlock.Y + 212),
            Colors.Black, 0.75, "", 10, null, null,
            FillStyle.None, 8, MarkupFont.Standard, null, MarkupStatus.None, LineEnd.ClosedArrow, 0, null,
            new FormField(FieldType.Text, "Approved by", Array.Empty<string>(), false, "", "", false),
            false, null, LineType.Solid);
        var date = new Markup(_nextMarkupId++, MarkupKind.Field,
            new Point(TitleBlock.X + 70, TitleBlock.Y + 216), new Point(TitleBlock.X + 160, TitleBlock.Y + 232),
            Colors.Black, 0.75, "26/10/2026", 10, null, null,
            FillStyle.None, 8, MarkupFont.Standard, null, MarkupStatus.None, LineEnd.ClosedArrow, 0, null,
            new FormField(FieldType.Date, "Date", Array.Empty<string>(), false, "", "", false),
            false, null, LineType.Solid);
        // A checkbox field whose value is the string "Yes".
        var approved = new Markup(_nextMarkupId++, MarkupKind.Field,
            new Point(TitleBlock.X + 200, TitleBlock.Y + 218), new Point(TitleBlock.X + 212, TitleBlock.Y + 230),
            Colors.Black, 0.75, "Yes", 10, null, null,
            FillStyle.None, 8, MarkupFont.Standard, null, MarkupStatus.None, LineEnd.ClosedArrow, 0, null,
            new FormField(FieldType.Checkbox, "Approved", Array.Empty<string>(), false, "", "", false),
            false, null, LineType.Solid);
        TourMarkups([approvedBy, date, approved]);
        // The Field tool is active only for this shot and is set back to Select straight after.
        SetTool(Tool.Field);
        await Shot(folder, "07-forms");

        SetTool(Tool.Select);
        _settings.FormTools = false;
        ApplyFormTools();
        var copied = TourMarkup(MarkupKind.Rectangle, new Point(TitleBlock.X + 150, TitleBlock.Y + 140),
            new Point(TitleBlock.X + 260, TitleBlock.Y + 175), "#2E9E44", 2);
        TourMarkups([copied]);
        // The copy is made with a bottom-right anchor, but the check below expects page 2's copy
        // to keep the original A and B.
        CopyToEveryPage(0, copied.Id, PageAnchor.BottomRight);

        // Copied to page 2 in the same place, not re-anchored to the corner
        var copy = MarkupsFor(1).SingleOrDefault();
        // The tuple comparison checks both points at once. SingleOrDefault also throws if page 1
        // holds more than one markup.
        if (copy is null || (copy.A, copy.B) != (copied.A, copied.B))
            throw new InvalidOperationException("Copy to every page didn't put the markup on page 2 in the same place");
        // Removes page 1's markups so the copy made above does not stay in the document. The first
        // stage's six markups are restored next, without the line-type lines.
        _markups = _markups.Remove(1);
        TourMarkups([callout, cloud, arrow, rectangle, text, newWindowLabel]);
        SetFit(FitMode.Page);
        if (OperatingSystem.IsWindows())
        {
            // These are captured as locals so PrintBytes renders the document as it stands now, even
            // after another file is opened.
            var scales = SaveScales(_doc);
            var markups = _doc.Markups;
            var layout = _doc.Layout;
            var password = _doc.Password;
            var bytes = _doc.Bytes;
            // Stamps the captured markups into the bytes, then attaches an output-intent policy
            // worked out from the pages rendered at 72 with the given dithering flag.
            async Task<byte[]> PrintBytes(bool dithering) => OutputIntent.With(
                await MarkupPdf.StampAsync(bytes, layout, markups, scales, password),
                OutputIntent.PolicyFor(await RenderPagesAsync(bytes, layout, markups, false, password, 72, dithering)));
            // Only printers that report two-sided support are tried.
            var printers = WindowsPrinter.Printers().Names
                .Where(WindowsPrinter.CanPrintBothSides).ToList();
            foreach (var printer in printers)
            {
                // Long-edge is applied to the default settings, then one-sided is applied to that
                // result. Reading each back checks the setting both ways.
                var longEdge = WindowsPrinter.WithSides(printer, WindowsPrinter.DefaultSettings(printer),
                    PrintSides.LongEdge);
                var oneSide = WindowsPrinter.WithSides(printer, longEdge, PrintSides.One);
                if (WindowsPrinter.SidesOf(longEdge) != PrintSides.LongEdge
                    || WindowsPrinter.SidesOf(oneSide) != PrintSides.One)
                    throw new InvalidOperationException(printer + " didn't take two-sided printing");
                Console.WriteLine("Two-sided checked on " + printer);
            }
            // The first two-sided printer is used, with a fixed printer name as the fallback when
            // none qualifies.
            var print = new PrintWindow(layout.Count, 0, true, true, true, printers.FirstOrDefault() ?? "Microsoft Print to PDF",
                PrintBytes, password, PrintSides.LongEdge);
            print.Show(this);
            // The window is given time to settle before it is captured, and it is closed once the
            // image is saved.
            await Settle(4000);
            Capture(print, Path.Combine(folder, "08-print.png"));
            print.Close();
        }

        // A form, so the overlay and the field panel have fields to show
        var formPath = Path.Combine(folder, "..", "Building permit application.pdf");
        File.WriteAllBytes(formPath, SampleForm());
        await OpenFileAsync(Path.GetFullPath(formPath));
        // Only markups with a form field count, and the sample form must yield exactly 9.
        var fields = MarkupsFor(0).Where(m => m.Field is not null).ToList();
        if (fields.Count != 9)
            throw new InvalidOperationException($"The sample form opened with {fields.Count} fields to fill in, not 9");
        // Each field's text is set from SampleAnswers by field name, with an empty string where no
        // answer exists. The earlier filter guarantees Field is not null.
        TourMarkups(fields.Select(m => m with { Text = SampleAnswers.GetValueOrDefault(m.Field!.Name, "") }).ToArray());
        SetFit(FitMode.Width);
        await Settle(800);
        // Scrolls back to the top after fitting to width so the shot starts at the head of the
        // form.
        Scroller.Offset = new Vector(Scroller.Offset.X, 0);
        await Shot(folder, "09-other-forms");
    }
}
