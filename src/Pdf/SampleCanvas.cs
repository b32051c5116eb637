using System;
using System.Globalization;
using System.Text;
using Avalonia;

namespace PdfTool.Pdf;

/// <summary>
/// Writes a page content stream for the sample files. Points are top-down page points; text uses
/// the page's /F1 font.
/// </summary>
public sealed class SampleCanvas(double pageHeight)
{
    /// <summary>Page points per plan metre: the sample plan is drawn at 1:50.</summary>
    public const double PlanScale = 72 / 25.4 * 1000 / 50;

    private readonly StringBuilder _content = new();

    internal static string N(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);

    private string P(Point p) => N(p.X) + " " + N(pageHeight - p.Y);

    private SampleCanvas Op(string op)
    {
        _content.Append(op).Append('\n');
        return this;
    }

    public SampleCanvas Width(double width) => Op(N(width) + " w");

    public SampleCanvas Line(Point a, Point b) => Op($"{P(a)} m {P(b)} l S");

    public SampleCanvas Rect(Point a, Point b) =>
        Op($"{N(Math.Min(a.X, b.X))} {N(pageHeight - Math.Max(a.Y, b.Y))} {N(Math.Abs(b.X - a.X))} {N(Math.Abs(b.Y - a.Y))} re S");

    /// <summary>
    /// A door swing: the leaf from the hinge at centre and the quarter circle it sweeps, from the
    /// wall line to the leaf. The radius is the door's width in plan metres.
    /// </summary>
    public SampleCanvas Arc(Point centre, double radius)
    {
        var r = radius * PlanScale;
        // A quarter circle as one Bézier curve: the control points sit 0.5523 r along the tangents.
        const double k = 0.5523;
        var start = centre + new Vector(r, 0);
        var end = centre + new Vector(0, r);
        return Op($"{P(centre)} m {P(end)} l S")
            .Op($"{P(start)} m {P(start + new Vector(0, k * r))} {P(end + new Vector(k * r, 0))} {P(end)} c S");
    }

    public SampleCanvas Text(Point at, double size, string text) =>
        Op($"BT /F1 {N(size)} Tf {P(at)} Td ({Escape(text)}) Tj ET");

    internal static string Escape(string text) => text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    public override string ToString() => _content.ToString();
}
