using System.Collections.Generic;
using System.Linq;
using PdfSharp.Pdf;
using SkiaSharp;

namespace PdfTool.Pdf;

/// <summary>The output condition a printed PDF is meant for: grey when every page is neutral, sRGB otherwise.</summary>
public sealed record OutputIntent(string Condition, string Info)
{
    public static readonly OutputIntent Grey = new("Grey", "Neutral grey: every page prints without colour");
    public static readonly OutputIntent Colour = new("sRGB IEC61966-2.1", "sRGB");

    /// <summary>Chooses the intent from a render of the pages: any pixel whose channels differ by more than a little is colour.</summary>
    public static OutputIntent PolicyFor(IReadOnlyList<SKBitmap> render) =>
        render.Any(page => page.Pixels.Any(p => System.Math.Max(p.Red, System.Math.Max(p.Green, p.Blue)) - System.Math.Min(p.Red, System.Math.Min(p.Green, p.Blue)) > 8))
            ? Colour : Grey;

    /// <summary>The PDF with this output intent in its catalogue.</summary>
    public static byte[] With(byte[] pdf, OutputIntent policy)
    {
        using var doc = MarkupPdf.Open(pdf, null);
        var intent = new PdfDictionary(doc);
        intent.Elements.SetName("/Type", "/OutputIntent");
        intent.Elements.SetName("/S", "/GTS_PDFX");
        intent.Elements.SetString("/OutputConditionIdentifier", policy.Condition);
        intent.Elements.SetString("/Info", policy.Info);
        doc.Internals.Catalog.Elements["/OutputIntents"] = new PdfArray(doc, intent);
        return MarkupPdf.Save(doc);
    }
}
