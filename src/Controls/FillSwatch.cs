/*
 * Paints a 16-pixel square showing a FillStyle, repainted whenever Fill changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PdfTool.Pdf;

namespace PdfTool.Controls;

/// <summary>A small square drawn in a fill style: none (crossed out), solid, diagonal hatch or outline.</summary>
public sealed class FillSwatch : Control
{
    public static readonly StyledProperty<FillStyle> FillProperty = AvaloniaProperty.Register<FillSwatch, FillStyle>(nameof(Fill));

    /// <summary>
    /// Registers Fill as affecting rendering, so setting it repaints the swatch.
    /// </summary>
    static FillSwatch() => AffectsRender<FillSwatch>(FillProperty);

    public FillStyle Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public FillSwatch()
    {
        Width = 16;
        Height = 16;
    }

    public override void Render(DrawingContext context)
    {
        // Deflating by one keeps the 1.2-wide pen inside the control's bounds.
        var box = new Rect(Bounds.Size).Deflate(1);
        // Falls back to grey when no IconBrush resource is reachable.
        var brush = this.FindResource("IconBrush") as IBrush ?? Brushes.Gray;
        var pen = new Pen(brush, 1.2);
        context.DrawRectangle(Fill == FillStyle.Solid ? brush : null, pen, box);
        // Diagonal draws the hatch lines MarkupArt gives for the box, at a spacing of 3, over the
        // outline; Stroke gets the outline alone.
        if (Fill == FillStyle.Diagonal)
            foreach (var line in MarkupArt.Hatch(MarkupArt.Box(box.TopLeft, box.BottomRight), 3))
                context.DrawLine(pen, line[0], line[1]);
        if (Fill == FillStyle.None) context.DrawLine(new Pen(Brushes.IndianRed, 1.2), box.BottomLeft, box.TopRight);
    }
}
