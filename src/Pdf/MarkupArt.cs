using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace PdfTool.Pdf;

/// <summary>A line or outline to draw, in top-down page points; an empty Dash is a solid line.</summary>
public sealed record ArtPath(Point[] Points, bool Closed, Color Stroke, double Width, double[] Dash, Color? Fill);

/// <summary>Text to draw with its top-left at At (its top centre when Centred); Box is the width of a box drawn around it, 0 for none.</summary>
public sealed record ArtLabel(Point At, string Text, double Size, Color Colour, MarkupFont Font, double Box = 0, bool Centred = false);

/// <summary>Breaks a markup into the paths and labels that both the viewer and the stamped PDF draw.</summary>
public static class MarkupArt
{
    /// <summary>Padding between a boxed label's text and its box, and the line height as a share of the font size.</summary>
    public const double Padding = 4, LineHeight = 1.2;

    public static (List<ArtPath> Paths, List<ArtLabel> Labels) Of(Markup m, double? scale)
    {
        var paths = new List<ArtPath>();
        var labels = new List<ArtLabel>();
        var dash = Dash(m.LineType, m.Width);
        void Stroke(Point[] points, bool closed, Color? fill = null) => paths.Add(new(points, closed, m.Colour, m.Width, dash, fill));
        void Shape(Point[] points)
        {
            Stroke(points, true, m.Fill == FillStyle.Solid ? Color.FromArgb(64, m.Colour.R, m.Colour.G, m.Colour.B) : null);
            if (m.Fill == FillStyle.Diagonal)
                paths.AddRange(Hatch(points, Math.Max(m.HatchSpacing, 1)).Select(h => new ArtPath(h, false, m.Colour, Math.Max(m.Width / 2, 0.5), [], null)));
        }
        void Head(Point tip, Point from)
        {
            if (m.End == LineEnd.ClosedArrow && tip != from) paths.Add(new(ArrowHead(tip, from, m.Width), true, m.Colour, m.Width, [], m.Colour));
        }
        void Fill(Point[] points) => paths.Add(new(points, true, m.Colour, 0, [], m.Colour));

        var points = m.Points is { Length: > 0 } ? m.Points : Box(m.A, m.B);
        switch (m.Kind)
        {
            case MarkupKind.Line:
                Stroke([m.A, m.B], false);
                break;
            case MarkupKind.Arrow:
                Stroke([m.A, m.B], false);
                Head(m.B, m.A);
                break;
            case MarkupKind.Rectangle:
                Shape(Box(m.A, m.B));
                break;
            case MarkupKind.Ellipse:
                Shape(Ellipse(m.A, m.B));
                break;
            case MarkupKind.Cloud:
                Shape(Scallops(points, Math.Max(12, m.Width * 6)));
                Stroke([m.A, m.B], false);
                Head(m.A, m.B);
                labels.Add(new(m.B, m.Text, m.FontSize, m.Colour, m.Font));
                break;
            case MarkupKind.Callout:
            {
                var height = m.Text.Split('\n').Length * m.FontSize * LineHeight + 2 * Padding;
                var join = new Point(m.B.X, m.B.Y + height / 2);
                var leader = new List<Point> { m.A };
                leader.AddRange(m.Bends ?? []);
                if (m.Landing > 0) leader.Add(join - new Vector(m.Landing, 0));
                leader.Add(join);
                Stroke(leader.ToArray(), false);
                Head(m.A, leader[1]);
                labels.Add(new(m.B, m.Text, m.FontSize, m.Colour, m.Font, Math.Max(m.Width, 0.5)));
                break;
            }
            case MarkupKind.Text:
                labels.Add(new(m.A, m.Text, m.FontSize, m.Colour, m.Font));
                break;
            case MarkupKind.Area:
            {
                Shape(points);
                var centre = new Point(points.Average(p => p.X), points.Average(p => p.Y));
                labels.Add(new(centre - new Vector(0, m.FontSize * LineHeight), m.Text + "\n" + MarkupMeasure.Format(m, scale), m.FontSize, m.Colour, m.Font, 0, true));
                break;
            }
            case MarkupKind.Distance:
            {
                Stroke(points, false);
                var middle = MarkupMeasure.Along(points, MarkupMeasure.Length(points) / 2);
                labels.Add(new(middle - new Vector(0, m.FontSize * LineHeight + m.Width + 2), m.Text + " " + MarkupMeasure.Format(m, scale), m.FontSize, m.Colour, m.Font, 0, true));
                break;
            }
            case MarkupKind.Smooth:
                for (int i = 0; i + 1 < points.Length; i++)
                {
                    // Pressure 0.5 draws the markup's width; the stroke thins and swells around it.
                    var pressure = m.Pressures is { } p && i + 1 < p.Length ? (p[i] + p[i + 1]) : 1;
                    paths.Add(new([points[i], points[i + 1]], false, m.Colour, m.Width * pressure, [], null));
                }
                break;
            case MarkupKind.Highlight:
            case MarkupKind.Redact:
                Fill(m.Points is { Length: > 2 } ? m.Points : Box(m.A, m.B));
                break;
            case MarkupKind.Field:
                FieldArt(m, paths, labels);
                break;
        }
        return (paths, labels);
    }

    private static void FieldArt(Markup m, List<ArtPath> paths, List<ArtLabel> labels)
    {
        var box = new Rect(m.A, m.B);
        paths.Add(new(Box(m.A, m.B), true, m.Colour, Math.Max(m.Width, 0.5), [], null));
        var type = m.Field?.Type ?? FieldType.Text;
        if (type == FieldType.Checkbox)
        {
            if (m.Text is not ("" or "Off"))
                paths.Add(new([Within(box, 0.2, 0.5), Within(box, 0.42, 0.75), Within(box, 0.8, 0.25)], false, m.Colour, Math.Max(box.Height / 10, 0.75), [], null));
            return;
        }
        var top = type == FieldType.MultilineText ? box.Y + 2 : box.Center.Y - m.FontSize * LineHeight / 2;
        labels.Add(new(new Point(box.X + 3, top), m.Text, m.FontSize, m.Colour, m.Font));
        if (type == FieldType.Dropdown)
        {
            var size = Math.Min(box.Height / 3, 6);
            var tip = new Point(box.Right - 4 - size, box.Center.Y + size / 2);
            paths.Add(new([tip - new Vector(size, size), tip + new Vector(size, -size), tip], true, m.Colour, 0, [], m.Colour));
        }
    }

    private static Point Within(Rect box, double x, double y) => new(box.X + box.Width * x, box.Y + box.Height * y);

    /// <summary>Dash lengths in page points for a line type, scaled up for heavy lines.</summary>
    public static double[] Dash(LineType type, double width)
    {
        var unit = Math.Max(width, 1);
        double[] pattern = type switch
        {
            LineType.Dashed => [6, 3],
            LineType.Dotted => [1, 2],
            LineType.DashDot => [6, 2, 1, 2],
            LineType.Centre => [12, 3, 3, 3],
            LineType.Phantom => [12, 3, 3, 3, 3, 3],
            _ => [],
        };
        return pattern.Select(d => d * unit).ToArray();
    }

    /// <summary>Every point that places the markup: its corners, its points and its bends.</summary>
    public static List<Point> AllPoints(Markup m) => new[] { m.A, m.B }.Concat(m.Points ?? []).Concat(m.Bends ?? []).ToList();

    public static Point[] Box(Point a, Point b) => [a, new(b.X, a.Y), b, new(a.X, b.Y)];

    private static Point[] Ellipse(Point a, Point b)
    {
        var centre = new Rect(a, b).Center;
        double rx = Math.Abs(b.X - a.X) / 2, ry = Math.Abs(b.Y - a.Y) / 2;
        return Enumerable.Range(0, 48).Select(i => centre + new Vector(rx * Math.Cos(i * Math.PI / 24), ry * Math.Sin(i * Math.PI / 24))).ToArray();
    }

    private static Point[] ArrowHead(Point tip, Point from, double width)
    {
        Vector along = tip - from;
        along /= along.Length;
        var length = 6 + 3 * width;
        var side = new Vector(-along.Y, along.X) * length * 0.4;
        return [tip, tip - along * length + side, tip - along * length - side];
    }

    /// <summary>A cloud's outline: each edge of the polygon becomes a run of half circles bulging outwards.</summary>
    private static Point[] Scallops(Point[] polygon, double arc)
    {
        var outline = new List<Point>();
        var clockwise = MarkupMeasure.SignedArea(polygon) > 0;
        for (int i = 0; i < polygon.Length; i++)
        {
            Point from = polygon[i], to = polygon[(i + 1) % polygon.Length];
            Vector edge = to - from;
            if (edge.Length == 0) continue;
            var along = edge / edge.Length;
            var outwards = clockwise ? new Vector(along.Y, -along.X) : new Vector(-along.Y, along.X);
            int count = Math.Max(1, (int)Math.Round(edge.Length / arc));
            var radius = edge.Length / count / 2;
            for (int j = 0; j < count; j++)
            {
                var middle = from + along * (radius * (2 * j + 1));
                for (int k = 0; k < 8; k++)
                {
                    var angle = k * Math.PI / 8;
                    outline.Add(middle - along * radius * Math.Cos(angle) + outwards * radius * Math.Sin(angle));
                }
            }
        }
        return outline.ToArray();
    }

    /// <summary>Diagonal hatch lines spacing apart, cut to the inside of the polygon.</summary>
    public static List<Point[]> Hatch(Point[] polygon, double spacing)
    {
        var lines = new List<Point[]>();
        var sums = polygon.Select(p => p.X + p.Y).ToArray();
        // Lines x + y = c rise to the right on the page; c steps by spacing·√2 so the lines lie spacing apart.
        for (var c = sums.Min() + spacing; c < sums.Max(); c += spacing * Math.Sqrt(2))
        {
            var cuts = new List<Point>();
            for (int i = 0; i < polygon.Length; i++)
            {
                int j = (i + 1) % polygon.Length;
                double fi = sums[i] - c, fj = sums[j] - c;
                if (fi < 0 == fj < 0) continue;
                cuts.Add(polygon[i] + (polygon[j] - polygon[i]) * (fi / (fi - fj)));
            }
            cuts.Sort((p, q) => p.X.CompareTo(q.X));
            for (int i = 0; i + 1 < cuts.Count; i += 2) lines.Add([cuts[i], cuts[i + 1]]);
        }
        return lines;
    }
}

/// <summary>Areas and lengths of markups, in page units or, under a page scale, in real ones.</summary>
public static class MarkupMeasure
{
    /// <summary>Shoelace sum: positive when the points run one way round, negative the other.</summary>
    public static double SignedArea(IReadOnlyList<Point> points)
    {
        double sum = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var (p, q) = (points[i], points[(i + 1) % points.Count]);
            sum += p.X * q.Y - q.X * p.Y;
        }
        return sum / 2;
    }

    public static double Length(IReadOnlyList<Point> points) =>
        points.Zip(points.Skip(1), Point.Distance).Sum();

    /// <summary>The point that lies distance along the polyline.</summary>
    public static Point Along(IReadOnlyList<Point> points, double distance)
    {
        for (int i = 0; i + 1 < points.Count; i++)
        {
            var step = Point.Distance(points[i], points[i + 1]);
            if (distance <= step && step > 0) return points[i] + (points[i + 1] - points[i]) * (distance / step);
            distance -= step;
        }
        return points.Count > 0 ? points[^1] : default;
    }

    private static Point[] PointsOf(Markup m) => m.Points is { Length: > 0 } p ? p : [m.A, m.B];

    /// <summary>An Area's area in page points², or in square metres under scale (real millimetres per point).</summary>
    public static double Area(Markup m, double? scale) => Math.Abs(SignedArea(PointsOf(m))) * (scale is { } s ? s * s / 1e6 : 1);

    /// <summary>A Distance's length in page points, or in millimetres under scale.</summary>
    public static double Length(Markup m, double? scale) => Length(PointsOf(m)) * (scale ?? 1);

    public static string FormatArea(double area, double? scale) =>
        area.ToString(scale is null ? "0" : "0.00", CultureInfo.InvariantCulture) + (scale is null ? " pt²" : " m²");

    public static string FormatLength(double length, double? scale) =>
        length.ToString(scale is null ? "0.#" : "0", CultureInfo.InvariantCulture) + (scale is null ? " pt" : " mm");

    /// <summary>The measured value an Area or Distance shows; empty for other kinds.</summary>
    public static string Format(Markup m, double? scale) => m.Kind switch
    {
        MarkupKind.Area => FormatArea(Area(m, scale), scale),
        MarkupKind.Distance => FormatLength(Length(m, scale), scale),
        _ => "",
    };
}
