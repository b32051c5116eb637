/*
 * Moves markups between the app's model and PDF files. Write turns each markup into a page
 * annotation or form field and stores the whole markup as JSON under a private key. Strip reads
 * those annotations back, turns plain form widgets into field markups, and removes both, with
 * their form entries and the page scale key. StampAsync instead draws markups into page content,
 * and PdfEditor.Build writes pages in layout order with their markups and scales. The model's y
 * grows downward and the PDF's upward, so every coordinate is flipped against the page height.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfTool.Pdf;

/// <summary>
/// Markups in a PDF: written as annotations (fields as real form fields), each carrying the whole
/// markup under a key of its own so it reads back unchanged; read back and taken out again.
/// </summary>
public static class MarkupPdf
{
    /// <summary>
    /// Private keys for the markup JSON on each annotation and the page scale text; Strip removes
    /// both.
    /// </summary>
    private const string MarkupKey = "/PdfToolMarkup";
    internal const string ScaleKey = "/PdfToolScale";

    /// <summary>
    /// Enums are written as names, points as [x, y] and colours as hex strings, so the JSON reads
    /// back into the same markup.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter(), new PointJson(), new ColourJson() },
    };

    /// <summary>
    /// Opened for modifying, since every caller changes the document.
    /// </summary>
    internal static PdfDocument Open(byte[] bytes, string? password) =>
        password is null
            ? PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify)
            : PdfReader.Open(new MemoryStream(bytes), password, PdfDocumentOpenMode.Modify);

    /// <summary>Opens the PDF with its pages put in layout order; pages left out of the layout are dropped.</summary>
    internal static PdfDocument OpenInLayout(byte[] bytes, string? password, IReadOnlyList<PageEntry> layout)
    {
        var doc = Open(bytes, password);
        var pages = layout.Select(e => doc.Pages[e.Source]).ToList();
        // Each pass finds the i-th layout page's current index and moves it to position i. Layout
        // [2, 0] on three pages moves page 2 to the front and keeps page 0 second, leaving page 1
        // last, where it is removed.
        for (int i = 0; i < pages.Count; i++)
            doc.Pages.MovePage(Enumerable.Range(0, doc.PageCount).First(j => ReferenceEquals(doc.Pages[j], pages[i])), i);
        while (doc.PageCount > pages.Count) doc.Pages.RemoveAt(doc.PageCount - 1);
        return doc;
    }

    internal static byte[] Save(PdfDocument doc)
    {
        using var stream = new MemoryStream();
        // False leaves the memory stream open, so ToArray can still read it.
        doc.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Each value becomes a PDF real rounded to 4 decimals.
    /// </summary>
    private static PdfArray Numbers(PdfDocument doc, IEnumerable<double> values) =>
        new(doc, values.Select(v => (PdfItem)new PdfReal(Math.Round(v, 4))).ToArray());

    /// <summary>
    /// Flattens points to x, y pairs with y flipped against the page height: on a 792-point page,
    /// (10, 100) becomes 10, 692.
    /// </summary>
    private static IEnumerable<double> Flat(IEnumerable<Point> points, double height) => points.SelectMany(p => new[] { p.X, height - p.Y });

    private static PdfString Text(string text) => new(text, PdfStringEncoding.Unicode);

    /// <summary>
    /// Gets the dictionary under key, adding an empty one the first time; Array below does the same
    /// for arrays.
    /// </summary>
    private static PdfDictionary Dictionary(PdfDocument doc, PdfDictionary owner, string key)
    {
        if (owner.Elements.GetDictionary(key) is { } found) return found;
        var created = new PdfDictionary(doc);
        owner.Elements[key] = created;
        return created;
    }

    private static PdfArray Array(PdfDocument doc, PdfDictionary owner, string key)
    {
        if (owner.Elements.GetArray(key) is { } found) return found;
        var created = new PdfArray(doc);
        owner.Elements[key] = created;
        return created;
    }

    /// <summary>
    /// Writes a page's markups into it as annotations. Area and Distance markups on a page with a
    /// scale get a measure dictionary in unit; author, when given, names who made them.
    /// </summary>
    public static void Write(PdfDocument doc, PdfPage page, int pageIndex, IEnumerable<Markup> markups, double? scale, DistanceUnit unit, string? author)
    {
        var height = page.Height.Point;
        foreach (var m in markups)
        {
            var annot = new PdfDictionary(doc);
            doc.Internals.AddObject(annot);
            var lines = m.Text.Split('\n');
            var all = MarkupArt.AllPoints(m);
            // A text box isn't among a markup's points, so its far corner is added from the
            // estimated text size, counted from A for text and from B for callouts and clouds. One
            // 10-character line at 12 points adds 60 + 2 × Padding across.
            if (m.Kind is MarkupKind.Text or MarkupKind.Callout or MarkupKind.Cloud)
                all.Add((m.Kind == MarkupKind.Text ? m.A : m.B) + new Point(TextWidth(lines, m.FontSize) + 2 * MarkupArt.Padding,
                    lines.Length * m.FontSize * MarkupArt.LineHeight + 2 * MarkupArt.Padding));
            // A field's rectangle is its box; other annotations' take in their line width.
            var margin = m.Kind == MarkupKind.Field ? 0 : m.Width + 2;
            annot.Elements.SetName("/Type", "/Annot");
            // Each kind maps to a PDF annotation subtype; any other kind, fields included, becomes
            // a widget.
            annot.Elements.SetName("/Subtype", m.Kind switch
            {
                MarkupKind.Line or MarkupKind.Arrow => "/Line",
                MarkupKind.Rectangle => "/Square",
                MarkupKind.Ellipse => "/Circle",
                MarkupKind.Cloud or MarkupKind.Area => "/Polygon",
                MarkupKind.Distance => "/PolyLine",
                MarkupKind.Callout or MarkupKind.Text => "/FreeText",
                MarkupKind.Smooth => "/Ink",
                MarkupKind.Highlight => "/Highlight",
                MarkupKind.Redact => "/Redact",
                _ => "/Widget",
            });
            // The rectangle is the points' bounds plus the margin, flipped, so its lower edge
            // comes from the largest model y.
            annot.Elements["/Rect"] = Numbers(doc, [all.Min(p => p.X) - margin, height - all.Max(p => p.Y) - margin,
                all.Max(p => p.X) + margin, height - all.Min(p => p.Y) + margin]);
            annot.Elements["/P"] = page.Reference;
            // Flag 4 is the print flag, so viewers print the annotation.
            annot.Elements.SetInteger("/F", 4);
            // Free text takes its colour from its default appearance: its /C would fill its box.
            if (m.Kind is MarkupKind.Text or MarkupKind.Callout)
                annot.Elements.SetString("/DA", $"/Helv {SampleCanvas.N(m.FontSize)} Tf {Colour(m.Colour)} rg");
            else annot.Elements["/C"] = Numbers(doc, [m.Colour.R / 255.0, m.Colour.G / 255.0, m.Colour.B / 255.0]);
            // For fields, WriteField later sets /T to the field name over any author written here.
            if (author is not null) annot.Elements["/T"] = Text(author);
            var border = Dictionary(doc, annot, "/BS");
            border.Elements.SetReal("/W", m.Width);
            // Lines that aren't solid get a dashed border style with MarkupArt's dash pattern for
            // the line type and width.
            if (m.LineType != LineType.Solid)
            {
                border.Elements.SetName("/S", "/D");
                border.Elements["/D"] = Numbers(doc, MarkupArt.Dash(m.LineType, m.Width));
            }
            // Kinds without their own point list use A and B.
            var points = m.Points ?? [m.A, m.B];
            switch (m.Kind)
            {
                case MarkupKind.Line or MarkupKind.Arrow:
                    annot.Elements["/L"] = Numbers(doc, Flat([m.A, m.B], height));
                    // Line endings are listed start first: nothing at A and a closed arrow at B.
                    if (m.Kind == MarkupKind.Arrow && m.End == LineEnd.ClosedArrow)
                        annot.Elements["/LE"] = new PdfArray(doc, new PdfName("/None"), new PdfName("/ClosedArrow"));
                    break;
                case MarkupKind.Cloud or MarkupKind.Area or MarkupKind.Distance:
                    annot.Elements["/Vertices"] = Numbers(doc, Flat(points, height));
                    break;
                case MarkupKind.Smooth:
                    // Ink takes a list of strokes, and the markup is written as a single stroke.
                    annot.Elements["/InkList"] = new PdfArray(doc, Numbers(doc, Flat(points, height)));
                    break;
                case MarkupKind.Highlight:
                    // The corners go in the order A, (B.X, A.Y), (A.X, B.Y), B, each flipped.
                    annot.Elements["/QuadPoints"] = Numbers(doc, Flat([m.A, new(m.B.X, m.A.Y), new(m.A.X, m.B.Y), m.B], height));
                    break;
            }
            // A measure is added only to area and distance markups on a page that has a scale.
            if (m.Kind is MarkupKind.Area or MarkupKind.Distance && scale is { } s)
            {
                PdfArray Format(string units, double factor)
                {
                    var format = new PdfDictionary(doc);
                    format.Elements.SetName("/Type", "/NumberFormat");
                    format.Elements.SetString("/U", units);
                    format.Elements.SetReal("/C", factor);
                    return new PdfArray(doc, format);
                }
                // Millimetres is the only unit handled; any other unit throws.
                var length = unit switch { DistanceUnit.Millimetres => "mm", _ => throw new ArgumentOutOfRangeException(nameof(unit)) };
                var measure = Dictionary(doc, annot, "/Measure");
                measure.Elements.SetName("/Type", "/Measure");
                measure.Elements.SetName("/Subtype", "/RL");
                // The ratio viewers show: a scale of 35.2778 writes 1:100.
                measure.Elements.SetString("/R", "1:" + Math.Round(s * 72 / 25.4).ToString(CultureInfo.InvariantCulture));
                // X turns page points into the length unit; D counts in that unit, and A turns its square into m².
                measure.Elements["/X"] = Format(length, s);
                measure.Elements["/D"] = Format(length, 1);
                // A square millimetre is a millionth of a square metre, hence 0.000001.
                measure.Elements["/A"] = Format("m²", 0.000001);
            }
            // A field holds its text as the field value; any other annotation holds it as its
            // contents.
            if (m.Field is { } field) WriteField(doc, annot, m, field);
            else annot.Elements["/Contents"] = Text(m.Text);
            // Foreign fields get no JSON key, so they read back as plain form widgets, the way
            // they came in.
            if (m.Field is not { Foreign: true }) annot.Elements[MarkupKey] = Text(JsonSerializer.Serialize(m, Json));
            // Appended to the page's annotation array, which is made if missing.
            Array(doc, page, "/Annots").Elements.Add(annot.Reference!);
        }
    }

    /// <summary>Makes the annotation a form field of the document's form, holding the markup's text as its value.</summary>
    private static void WriteField(PdfDocument doc, PdfDictionary widget, Markup m, FormField field)
    {
        widget.Elements["/T"] = Text(field.Name);
        widget.Elements.SetName("/FT", field.Type switch { FieldType.Checkbox => "/Btn", FieldType.Dropdown => "/Ch", _ => "/Tx" });
        widget.Elements.SetString("/DA", "/Helv " + SampleCanvas.N(m.FontSize) + " Tf 0 g");
        if (field.Type == FieldType.Checkbox)
        {
            // A checkbox state is a name: empty text or Off means off, and any other text names
            // the on state, so Yes gives /Yes.
            var state = m.Text is "" or "Off" ? "/Off" : "/" + m.Text;
            widget.Elements.SetName("/V", state);
            widget.Elements.SetName("/AS", state);
        }
        else widget.Elements["/V"] = Text(m.Text);
        // Flag 4096 makes a text field multiline, and 131072 below makes a choice field a combo
        // box.
        if (field.Type == FieldType.MultilineText) widget.Elements.SetInteger("/Ff", 4096);
        if (field.Type == FieldType.Dropdown)
        {
            widget.Elements.SetInteger("/Ff", 131072);
            widget.Elements["/Opt"] = new PdfArray(doc, field.Options.Select(o => (PdfItem)Text(o)).ToArray());
        }
        var form = Form(doc);
        // NeedAppearances asks viewers to draw the fields themselves, as no appearance streams are
        // written here; the form's default resources define the Helv font that the field's default
        // appearance names.
        form.Elements.SetBoolean("/NeedAppearances", true);
        form.Elements.SetString("/DA", "/Helv 0 Tf 0 g");
        var font = Dictionary(doc, Dictionary(doc, Dictionary(doc, form, "/DR"), "/Font"), "/Helv");
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Helvetica");
        Array(doc, form, "/Fields").Elements.Add(widget.Reference!);
    }

    private static PdfDictionary Form(PdfDocument doc)
    {
        var catalog = doc.Internals.Catalog;
        // Reuses the catalog's form, or adds one as an indirect object.
        if (catalog.Elements.GetDictionary("/AcroForm") is { } form) return form;
        form = new PdfDictionary(doc);
        doc.Internals.AddObject(form);
        catalog.Elements["/AcroForm"] = form.Reference;
        return form;
    }

    /// <summary>Makes every field written so far the form's own: read back, they come as foreign fields.</summary>
    public static void DisownFields(PdfDocument doc)
    {
        // Only annotations with a field type lose the key; markups that aren't fields keep theirs.
        foreach (var page in doc.Pages)
            foreach (var annot in Annotations(page))
                if (annot.Elements.ContainsKey("/FT")) annot.Elements.Remove(MarkupKey);
    }

    private static IEnumerable<PdfDictionary> Annotations(PdfPage page)
    {
        var annots = page.Elements.GetArray("/Annots");
        for (int i = 0; annots is not null && i < annots.Elements.Count; i++)
            if (annots.Elements.GetDictionary(i) is { } annot) yield return annot;
    }

    /// <summary>
    /// Takes the markups and form fields out of the PDF: the PDF without them, its markups by page
    /// (fields the form brought come with Foreign set) and the page scales that were stored.
    /// </summary>
    public static (byte[] Pdf, ImmutableDictionary<int, ImmutableList<Markup>> Markups, ImmutableDictionary<int, double> Scales) Strip(byte[] bytes, string? password = null)
    {
        using var doc = Open(bytes, password);
        var found = new List<(int Page, Markup Markup)>();
        var removed = new HashSet<PdfDictionary>();
        var scales = ImmutableDictionary<int, double>.Empty;
        for (int i = 0; i < doc.PageCount; i++)
        {
            var page = doc.Pages[i];
            if (page.Elements.ContainsKey(ScaleKey))
            {
                // Parsed with the invariant culture, matching how Build writes it, and keyed by
                // page index.
                scales = scales.SetItem(i, double.Parse(page.Elements.GetString(ScaleKey), CultureInfo.InvariantCulture));
                page.Elements.Remove(ScaleKey);
            }
            var annots = page.Elements.GetArray("/Annots");
            for (int j = 0; annots is not null && j < annots.Elements.Count; j++)
            {
                // Annotations that Read doesn't recognise stay in the PDF. Recognised ones are
                // removed, and j steps back so the next entry, now at j, isn't skipped.
                if (annots.Elements.GetDictionary(j) is not { } annot || Read(annot, page.Height.Point) is not { } markup) continue;
                found.Add((i, markup));
                // Kept so Prune can take the same widgets out of the form's field tree.
                removed.Add(annot);
                annots.Elements.RemoveAt(j--);
            }
        }
        if (doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields") is { } fields)
            Prune(fields, removed);
        // Fields the form brought have no id of their own: they get the ones after the highest read.
        var next = found.Select(f => f.Markup.Id).DefaultIfEmpty(0).Max();
        // With ids 3 and 5 read, two foreign fields get 6 and 7; with no ids read they get 1 and
        // 2. Pages without markups get no entry.
        var markups = found.GroupBy(f => f.Page).ToImmutableDictionary(g => g.Key,
            g => g.Select(f => f.Markup.Id == 0 ? f.Markup with { Id = ++next } : f.Markup).ToImmutableList());
        return (Save(doc), markups, scales);
    }

    /// <summary>Drops the removed widgets from the form's field tree, and fields left with no widgets.</summary>
    private static void Prune(PdfArray fields, HashSet<PdfDictionary> removed)
    {
        // Walks backwards, so removing an entry doesn't shift the ones still to be visited.
        for (int i = fields.Elements.Count - 1; i >= 0; i--)
        {
            var field = fields.Elements.GetDictionary(i);
            if (field is null) continue;
            var kids = field.Elements.GetArray("/Kids");
            // Kids are pruned first, so a parent whose widgets were all removed is seen with an
            // empty Kids array and removed too.
            if (kids is not null) Prune(kids, removed);
            if (removed.Contains(field) || kids is { Elements.Count: 0 }) fields.Elements.RemoveAt(i);
        }
    }

    private static Markup? Read(PdfDictionary annot, double height)
    {
        // The field type may be set on a parent field, hence the inherited lookup.
        var type = Inherited(annot, "/FT") is PdfName ft ? ft.Value : null;
        // A markup written by Write comes back from its JSON.
        if (annot.Elements.GetString(MarkupKey) is { Length: > 0 } json)
        {
            var markup = JsonSerializer.Deserialize<Markup>(json, Json)!;
            // A field's value may have been filled in elsewhere since it was written.
            return markup.Field is null ? markup : markup with { Text = Value(annot) };
        }
        // Anything without the key is read only if it is a widget that belongs to a field;
        // otherwise it stays in the PDF.
        if (annot.Elements.GetName("/Subtype") != "/Widget" || type is null) return null;
        var flags = Inherited(annot, "/Ff") is PdfInteger ff ? ff.Value : 0;
        // Radio buttons and push buttons are no markups: they stay in the PDF.
        if (type == "/Btn" && (flags & (32768 | 65536)) != 0) return null;
        var fieldType = type switch
        {
            "/Btn" => FieldType.Checkbox,
            "/Ch" => FieldType.Dropdown,
            _ => (flags & 4096) != 0 ? FieldType.MultilineText : FieldType.Text,
        };
        // Options may be plain strings or pairs of export value and shown text; a pair gives its
        // last element.
        var options = Inherited(annot, "/Opt") is PdfArray opt
            ? opt.Elements.Select(o => Resolve(o) switch { PdfArray pair => Plain(pair.Elements[^1]), var item => Plain(item) }).ToArray()
            : [];
        // The font size is the number before Tf in the default appearance; a size of 0, or none
        // found, gives 11.
        var size = Regex.Match(Plain(Inherited(annot, "/DA")), @"([\d.]+)\s+Tf") is { Success: true } da
            ? double.Parse(da.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        var rect = annot.Elements.GetArray("/Rect");
        double R(int i) => rect is null ? 0 : (Resolve(rect.Elements[i]) switch { PdfReal r => r.Value, PdfInteger n => n.Value, _ => 0 });
        // The corners are sorted because a rectangle may list them either way, then flipped: on a
        // 792-point page, a rect y from 100 to 120 gives A.Y 672 and B.Y 692.
        var (x1, y1, x2, y2) = (Math.Min(R(0), R(2)), Math.Min(R(1), R(3)), Math.Max(R(0), R(2)), Math.Max(R(1), R(3)));
        // Id 0 marks a markup read from the form, and Strip gives it a real id.
        return new Markup(0, MarkupKind.Field, new(x1, height - y2), new(x2, height - y1), Colors.Black, 0.75, Value(annot),
            size > 0 ? size : 11, null, null, FillStyle.Stroke, 8, MarkupFont.Helvetica,
            Field: new FormField(fieldType, FullName(annot), options, false, "", "", true));
    }

    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    private static string Plain(PdfItem? item) => Resolve(item) switch
    {
        PdfString s => s.Value,
        PdfName n => n.Value.TrimStart('/'),
        PdfArray { Elements.Count: > 0 } a => Plain(a.Elements[0]),
        _ => "",
    };

    /// <summary>A field's value: its text, its chosen option, or the name of a checkbox's state.</summary>
    private static string Value(PdfDictionary field) => Plain(Inherited(field, "/V"));

    /// <summary>
    /// Walks up /Parent, since field attributes may be set on an ancestor; the nearest one wins.
    /// </summary>
    private static PdfItem? Inherited(PdfDictionary field, string key)
    {
        for (var d = field; d is not null; d = d.Elements.GetDictionary("/Parent"))
            if (d.Elements.ContainsKey(key)) return Resolve(d.Elements[key]);
        return null;
    }

    private static string FullName(PdfDictionary field)
    {
        // Joins partial names from the root down: a child city under a parent address gives
        // address.city.
        var names = new List<string>();
        for (var d = field; d is not null; d = d.Elements.GetDictionary("/Parent"))
            if (d.Elements.ContainsKey("/T")) names.Insert(0, Plain(d.Elements["/T"]));
        return string.Join(".", names);
    }

    /// <summary>The PDF in layout order with the markups drawn into the pages' content, as they print.</summary>
    public static Task<byte[]> StampAsync(byte[] bytes, IReadOnlyList<PageEntry> layout,
        IReadOnlyDictionary<int, ImmutableList<Markup>> markups, IReadOnlyDictionary<int, double> scales, string? password) => Task.Run(() =>
    {
        using var doc = OpenInLayout(bytes, password, layout);
        for (int i = 0; i < layout.Count; i++)
        {
            // Pages without markups are left as they were.
            if (markups.GetValueOrDefault(layout[i].Source) is not { Count: > 0 } pageMarkups) continue;
            var page = doc.Pages[i];
            // The markup content starts with Q to close the q that is prepended to the page's own
            // content below.
            var content = new StringBuilder("Q\n");
            var height = page.Height.Point;
            foreach (var m in pageMarkups)
            {
                var (paths, labels) = MarkupArt.Of(m, scales.TryGetValue(layout[i].Source, out var s) ? s : null);
                foreach (var path in paths) Stamp(doc, page, content, path, height);
                foreach (var label in labels) Stamp(doc, page, content, label, height);
            }
            // The page's own content is wrapped in q … Q so nothing it leaves set changes the markups.
            page.Contents.PrependContent().CreateStream("q\n"u8.ToArray());
            // Latin1 writes each character below 256 as a single byte.
            page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(content.ToString()));
        }
        return Save(doc);
    });

    /// <summary>About how wide the lines are in Helvetica, whose letters average half the font size across.</summary>
    private static double TextWidth(string[] lines, double size) => lines.Max(l => l.Length) * size * 0.5;

    /// <summary>
    /// Colour components as 0–1 fractions, for the RG and rg operators.
    /// </summary>
    private static string Colour(Color c) => $"{SampleCanvas.N(c.R / 255.0)} {SampleCanvas.N(c.G / 255.0)} {SampleCanvas.N(c.B / 255.0)}";

    /// <summary>Names a resource of the page, adding it the first time.</summary>
    private static string Resource(PdfDocument doc, PdfPage page, string type, string name, Action<PdfDictionary> fill)
    {
        // Resources go under the page's own resource dictionary, grouped by type.
        var group = Dictionary(doc, Dictionary(doc, page, "/Resources"), type);
        // An existing entry with that name is reused as it is.
        if (!group.Elements.ContainsKey(name)) fill(Dictionary(doc, group, name));
        return name;
    }

    /// <summary>
    /// One graphics state per pair of fill and stroke alpha: fill 128 and stroke 255 give
    /// /PdfToolA128_255, with ca 0.502 and CA 1.
    /// </summary>
    private static string Alpha(PdfDocument doc, PdfPage page, byte fill, byte stroke) =>
        Resource(doc, page, "/ExtGState", $"/PdfToolA{fill}_{stroke}", state =>
        {
            state.Elements.SetName("/Type", "/ExtGState");
            state.Elements.SetReal("/ca", Math.Round(fill / 255.0, 3));
            state.Elements.SetReal("/CA", Math.Round(stroke / 255.0, 3));
        });

    private static void Stamp(PdfDocument doc, PdfPage page, StringBuilder content, ArtPath path, double height)
    {
        var stroke = path.Width > 0;
        // Stroke colour first, then fill colour, which is the stroke colour when the path has no
        // fill.
        content.Append("q ").Append(Colour(path.Stroke)).Append(" RG ").Append(Colour(path.Fill ?? path.Stroke)).Append(" rg ");
        var (fillAlpha, strokeAlpha) = ((path.Fill ?? path.Stroke).A, path.Stroke.A);
        // A graphics state is added only when the fill or the stroke is see-through.
        if (fillAlpha < 255 || strokeAlpha < 255) content.Append(Alpha(doc, page, fillAlpha, strokeAlpha)).Append(" gs ");
        // Dashed paths get butt caps, and solid ones round caps and joins; an empty dash array
        // means a solid line.
        content.Append(SampleCanvas.N(path.Width)).Append(" w ").Append(path.Dash.Length > 0 ? "0 J" : "1 J 1 j")
            .Append(" [").Append(string.Join(" ", path.Dash.Select(SampleCanvas.N))).Append("] 0 d\n");
        // Moves to the first point and draws lines to the rest, with y flipped.
        for (int i = 0; i < path.Points.Length; i++)
            content.Append(SampleCanvas.N(path.Points[i].X)).Append(' ').Append(SampleCanvas.N(height - path.Points[i].Y)).Append(i == 0 ? " m " : " l ");
        // Closes the path when it is closed, then strokes only (S) when there is no fill, fills
        // and strokes (B), or fills only (f) when the width is 0.
        content.Append(path.Closed ? "h " : "").Append(path.Fill is null ? "S" : stroke ? "B" : "f").Append(" Q\n");
    }

    private static void Stamp(PdfDocument doc, PdfPage page, StringBuilder content, ArtLabel label, double height)
    {
        // Handwriting maps to Helvetica-Oblique and everything else to Helvetica, both standard
        // Type 1 fonts with WinAnsi encoding.
        var font = Resource(doc, page, "/Font", label.Font == MarkupFont.Handwriting ? "/PdfToolFI" : "/PdfToolF", f =>
        {
            f.Elements.SetName("/Type", "/Font");
            f.Elements.SetName("/Subtype", "/Type1");
            f.Elements.SetName("/BaseFont", label.Font == MarkupFont.Handwriting ? "/Helvetica-Oblique" : "/Helvetica");
            f.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        });
        var lines = label.Text.Split('\n');
        // The same width estimate Write uses, so the box and the centring match the annotation
        // rectangle's size.
        var width = TextWidth(lines, label.Size);
        var at = label.Centred ? label.At - new Vector(width / 2, 0) : label.At;
        var leading = label.Size * MarkupArt.LineHeight;
        if (label.Box > 0)
        {
            // The box's lower edge in PDF terms is the height minus its bottom in the model.
            var box = new Rect(at.X, at.Y, width + 2 * MarkupArt.Padding, lines.Length * leading + 2 * MarkupArt.Padding);
            content.Append($"q {Colour(label.Colour)} RG 1 1 1 rg {SampleCanvas.N(label.Box)} w {SampleCanvas.N(box.X)} {SampleCanvas.N(height - box.Bottom)} {SampleCanvas.N(box.Width)} {SampleCanvas.N(box.Height)} re B Q\n");
            at += new Vector(MarkupArt.Padding, MarkupArt.Padding);
        }
        // TL sets the leading, so each T* moves down one line after its Tj; the first baseline
        // sits 0.9 of the size below the top.
        content.Append($"q {Colour(label.Colour)} rg BT {font} {SampleCanvas.N(label.Size)} Tf {SampleCanvas.N(leading)} TL ")
            .Append($"{SampleCanvas.N(at.X)} {SampleCanvas.N(height - at.Y - label.Size * 0.9)} Td");
        foreach (var line in lines) content.Append(" (").Append(SampleCanvas.Escape(line)).Append(") Tj T*");
        content.Append(" ET Q\n");
    }

    private sealed class PointJson : JsonConverter<Point>
    {
        public override Point Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // Points are read from [x, y] arrays.
            var xy = JsonSerializer.Deserialize<double[]>(ref reader, options)!;
            return new Point(xy[0], xy[1]);
        }

        public override void Write(Utf8JsonWriter writer, Point value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, new[] { value.X, value.Y }, options);
    }

    private sealed class ColourJson : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => Color.Parse(reader.GetString()!);

        /// <summary>
        /// Written as #aarrggbb in lowercase hex, which Color.Parse reads back.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options) =>
            writer.WriteStringValue($"#{value.ToUInt32():x8}");
    }
}

/// <summary>Saves a document: its pages in layout order with their markups and page scales.</summary>
public static class PdfEditor
{
    public static byte[] Build(byte[] bytes, string? password, IReadOnlyList<PageEntry> layout,
        IReadOnlyDictionary<int, ImmutableList<Markup>> markups, IReadOnlyDictionary<int, double> scales)
    {
        using var doc = MarkupPdf.OpenInLayout(bytes, password, layout);
        for (int i = 0; i < layout.Count; i++)
        {
            var source = layout[i].Source;
            // The scale is stored on the page at its new position i, which is where Strip reads it
            // from.
            double? scale = scales.TryGetValue(source, out var s) ? s : null;
            // Kept as text: a PDF real would round the scale.
            if (scale is not null) doc.Pages[i].Elements.SetString(MarkupPdf.ScaleKey, s.ToString("R", CultureInfo.InvariantCulture));
            // Markups go with their source page, and no author is written.
            MarkupPdf.Write(doc, doc.Pages[i], i, markups.GetValueOrDefault(source) ?? [], scale, DistanceUnit.Millimetres, null);
        }
        return MarkupPdf.Save(doc);
    }
}
