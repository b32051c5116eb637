/*
 * Draws a page's markups, in page points, on top of the page's rendered picture. Render scales the
 * context by Zoom, asks MarkupArt for each markup's paths and labels, and draws them with Avalonia
 * geometry and text; the selected markup also gets a dashed box around all its points. Its owner
 * sets Markups, Scale, Selected and Zoom and must invalidate the control, since these plain
 * properties don't trigger a repaint.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PdfTool.Pdf;

namespace PdfTool;

/// <summary>Draws a page's markups over its picture, following the zoom; the selected one is outlined.</summary>
internal sealed class MarkupLayer : Control
{
    public ImmutableList<Markup> Markups { get; set; } = [];
    public double? Scale { get; set; }
    public int? Selected { get; set; }
    /// <summary>Pixels per page point.</summary>
    public double Zoom { get; set; } = 1;

    private static readonly FontFamily Helvetica = new("Helvetica, Arial, Liberation Sans, DejaVu Sans");
    private static readonly FontFamily Handwriting = new("Segoe Print, Bradley Hand, Comic Sans MS, Comic Neue");

    public override void Render(DrawingContext context)
    {
        // Everything drawn after this is in page points; the transform is popped when Render ends.
        using var zoom = context.PushTransform(Matrix.CreateScale(Zoom, Zoom));
        foreach (var markup in Markups)
        {
            var (paths, labels) = MarkupArt.Of(markup, Scale);
            foreach (var path in paths) Draw(context, path);
            foreach (var label in labels) Draw(context, label);
            if (markup.Id != Selected) continue;
            var points = MarkupArt.AllPoints(markup);
            // The box spans every point of the markup, grown by 4 plus its line width. The pen is
            // 1.5 / Zoom wide so it stays 1.5 pixels on screen.
            var box = new Rect(new Point(points.Min(p => p.X), points.Min(p => p.Y)), new Point(points.Max(p => p.X), points.Max(p => p.Y)));
            context.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 1.5 / Zoom, DashStyle.Dash), box.Inflate(4 + markup.Width));
        }
    }

    private static void Draw(DrawingContext context, ArtPath path)
    {
        // A path with no points draws nothing.
        if (path.Points.Length == 0) return;
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            // The figure is marked as filled only when the path has a fill.
            figure.BeginFigure(path.Points[0], path.Fill is not null);
            foreach (var point in path.Points.Skip(1)) figure.LineTo(point);
            figure.EndFigure(path.Closed);
        }
        // Dashed lines get flat caps so each dash keeps its length, and a path with zero width
        // gets no pen and is only filled. For example, a 6-point dash on a 2-point line is passed
        // to Avalonia as 3.
        var dashed = path.Dash.Length > 0;
        // Avalonia's dashes are in line widths; the art's are in page points.
        var pen = path.Width > 0
            ? new Pen(new SolidColorBrush(path.Stroke), path.Width, dashed ? new DashStyle(path.Dash.Select(d => d / path.Width), 0) : null,
                dashed ? PenLineCap.Flat : PenLineCap.Round, PenLineJoin.Round)
            : null;
        context.DrawGeometry(path.Fill is { } fill ? new SolidColorBrush(fill) : null, pen, geometry);
    }

    private static void Draw(DrawingContext context, ArtLabel label)
    {
        var typeface = label.Font switch
        {
            MarkupFont.Helvetica => new Typeface(Helvetica),
            MarkupFont.Handwriting => new Typeface(Handwriting, FontStyle.Italic),
            _ => Typeface.Default,
        };
        var brush = new SolidColorBrush(label.Colour);
        var text = new FormattedText(label.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, label.Size, brush)
        {
            LineHeight = label.Size * MarkupArt.LineHeight,
        };
        // A centred label is shifted left by half its measured width.
        var at = label.Centred ? label.At - new Vector(text.Width / 2, 0) : label.At;
        // A boxed label gets a white box with the padding on every side and a border Box wide, and
        // its text moves in by the padding.
        if (label.Box > 0)
        {
            var padding = MarkupArt.Padding;
            context.DrawRectangle(Brushes.White, new Pen(brush, label.Box), new Rect(at, new Size(text.Width + 2 * padding, text.Height + 2 * padding)));
            at += new Vector(padding, padding);
        }
        context.DrawText(text, at);
    }
}
