/*
 * Runs scripted screenshot sessions of the window, builds the sample PDFs they use, and asks a web
 * endpoint whether a newer release exists. RunTourAsync fixes the window size and hands off to
 * either a form round-trip check or the visual tour. Each step waits a fixed delay through Settle
 * so layout and rendering catch up, then Shot hides the toast and Capture renders the window to a
 * PNG. The form check replaces the shared _markups dictionary, saves with PdfEditor.Build, reads
 * the bytes back with MarkupPdf.Strip and throws if a filled value is lost. The update check lets
 * only one request run at a time, guarded by _checkingForUpdates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using PdfTool.Pdf;

namespace PdfTool;

public partial class MainWindow : Window
{
    /// <summary>Spells a keyboard shortcut the way macOS does.</summary>
    private static string Keys(string shortcut)
    {
        // Other platforms get the text unchanged. On macOS "Ctrl+Shift+Z" splits into Ctrl, Shift
        // and Z and comes out as "⇧⌘Z"; modifiers are always emitted in Shift, Alt, Ctrl order,
        // whatever order they were written in.
        if (!OperatingSystem.IsMacOS()) return shortcut;
        var parts = shortcut.Split('+', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Splitting "Ctrl++" drops the empty pieces and so loses the plus key itself; it is added
        // back here, giving "⌘+".
        if (shortcut.EndsWith("++")) parts.Add("+");
        var result = "";
        if (parts.Remove("Shift")) result += "⇧";
        if (parts.Remove("Alt")) result += "⌥";
        if (parts.Remove("Ctrl")) result += "⌘";
        return result + string.Join("", parts);
    }

    // ---- Tour: sizes the window to 1440x900 and saves a PNG of each step to <folder>. With a form file it fills
    // every field, saves, and reopens it to show that everything survived; otherwise it runs the PDF tour. ----

    public async Task RunTourAsync(string folder, string? form)
    {
        Directory.CreateDirectory(folder);
        Width = 1440;
        Height = 900;
        Position = new PixelPoint(40, 40);
        // Gives the resize and move time to be laid out before anything is opened or captured.
        await Settle(800);
        if (form is not null) await FormCheckAsync(folder, form); else await TakeVisualTourAsync(folder);
    }

    private async Task FormCheckAsync(string folder, string form)
    {
        await OpenFileAsync(Path.GetFullPath(form));
        var fields = AllFields().ToList();
        // The check needs at least one field, and fields[0] just below relies on it.
        if (fields.Count == 0) throw new InvalidOperationException("No fields found to fill in");
        int page = fields[0].Page;
        SetFit(FitMode.Width);
        await Settle(800);
        // Screenshots start at the layout entry that shows the source page of the first field.
        GoToPage(_layout.FindIndex(e => e.Source == page));
        await Shot(folder, "form-1-opened", 2500);
        // fill every field in
        _markups = _markups.ToImmutableDictionary(p => p.Key, p => p.Value.Select(m => m.Kind != MarkupKind.Field ? m : m with { Text = FilledFieldValue(m) }).ToImmutableList());
        RefreshMarkups();
        await Shot(folder, "form-2-filled", 1500);
        // save, then read the file back and check the values survived
        var saved = PdfEditor.Build(_doc!.Bytes, null, _layout, _markups, SaveScales(_doc));
        var savedPath = Path.Combine(folder, "form-filled.pdf");
        File.WriteAllBytes(savedPath, saved);
        // Only fields read back as foreign count as survivors of the save.
        var back = MarkupPdf.Strip(saved).Markups.Values.SelectMany(l => l).Where(m => m.Field is { Foreign: true }).ToList();
        // A field counts as wrong when no read-back field has both its name and the value that was
        // written into it.
        var wrong = fields.Where(f => !back.Any(b => b.Field!.Name == f.Markup.Field!.Name && b.Text == FilledFieldValue(f.Markup))).ToList();
        Console.WriteLine($"{fields.Count} fields filled, {back.Count} read back, {wrong.Count} wrong");
        // The count comparison also fails on extra read-back fields, which the per-field check
        // cannot see.
        if (back.Count != fields.Count || wrong.Count > 0)
            throw new InvalidOperationException("Fields didn't survive saving: " + string.Join(", ", wrong.Select(f => f.Markup.Field!.Name)));
        // reopen the saved file and show it again
        await OpenFileAsync(savedPath);
        SetFit(FitMode.Width);
        await Settle(800);
        GoToPage(_layout.FindIndex(e => e.Source == page));
        await Shot(folder, "form-3-reopened", 2500);
    }

    private async Task Shot(string folder, string name, int settle = 1500)
    {
        await Settle(settle);
        // The toast is hidden so status messages stay out of the picture, and the short wait lets
        // that change render before the capture.
        Toast.IsVisible = false;
        await Settle(100);
        Capture(this, Path.Combine(folder, name + ".png"));
    }

    /// <summary>
    /// Only a timed delay; nothing here confirms that layout or rendering has actually finished.
    /// </summary>
    private static Task Settle(int ms) => Task.Delay(ms);

    private static void Capture(TopLevel window, string path)
    {
        // The render target is sized in physical pixels. A 1440 by 900 client at scaling 2 becomes
        // 2880 by 1800 pixels at 192 DPI, so the PNG matches the screen.
        var scale = window.RenderScaling;
        using var bitmap = new RenderTargetBitmap(
            new PixelSize((int)(window.ClientSize.Width * scale), (int)(window.ClientSize.Height * scale)),
            new Vector(96 * scale, 96 * scale));
        bitmap.Render(window);
        bitmap.Save(path);
    }

    private void TourMarkups(params Markup[] markups)
    {
        // deselects first
        SelectMarkup(null);
        // With no markups passed, every key is cleared; otherwise only key 0 is replaced and other
        // keys are left as they were. RefreshMarkups and UpdateTitle then redraw and retitle from
        // the new state.
        _markups = markups.Length == 0 ? _markups.Clear() : _markups.SetItem(0, markups.ToImmutableList());
        RefreshMarkups();
        UpdateTitle();
    }

    /// <summary>A markup with default values for everything not passed in.</summary>
    private Markup TourMarkup(MarkupKind kind, Point a, Point b, string colour, double width = 2, string text = "", double fontSize = 12, Point[]? points = null)
        => new(_nextMarkupId++, kind, a, b, Color.Parse(colour), width, text, fontSize, null, points);

    /// <summary>Maps a position on the plan, in metres, to a point on the page.</summary>
    private static Point M(double x, double y) => new(170 + x * PlanScale, 130 + y * PlanScale);

    /// <summary>A one-page building permit form with text, dropdown, checkbox and multi-line fields.</summary>
    internal static byte[] SampleForm()
    {
        // The height given here is the same 841.89 passed to AddSamplePage below.
        var canvas = new SampleCanvas(841.89);
        canvas.Text(new(50, 80), 20, "Building permit application");
        canvas.Text(new(50, 100), 9, "Sample council form, for the How-To. Every field can be filled in and saved.");
        canvas.Width(0.6);
        // Field markups are collected alongside the drawn outlines, each using the same rectangle
        // as its box. Ids count up from 1 through each SampleField call.
        var fields = new List<Markup>();
        int id = 1;
        SampleLabel(canvas, 140, "Applicant name", 22);
        SampleField(fields, ref id, FieldType.Text, "Applicant name", new(170, 140), new(545, 162));
        SampleLabel(canvas, 175, "Site address", 22);
        SampleField(fields, ref id, FieldType.Text, "Site address", new(170, 175), new(545, 197));
        canvas.Text(new(50, 225), 11, "Suburb").Rect(new(170, 210), new(380, 232));
        canvas.Text(new(395, 225), 11, "Postcode").Rect(new(455, 210), new(545, 232));
        SampleField(fields, ref id, FieldType.Text, "Suburb", new(170, 210), new(380, 232));
        SampleField(fields, ref id, FieldType.Text, "Postcode", new(455, 210), new(545, 232));
        canvas.Text(new(50, 260), 11, "Building class").Rect(new(170, 245), new(380, 267));
        SampleField(fields, ref id, FieldType.Dropdown, "Building class", new(170, 245), new(380, 267), "Class 1a", "Class 2", "Class 10a");
        canvas.Text(new(50, 296), 11, "Work");
        // Three checkboxes, 13 points square, at x 170, 290 and 400, each with its label 19 points
        // to the right.
        foreach (var (label, x) in new[] { ("New dwelling", 170.0), ("Extension", 290.0), ("Alteration", 400.0) })
        {
            canvas.Rect(new(x, 285), new(x + 13, 298)).Text(new(x + 19, 296), 11, label);
            SampleField(fields, ref id, FieldType.Checkbox, label, new(x, 285), new(x + 13, 298));
        }
        SampleLabel(canvas, 320, "Description", 80);
        SampleField(fields, ref id, FieldType.MultilineText, "Description", new(170, 320), new(545, 400));

        var doc = new PdfSharp.Pdf.PdfDocument();
        doc.Info.Title = "Building permit application";
        AddSamplePage(doc, 595.28, 841.89, canvas.ToString());
        // Writes the field markups into the first page of the PdfSharp document before saving, and
        // DisownFields then runs on the whole document.
        MarkupPdf.Write(doc, doc.Pages[0], 0, fields, null, DistanceUnit.Millimetres, null);
        MarkupPdf.DisownFields(doc);
        using var stream = new MemoryStream();
        doc.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>Zooms so `area`, a rectangle in PDF points, fits the view, and scrolls to it.</summary>
    private async Task ZoomTo(Rect area)
    {
        _fit = FitMode.None;
        // Leaves a 30-point margin on each side. For a 540 by 340 area in a 1200 by 800 viewport
        // both ratios are 2, so the zoom is 2, and SetZoom receives 1.5 after the 72/96 conversion
        // between points and device-independent pixels.
        var zoom = Math.Min(Scroller.Viewport.Width / (area.Width + 60), Scroller.Viewport.Height / (area.Height + 60));
        SetZoom(zoom * 72 / 96, null, false);
        // The wait lets the frames lay out at the new zoom, so that the bounds read below are
        // current.
        await Settle(800);
        if (_frames.Count > 0)
        {
            var frame = _frames[0];
            // Gives screen units per PDF point, measured on the first frame against the
            // 1190.55-point width of the plan sheets.
            var scale = frame.Bounds.Width / 1190.55;
            var at = frame.TranslatePoint(default, Scroller).GetValueOrDefault();
            // Scrolls so the area's top-left, less the 30-point margin, lands at the viewport
            // corner. The frame's own offset inside the scroller is added to the current offset.
            Scroller.Offset = new(Scroller.Offset.X + at.X + (area.X - 30) * scale, Scroller.Offset.Y + at.Y + (area.Y - 30) * scale);
        }
    }

    /// <summary>A 120 point wide squiggle with pen pressure, used as a signature.</summary>
    private Markup SignatureStroke(Point at)
    {
        var points = new List<Point>();
        var pressures = new List<float>();
        // Takes 61 samples with t from 0 to 1. x runs 120 points to the right while y wobbles by
        // up to about 10 points from two sine waves, and pressure rises from 0.35 at the ends to
        // 0.85 in the middle.
        for (int i = 0; i <= 60; i++)
        {
            var t = i / 60.0;
            points.Add(new(at.X + t * 120, at.Y - 6 * Math.Sin(t * Math.PI * 5) - 4 * Math.Sin(t * Math.PI * 1.3)));
            pressures.Add((float)(0.35 + 0.5 * Math.Sin(t * Math.PI)));
        }
        // The first and last samples become the markup's two anchor points.
        return new(_nextMarkupId++, MarkupKind.Smooth, points[0], points[^1], Color.Parse("#0D2C6B"), 1.6, "", 12, null, points.ToArray(),
            FillStyle.None, 8, MarkupFont.Standard, null, MarkupStatus.None, LineEnd.ClosedArrow, 0, pressures.ToArray());
    }

    /// <summary>A two-page A3-landscape house plan: the ground floor and the north elevation.</summary>
    internal static byte[] SamplePlan()
    {
        // Each local function returns a page's drawing commands as text built with SampleCanvas,
        // for a page 841.89 points high.
        string PlanContent()
        {
            var s = new SampleCanvas(841.89);
            // Plan positions go through M, so the outer rectangle spans 12 by 8 metres, starting
            // from M(0,0) at (170, 130).
            s.Width(14.173228346456694).Rect(M(0, 0), M(12, 8)); // external walls
            s.Width(5.669291338582678);
            s.Line(M(7,0), M(7,2)).Line(M(7,2.9), M(7,5)); // wall between the halves
            s.Line(M(0,5), M(1.5,5)).Line(M(2.4,5), M(5.2,5)).Line(M(6,5), M(9,5)).Line(M(9.9,5), M(12,5)); // wall with openings
            s.Line(M(4.5,5), M(4.5,8)).Line(M(7,5), M(7,8)); // separating walls
            s.Width(0.6).Arc(M(1.5,5), 0.9).Arc(M(5.2,5), 0.8).Arc(M(9,5), 0.9);
            s.Width(0.8);
            foreach (var (a, b) in new[] { (M(1.5,0), M(4.5,0)), (M(8.5,0), M(10.5,0)), (M(0,2), M(0,3.2)), (M(1,8), M(3.2,8)), (M(8.5,8), M(10.8,8)) }) s.Line(a, b);
            s.Width(0.8).Rect(M(7.15,0.15), M(11.85,0.75)).Rect(M(11.25,0.75), M(11.85,4.85)).Rect(M(4.65,7), M(6.85,7.85));
            // Dimension lines sit 0.9 metre outside the walls, with short ticks at both ends, and
            // are labelled by the texts on the next line.
            s.Width(0.5).Line(M(0,-0.9), M(12,-0.9)).Line(M(0,-1.1), M(0,-0.7)).Line(M(12,-1.1), M(12,-0.7)).Line(M(-0.9,0), M(-0.9,8)).Line(M(-1.1,0), M(-0.7,0)).Line(M(-1.1,8), M(-0.7,8));
            s.Text(M(5.6,-1.05), 10, "12000").Text(M(-1.7,4.1), 10, "8000");
            s.Text(M(3,2.6), 14, "LIVING").Text(M(8.8,2.6), 14, "KITCHEN").Text(M(1.6,6.6), 14, "BED 1").Text(M(5.2,6.4), 12, "BATH").Text(M(8.9,6.6), 14, "BED 2");
            TitleBlockContent(s, "GROUND FLOOR PLAN", "A101", "1:50 @ A3");
            return s.ToString();
        }

        string ElevationContent()
        {
            var s = new SampleCanvas(841.89);
            s.Width(1.5).Rect(M(0,3), M(12,6)).Line(M(-0.5,3), M(6,0.6)).Line(M(6,0.6), M(12.5,3)); // walls + gable roof
            s.Width(0.5).Line(M(-2,6), M(14,6)); // ground level
            s.Width(0.8).Rect(M(1.5,3.8), M(4.5,5.4)).Rect(M(8.5,3.8), M(10.5,5.4)).Rect(M(5.6,3.9), M(6.6,6)); // windows + door
            s.Text(M(4.4, 7.2), 14, "NORTH ELEVATION");
            TitleBlockContent(s, "NORTH ELEVATION", "A201", "1:50 @ A3");
            return s.ToString();
        }

        void TitleBlockContent(SampleCanvas s, string title, string number, string scale)
        {
            var b = TitleBlock;
            s.Width(1).Rect(b.TopLeft, b.BottomRight).Width(0.5);
            // Rules run 40, 80, 130, 180 and 250 points below the block's top, and the text lines
            // fall between or below them.
            foreach (var y in new[] { 40, 80, 130, 180, 250 }) s.Line(new(b.X, b.Y + y), new(b.Right, b.Y + y));
            s.Text(new(b.X + 8, b.Y + 26), 16, "SAMPLE HOUSE").Text(new(b.X + 8, b.Y + 52), 8, "Client").Text(new(b.X + 60, b.Y + 68), 11, "J. Citizen, 12 Example Street")
             .Text(new(b.X + 8, b.Y + 98), 8, "Drawing").Text(new(b.X + 8, b.Y + 118), 13, title).Text(new(b.X + 8, b.Y + 150), 11, "Dwg No. " + number + "    Rev B").Text(new(b.X + 8, b.Y + 172), 9, "Scale " + scale).Text(new(b.X + 8, b.Y + 208), 8, "Approved by").Text(new(b.X + 8, b.Y + 228), 8, "Date").Text(new(b.X + 8, b.Y + 246), 8, "Signed").Text(new(b.X + 8, b.Y + 300), 9, "Drawn with PDF Tool sample data").Text(new(b.X + 8, b.Y + 316), 8, "software.telnelix.com");
        }

        var doc = new PdfSharp.Pdf.PdfDocument();
        doc.Info.Title = "Sample house";
        // Both sheets share the 1190.55 by 841.89 point size that ZoomTo's scale relies on.
        AddSamplePage(doc, 1190.55, 841.89, PlanContent());
        AddSamplePage(doc, 1190.55, 841.89, ElevationContent());
        using var stream = new MemoryStream();
        doc.Save(stream, false);
        return stream.ToArray();
    }

    private static void AddSamplePage(PdfSharp.Pdf.PdfDocument doc, double width, double height, string content)
    {
        var page = doc.AddPage();
        page.Width = PdfSharp.Drawing.XUnit.FromPoint(width);
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(height);
        // Each page gets its own resource dictionary naming Helvetica as /F1, the only font its
        // content text can refer to.
        var font = new PdfSharp.Pdf.PdfDictionary(doc);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Helvetica");
        var fonts = new PdfSharp.Pdf.PdfDictionary(doc);
        fonts.Elements["/F1"] = font;
        var resources = new PdfSharp.Pdf.PdfDictionary(doc);
        resources.Elements["/Font"] = fonts;
        page.Elements["/Resources"] = resources;
        var stream = new PdfSharp.Pdf.PdfDictionary(doc);
        // The stream is registered with the document first, which gives it the Reference used for
        // /Contents. The content is encoded as ASCII, so any non-ASCII character turns into a
        // question mark.
        doc.Internals.AddObject(stream);
        stream.CreateStream(Encoding.ASCII.GetBytes(content));
        page.Elements["/Contents"] = stream.Reference;
    }

    /// <summary>
    /// Asks the website for the newest version, at most once per UpdateInterval, and when there is one offers to
    /// open its download page. Silent when offline unless `manual` is set, which also reports when there is no update.
    /// </summary>
    public async Task CheckForUpdatesLaterAsync()
    {
        // The check starts eight seconds after the call. It returns without a request when checks
        // are off or the last recorded check is less than UpdateInterval old.
        await Task.Delay(TimeSpan.FromSeconds(8));
        if (!_settings.CheckForUpdates) return;
        if (_settings.LastUpdateCheck is { } last && DateTime.UtcNow - last < UpdateInterval) return;
        await CheckForUpdatesAsync(false);
    }

    private async Task CheckForUpdatesAsync(bool manual)
    {
        // The flag drops a second call while one is running, and the finally block resets it on
        // every exit path, the early returns included.
        if (_checkingForUpdates) return;
        _checkingForUpdates = true;
        try
        {
            if (manual) ShowToast("Checking for a newer version…");
            string version, page;
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd($"PdfTool/{Edition.Version}");
                // Expects a JSON object with string properties version and page. A network error,
                // the 10-second timeout, bad JSON and a missing property all land in the catch.
                using var document = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(UpdateUrl));
                version = document.RootElement.GetProperty("version").GetString()!;
                page = document.RootElement.GetProperty("page").GetString()!;
            }
            catch (Exception ex)
            {
                if (manual) ShowToast("Couldn't reach the website to check for updates: " + ex.Message, true);
                // Returns before LastUpdateCheck is stored, so the interval never starts from a
                // failed check.
                return;
            }
            // The time is recorded once the server has answered, whether or not a newer version
            // exists.
            _settings.LastUpdateCheck = DateTime.UtcNow;
            _settings.Save();
            // Versions compare numerically by component, so "2.10" counts as newer than 2.3. A
            // string that doesn't parse is treated as no update.
            if (!Version.TryParse(version, out var latest) || latest <= Edition.Version)
            {
                if (manual) ShowToast($"PDF Tool {Edition.Version} is the latest version");
                return;
            }
            var answer = await Dialogs.ChooseAsync(this, "A newer version is out",
                $"PDF Tool {latest} is on the website (you have {Edition.Version}). " +
                "Download it now? Installing it keeps your settings.", "Later", "Download");
            if (answer != "Download") return;
            // Only an absolute https link from the response is used; anything else is replaced by
            // the fixed product page.
            if (!Uri.TryCreate(page, UriKind.Absolute, out var url) || url.Scheme != "https")
                url = new Uri("https://software.telnelix.com/pdf-tool");
            try
            {
                // UseShellExecute hands the link to the system, which opens it in the default
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri)
                    { UseShellExecute = true });
                ShowToast("Opening the PDF Tool page in your browser");
            }
            catch (Exception ex)
            {
                ShowToast("Couldn't open " + url.AbsoluteUri + ": " + ex.Message, true);
            }
        }
        finally { _checkingForUpdates = false; }
    }
}
