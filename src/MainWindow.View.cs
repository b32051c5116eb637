/*
 * Handles the viewer side of the main window: opening a PDF, laying its pages out as frames,
 * rendering them at the zoom and tracking which page is current. OpenFileAsync strips the markups
 * out of the file off the UI thread, then builds a Document and one PageFrame per layout entry.
 * SizeFrames, ApplyFit and RenderFrames then size, scale and fill those frames. The frames, the
 * layout and the page sizes run in parallel: frame i shows layout entry i, whose Source indexes
 * the page sizes. A zoom change resizes the frames at once and re-renders in the background, and a
 * generation counter makes a stale render stop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PDFtoImage;
using PdfTool.Pdf;
using SkiaSharp;

namespace PdfTool;

/// <summary>
/// None means the zoom was set by hand, so resizing the viewport leaves it alone.
/// </summary>
public enum FitMode { Width, Page, None }

public enum Tool { Select, Field }

public enum PageAnchor { BottomRight }

/// <summary>A page in the sidebar: its picture and its number.</summary>
public sealed record ThumbItem(int Index, Bitmap Picture)
{
    /// <summary>
    /// Index is zero-based, as GoToPage takes it; Number is what the sidebar shows.
    /// </summary>
    public int Number => Index + 1;
}

/// <summary>An open PDF: the file without its markups, and its markups, page layout and scales as they stand now.</summary>
internal sealed class Document(string path, byte[] bytes, string? password)
{
    public string Path { get; } = path;
    /// <summary>
    /// The PDF with its markups already taken out; every page render draws from these bytes.
    /// </summary>
    public byte[] Bytes { get; } = bytes;
    public string? Password { get; } = password;
    /// <summary>
    /// Keyed by source page index, not by position in the layout, so a page's markups stay with
    /// that page when pages are reordered.
    /// </summary>
    public ImmutableDictionary<int, ImmutableList<Markup>> Markups { get; set; } = ImmutableDictionary<int, ImmutableList<Markup>>.Empty;
    /// <summary>
    /// Each entry's Source is the page of Bytes shown at that position; OpenFileAsync starts with
    /// one entry per page, in file order.
    /// </summary>
    public ImmutableList<PageEntry> Layout { get; set; } = [];
    public ImmutableDictionary<int, double> Scales { get; set; } = ImmutableDictionary<int, double>.Empty;
}

/// <summary>A page in the viewer: its rendered picture with its markups drawn over it.</summary>
internal sealed class PageFrame : Panel
{
    /// <summary>
    /// Fills the frame, so a bitmap rendered at any dpi is shown at the frame's size while a newer
    /// render is on its way.
    /// </summary>
    public Image Picture { get; } = new() { Stretch = Stretch.Fill };
    /// <summary>
    /// Added after the picture, so it draws on top of it.
    /// </summary>
    public MarkupLayer Layer { get; } = new();

    public PageFrame()
    {
        Background = Brushes.White;
        Children.Add(Picture);
        Children.Add(Layer);
    }
}

public partial class MainWindow
{
    internal Settings _settings = Settings.Load();
    /// <summary>
    /// An empty document until a file opens, so the properties below always have a Document to
    /// read.
    /// </summary>
    private Document _doc = new("", [], null);
    /// <summary>
    /// These forward to the current Document, so replacing _doc swaps the layout, markups and
    /// scales together.
    /// </summary>
    private ImmutableList<PageEntry> _layout { get => _doc.Layout; set => _doc.Layout = value; }
    internal ImmutableDictionary<int, ImmutableList<Markup>> _markups { get => _doc.Markups; set => _doc.Markups = value; }
    internal ImmutableDictionary<int, double> _scales { get => _doc.Scales; set => _doc.Scales = value; }
    /// <summary>
    /// Page sizes in PDF points, indexed by source page.
    /// </summary>
    private IReadOnlyList<Size> _pageSizes = [];
    private readonly List<PageFrame> _frames = [];
    /// <summary>
    /// _nextMarkupId is one more than the highest id in use; the two generation counters let a
    /// newer render or toast tell an older one to stop.
    /// </summary>
    private int _nextMarkupId = 1, _currentPage, _renderGeneration, _toastGeneration;
    private double _zoom = 1;
    private FitMode _fit = FitMode.Width;
    private bool _checkingForUpdates;

    private Border Toast => this.Get<Border>(nameof(Toast));
    private ScrollViewer Scroller => this.Get<ScrollViewer>(nameof(Scroller));
    private Border MarkupPanel => this.Get<Border>(nameof(MarkupPanel));
    private StackPanel Pages => this.Get<StackPanel>(nameof(Pages));
    private ListBox Thumbs => this.Get<ListBox>(nameof(Thumbs));
    private TreeView BookmarkTree => this.Get<TreeView>(nameof(BookmarkTree));
    private TextBox PageBox => this.Get<TextBox>(nameof(PageBox));

    private string UpdateUrl => _settings.UpdateUrl;

    private static readonly TimeSpan UpdateInterval = TimeSpan.FromDays(1);

    /// <summary>Page pixels per PDF point: zoom 1 shows a page at 96 pixels per inch.</summary>
    private double ViewScale => _zoom * 96 / 72;

    public MainWindow()
    {
        // Builds the controls first: every Get below finds its control by name, so the wiring has
        // to come after.
        BuildLayout();
        ApplyFormTools();
        SetTool(Tool.Select);
        void Click(string name, Action action) => this.Get<Button>(name).Click += (_, _) => action();
        Click("OpenButton", () => _ = PickAndOpenAsync());
        Click("EmptyOpenButton", () => _ = PickAndOpenAsync());
        // Each click zooms by a factor of 1.25 around the view's centre and drops any fit mode;
        // SetZoom clamps the result to 10%–400%.
        Click("ZoomInButton", () => SetZoom(_zoom * 1.25, null, false));
        Click("ZoomOutButton", () => SetZoom(_zoom / 1.25, null, false));
        Click("FitWidthButton", () => SetFit(FitMode.Width));
        Click("FitPageButton", () => SetFit(FitMode.Page));
        Click("PrevButton", () => GoToPage(_currentPage - 1));
        Click("NextButton", () => GoToPage(_currentPage + 1));
        Click("MarkupListButton", ToggleMarkupList);
        Click("MarkupListCloseButton", ToggleMarkupList);
        Click("SelectToolButton", () => SetTool(Tool.Select));
        Click("TextFieldButton", () => SetTool(Tool.Field));
        this.Get<ToggleButton>("PagesTab").Click += (_, _) => ShowPane(pages: true);
        this.Get<ToggleButton>("BookmarksTab").Click += (_, _) => ShowPane(pages: false);
        // Jumps only when the selected thumbnail differs from the current page, so UpdatePageUi
        // setting the selection doesn't scroll a second time.
        Thumbs.SelectionChanged += (_, _) =>
        {
            if (Thumbs.SelectedItem is ThumbItem thumb && thumb.Index != _currentPage) GoToPage(thumb.Index);
        };
        BookmarkTree.SelectionChanged += (_, _) =>
        {
            // A bookmark names a source page. FindIndex gives its position in the layout, or -1
            // when the page was left out, which GoToPage clamps to the first page.
            if (BookmarkTree.SelectedItem is PdfBookmark { Page: >= 0 } bookmark) GoToPage(_layout.FindIndex(e => e.Source == bookmark.Page));
        };
        PageBox.KeyDown += (_, e) =>
        {
            // The box holds one-based numbers. GoToPage clamps a number out of range, and text
            // that isn't a number is ignored.
            if (e.Key == Key.Enter && int.TryParse(PageBox.Text, out var number)) GoToPage(number - 1);
        };
        Scroller.ScrollChanged += (_, _) => TrackCurrentPage();
        // A viewport change, such as a window resize, refits the pages unless the zoom was set by
        // hand.
        Scroller.PropertyChanged += (_, e) =>
        {
            if (e.Property == ScrollViewer.ViewportProperty) ApplyFit();
        };
        // Opens the first dropped file whose local path ends in .pdf, in any letter case; any
        // other drop does nothing.
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            var path = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath())
                .FirstOrDefault(p => p?.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) == true);
            if (path is not null) await OpenFileAsync(path);
        });
    }

    private async Task PickAndOpenAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a PDF",
            FileTypeFilter = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }],
        });
        // Cancelling the picker, or picking a file with no local path, opens nothing.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path) await OpenFileAsync(path);
    }

    private void ShowPane(bool pages)
    {
        this.Get<Panel>("PagesPane").IsVisible = pages;
        this.Get<Panel>("BookmarksPane").IsVisible = !pages;
        this.Get<ToggleButton>("PagesTab").IsChecked = pages;
        this.Get<ToggleButton>("BookmarksTab").IsChecked = !pages;
    }

    /// <summary>Opens a PDF: its markups and fields come out of it to be drawn by the viewer; a file that isn't one leaves the window as it was.</summary>
    public async Task OpenFileAsync(string path)
    {
        // Nothing on the window is assigned until everything has been read, so a failure anywhere
        // shows a toast and leaves the open document as it was.
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            // Stripping, measuring, thumbnail rendering and bookmark reading run off the UI
            // thread; only plain values come back.
            var (pdf, markups, scales, sizes, bookmarks, thumbs) = await Task.Run<(byte[], ImmutableDictionary<int, ImmutableList<Markup>>,
                ImmutableDictionary<int, double>, List<Size>, IReadOnlyList<PdfBookmark>, List<ThumbItem>)>(() =>
            {
                // Strip hands back the PDF without its markups; the viewer renders that and draws
                // the markups itself.
                var (pdf, markups, scales) = MarkupPdf.Strip(bytes);
                var sizes = Conversion.GetPageSizes(pdf).Select(s => new Size(s.Width, s.Height)).ToList();
                // Thumbnails are 110 pixels wide and keep each page's aspect ratio; each Skia
                // bitmap is disposed once it has been turned into an Avalonia bitmap.
                var thumbs = Conversion.ToImages(pdf, null, new PDFtoImage.RenderOptions { Width = 110, WithAspectRatio = true, BackgroundColor = SKColors.White })
                    .Select((picture, i) => { using (picture) return new ThumbItem(i, ToBitmap(picture)); }).ToList();
                return (pdf, markups, scales, sizes, PdfBookmark.Read(pdf, null), thumbs);
            });
            _doc = new Document(path, pdf, null)
            {
                Layout = [.. sizes.Select((_, i) => new PageEntry(i))],
                Markups = markups,
                Scales = scales,
            };
            _pageSizes = sizes;
            // One more than the highest markup id read, or 1 when there are none; for example, ids
            // 2 and 7 make the next new markup 8.
            _nextMarkupId = markups.Values.SelectMany(l => l).Select(m => m.Id).DefaultIfEmpty(0).Max() + 1;
            _selected = null;
            _currentPage = 0;
            _frames.Clear();
            Pages.Children.Clear();
            // One frame per layout entry, in layout order, so frame i pairs with _layout[i].
            foreach (var _ in _layout) _frames.Add(new PageFrame());
            Pages.Children.AddRange(_frames);
            Thumbs.ItemsSource = thumbs;
            BookmarkTree.ItemsSource = bookmarks;
            this.Get<TextBlock>("NoBookmarksText").IsVisible = bookmarks.Count == 0;
            this.Get<Control>("EmptyState").IsVisible = false;
            // SizeFrames gives the frames a size at the current zoom even when ApplyFit returns
            // early. The RenderFrames call after it starts a newer generation, so a render begun
            // by the fit's zoom stops after its first page, and pages still render when the zoom
            // hasn't changed.
            SizeFrames();
            ApplyFit();
            RenderFrames();
            RefreshMarkups();
            UpdateTitle();
            UpdatePageUi();
            // After the fit's own scroll, which SetZoom posts at the same priority.
            Dispatcher.UIThread.Post(() => Scroller.Offset = default, DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            ShowToast($"Couldn't open {Path.GetFileName(path)}: {ex.Message}", true);
        }
    }

    /// <summary>How pages render: at dpi on white, with what annotations the PDF keeps, in grey when grayscale.</summary>
    internal static PDFtoImage.RenderOptions PageOptions(double dpi, bool grayscale = false) =>
        new() { Dpi = (int)Math.Ceiling(dpi), WithAnnotations = true, BackgroundColor = SKColors.White, Grayscale = grayscale };

    internal static Bitmap RenderPage(byte[] pdf, int page, string? password, double dpi)
    {
        using var rendered = Conversion.ToImage(pdf, page, password, PageOptions(dpi));
        return ToBitmap(rendered);
    }

    internal static Bitmap ToBitmap(SKBitmap bitmap)
    {
        using var pixels = bitmap.ColorType == SKColorType.Bgra8888 ? null : bitmap.Copy(SKColorType.Bgra8888);
        var source = pixels ?? bitmap;
        return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, source.GetPixels(), new PixelSize(source.Width, source.Height),
            new Vector(96, 96), source.RowBytes);
    }

    private void SizeFrames()
    {
        for (int i = 0; i < _frames.Count; i++)
        {
            var size = _pageSizes[_layout[i].Source];
            _frames[i].Width = size.Width * ViewScale;
            _frames[i].Height = size.Height * ViewScale;
            _frames[i].Layer.Zoom = ViewScale;
        }
    }

    /// <summary>Renders every page at the current zoom, one after another; a newer zoom stops an older render.</summary>
    private async void RenderFrames()
    {
        // Each call takes a new generation; after each page, a call whose generation is no longer
        // the latest returns and leaves the newer call to fill the frames.
        var generation = ++_renderGeneration;
        // The document and the dpi are captured now, so a file opened mid-render doesn't mix into
        // this one. The dpi follows both the zoom and the screen's render scaling: zoom 1.5 at
        // scaling 2 gives 288.
        var (doc, dpi) = (_doc, 96 * _zoom * RenderScaling);
        try
        {
            // ToList takes the pairs up front, so the loop doesn't enumerate _frames while
            // OpenFileAsync clears it during an await.
            foreach (var (frame, entry) in _frames.Zip(doc.Layout).ToList())
            {
                var bitmap = await Task.Run(() => RenderPage(doc.Bytes, entry.Source, doc.Password, dpi));
                if (generation != _renderGeneration) return;
                // The old bitmap is disposed only after the new one is in place, so the frame
                // never shows a disposed picture.
                var old = frame.Picture.Source as IDisposable;
                frame.Picture.Source = bitmap;
                old?.Dispose();
            }
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't show the pages: " + ex.Message, true);
        }
    }

    /// <summary>Zoom 1 is 100%. Around is the point of the view that stays put, the view's centre when null; keepFit keeps the fit mode.</summary>
    internal void SetZoom(double zoom, Point? around, bool keepFit)
    {
        // Any zoom that a fit didn't ask for turns fitting off, so a later resize won't undo it.
        if (!keepFit) _fit = FitMode.None;
        // Clamped to 10%–400%; the label shows the clamped value even when nothing else changes.
        zoom = Math.Clamp(zoom, 0.1, 4);
        this.Get<TextBlock>("ZoomText").Text = $"{zoom * 100:0}%";
        if (Math.Abs(zoom - _zoom) < 1e-4) return;
        // Keeps the point under around fixed on screen while the content scales by ratio: offset
        // (0, 0), around (400, 300) and ratio 1.25 give a new offset of (100, 75).
        var ratio = zoom / _zoom;
        _zoom = zoom;
        var at = around ?? new Point(Scroller.Viewport.Width / 2, Scroller.Viewport.Height / 2);
        var offset = (Scroller.Offset + (Vector)at) * ratio - (Vector)at;
        SizeFrames();
        RenderFrames();
        // The offset is applied after layout has taken the new frame sizes, because the scroller
        // cuts back an offset that lies past the old extent.
        Dispatcher.UIThread.Post(() => Scroller.Offset = offset, DispatcherPriority.Loaded);
    }

    internal void SetFit(FitMode fit)
    {
        _fit = fit;
        ApplyFit();
    }

    /// <summary>Fits the widest page's width, or the whole current page, into the viewer.</summary>
    private void ApplyFit()
    {
        var view = Scroller.Viewport;
        // A viewport width of 0 means the view isn't laid out yet; the viewport handler calls
        // ApplyFit again once it is.
        if (_fit == FitMode.None || _frames.Count == 0 || view.Width <= 0) return;
        var page = _pageSizes[_layout[_currentPage].Source];
        // Width fit uses the widest page in the layout so every page fits across, with 48 pixels
        // of the view left as margin. A 1000-pixel view and a 612-point widest page give 952 / 612
        // ≈ 1.556 pixels per point, which is zoom ≈ 1.167, shown as 117%.
        var width = (view.Width - 48) / _layout.Max(e => _pageSizes[e.Source].Width);
        // Page fit uses the current page alone and takes the smaller of its width and height
        // ratios, so the whole page shows.
        var scale = _fit == FitMode.Width ? width : Math.Min((view.Width - 48) / page.Width, (view.Height - 48) / page.Height);
        // Pixels per point are turned back into zoom through ViewScale's 96 / 72; keepFit leaves
        // the fit mode set.
        SetZoom(scale * 72 / 96, null, true);
    }

    /// <summary>
    /// Frames are taken to start 24 pixels down, with 18 between each pair; two frames 1000 high
    /// put the third at 24 + 2 × 1018 = 2060.
    /// </summary>
    private double FrameTop(int index) => 24 + _frames.Take(index).Sum(f => f.Height + 18);

    internal void GoToPage(int index)
    {
        if (_frames.Count == 0) return;
        // Clamped to the pages there are; then the frame's top is scrolled to the view's top and
        // the horizontal offset is kept.
        _currentPage = Math.Clamp(index, 0, _frames.Count - 1);
        Scroller.Offset = new Vector(Scroller.Offset.X, FrameTop(_currentPage));
        UpdatePageUi();
    }

    /// <summary>The current page is the one that fills most of the view.</summary>
    private void TrackCurrentPage()
    {
        if (_frames.Count == 0) return;
        double top = Scroller.Offset.Y, bottom = top + Scroller.Viewport.Height;
        // Scores each frame by its overlap with the view; frames outside the view score negative,
        // so the frame with the largest overlap is chosen.
        var shown = Enumerable.Range(0, _frames.Count)
            .MaxBy(i => Math.Min(bottom, FrameTop(i) + _frames[i].Height) - Math.Max(top, FrameTop(i)));
        // Returns early, so the page box and thumbnails are touched only when the page changes.
        if (shown == _currentPage) return;
        _currentPage = shown;
        UpdatePageUi();
    }

    private void UpdatePageUi()
    {
        var open = _frames.Count > 0;
        PageBox.Text = open ? (_currentPage + 1).ToString() : "";
        this.Get<TextBlock>("PageCountText").Text = open ? $"/ {_frames.Count}" : "/ –";
        // A scale shows as the ratio s × 72 / 25.4, so a stored 35.2778 reads 1:100; a page with
        // no scale reads No scale.
        this.Get<TextBlock>("ScaleText").Text = open && _scales.TryGetValue(_layout[_currentPage].Source, out var scale)
            ? $"1:{scale * 72 / 25.4:0.##}" : "No scale";
        // Setting the selection fires SelectionChanged, whose check sees the same page and doesn't
        // scroll.
        if (open && Thumbs.SelectedIndex != _currentPage) Thumbs.SelectedIndex = _currentPage;
    }

    private void UpdateTitle() => Title = _doc.Path == "" ? "PDF Tool" : Path.GetFileName(_doc.Path) + " – PDF Tool";

    private async void ShowToast(string text, bool error = false)
    {
        // A newer toast bumps the generation, so this toast's timers neither fade nor hide the
        // newer one.
        var generation = ++_toastGeneration;
        this.Get<TextBlock>("ToastText").Text = text;
        Toast.Background = new ImmutableSolidColorBrush(error ? 0xF0B3261Eu : 0xE0202124u);
        Toast.IsVisible = true;
        Toast.Opacity = 1;
        // Errors stay 6 seconds and other messages 3.5, then fade for 250 ms before hiding.
        await Task.Delay(error ? 6000 : 3500);
        if (generation != _toastGeneration) return;
        Toast.Opacity = 0;
        await Task.Delay(250);
        if (generation == _toastGeneration) Toast.IsVisible = false;
    }

    /// <summary>
    /// Template for a thumbnail row; it fills from its ThumbItem when the data context arrives, and
    /// any other context leaves it as it was.
    /// </summary>
    private static Control BuildThumbItem()
    {
        var picture = new Image { Width = 110, Stretch = Stretch.Uniform };
        var number = new TextBlock { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, FontSize = 11 };
        var item = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4), Children = { picture, number } };
        item.DataContextChanged += (_, _) =>
        {
            if (item.DataContext is not ThumbItem thumb) return;
            picture.Source = thumb.Picture;
            number.Text = thumb.Number.ToString();
        };
        return item;
    }

    private static Control BuildBookmarkItem()
    {
        var title = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        title.DataContextChanged += (_, _) => title.Text = (title.DataContext as PdfBookmark)?.Title;
        return title;
    }
}
