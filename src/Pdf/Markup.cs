using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using PdfSharp.Pdf;

namespace PdfTool.Pdf;

public enum MarkupKind { Line, Arrow, Rectangle, Ellipse, Cloud, Callout, Text, Area, Distance, Smooth, Highlight, Redact, Field }

public enum FillStyle { None, Solid, Diagonal, Stroke }

public enum LineType { Solid, Dashed, Dotted, DashDot, Centre, Phantom }

public enum LineEnd { None, ClosedArrow }

public enum MarkupFont { Standard, Helvetica, Handwriting }

public enum MarkupStatus { None }

public enum FieldType { Text, MultilineText, Checkbox, Dropdown, Date }

public enum DistanceUnit { Millimetres }

/// <summary>
/// One markup on a page, in top-down page points. Subject, Group and Locked are kept and saved
/// as they are; nothing else reads them.
/// </summary>
public sealed record Markup(int Id, MarkupKind Kind, Point A, Point B, Color Colour, double Width, string Text, double FontSize,
    string? Subject, Point[]? Points, FillStyle Fill = FillStyle.None, double HatchSpacing = 8, MarkupFont Font = MarkupFont.Standard,
    string? Group = null, MarkupStatus Status = MarkupStatus.None, LineEnd End = LineEnd.ClosedArrow, double Landing = 0,
    float[]? Pressures = null, FormField? Field = null, bool Locked = false, Point[]? Bends = null, LineType LineType = LineType.Solid);

/// <summary>
/// A form field. Foreign fields are the form's own, found in the PDF rather than made here.
/// Required, Tooltip and Format are kept and saved as they are.
/// </summary>
public sealed record FormField(FieldType Type, string Name, string[] Options, bool Required, string Tooltip, string Format, bool Foreign);

/// <summary>A page of the document as shown: Source is its page in the PDF.</summary>
public sealed record PageEntry(int Source);

/// <summary>An entry of the PDF's outline; Page is the source page it goes to, or -1.</summary>
public sealed record PdfBookmark(string Title, int Page, IReadOnlyList<PdfBookmark> Children)
{
    public static IReadOnlyList<PdfBookmark> Read(byte[] pdf, string? password)
    {
        using var doc = MarkupPdf.Open(pdf, password);
        var pages = Enumerable.Range(0, doc.PageCount).ToList();
        IReadOnlyList<PdfBookmark> Of(PdfOutlineCollection outlines) => outlines.Select(o => new PdfBookmark(o.Title,
            pages.FindIndex(i => ReferenceEquals(doc.Pages[i], o.DestinationPage)), Of(o.Outlines))).ToList();
        return Of(doc.Outlines);
    }
}
