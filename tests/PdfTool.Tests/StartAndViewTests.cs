/*
 * Headless UI tests drive a shown MainWindow the way a user would: they start it empty, open a
 * file that is not a PDF, drop a file on it, then check pages, thumbnails, zoom, scroll position
 * and bookmarks. Each test builds its own window and finds controls by name through Get, so tests
 * share only the files they write under TestApp.Folder("in"). The PDFs come from MainWindow's
 * sample builders. Loading and rendering can finish after the triggering call returns, so the
 * tests poll or sleep before asserting.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using PdfSharp.Pdf.IO;
using PdfTool.Pdf;

namespace PdfTool.Tests;

public class StartAndViewTests
{
    [AvaloniaFact]
    public void The_window_opens_with_its_whole_layout()
    {
        // Show attaches the window so layout runs; without it the visibility checks and the icon's
        // measured Bounds would not be computed.
        var window = new MainWindow();
        window.Show();
        Assert.Equal("PDF Tool", window.Title);
        // IsEffectivelyVisible is false if any ancestor is hidden, so each named part must be
        // visible all the way up. Passing the name as the message makes a failure say which
        // control it was.
        foreach (var name in new[] { "Toolbar", "Sidebar", "PagesPane", "ToolStrip", "ViewerHost", "EmptyState", "EmptyOpenButton" })
            Assert.True(window.Get<Control>(name).IsEffectivelyVisible, name);
        Assert.Equal("Open a PDF, or drop one here", window.Get<TextBlock>("EmptyText").Text);
        // The theme's styles draw the icons: a stroke and a size, not a blank button.
        var icon = (Avalonia.Controls.Shapes.Path)window.Get<Button>("OpenButton").Content!;
        Assert.NotNull(icon.Stroke);
        Assert.Equal(20, icon.Bounds.Width);
        // At start the select tool is the active one, marked by the "active" style class, and the
        // text-field button is hidden.
        Assert.Contains("active", window.Get<Button>("SelectToolButton").Classes);
        Assert.False(window.Get<Control>("TextFieldButton").IsVisible);
    }

    [AvaloniaFact]
    public async Task A_file_that_is_not_a_pdf_gives_an_error_and_leaves_the_window_as_it_was()
    {
        // The name ends in .pdf but the content is plain text, so the extension alone cannot get
        // it through; reading the file has to fail.
        var path = System.IO.Path.Combine(TestApp.Folder("in"), "notes.pdf");
        File.WriteAllText(path, "These are notes, not a PDF.");
        var window = new MainWindow();
        window.Show();
        // The test awaits without a catch, so a failed open must be reported through the toast
        // rather than thrown.
        await window.OpenFileAsync(path);
        Assert.True(window.Get<Control>("Toast").IsVisible);
        Assert.StartsWith("Couldn't open notes.pdf", window.Get<TextBlock>("ToastText").Text);
        Assert.True(window.Get<Control>("EmptyState").IsVisible);
        Assert.Empty(window.Get<StackPanel>("Pages").Children);
    }

    /// <summary>A file the way a drop hands it over: only its path is asked for.</summary>
    public class DroppedFile : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Set after the proxy is created, because DispatchProxy.Create builds the instance itself.
        /// new Uri needs an absolute path here.
        /// </summary>
        public string Path = "";

        /// <summary>
        /// Every interface call arrives here by accessor name. Only Path and Name are answered; any
        /// other member throws NotSupportedException with its name, so a drop handler that calls
        /// more makes the test fail visibly.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Path" => new Uri(Path),
            "get_Name" => System.IO.Path.GetFileName(Path),
            _ => throw new NotSupportedException(method.Name),
        };
    }

    [AvaloniaFact]
    public async Task A_pdf_dropped_on_the_window_opens()
    {
        var path = System.IO.Path.Combine(TestApp.Folder("in"), "plan.pdf");
        File.WriteAllBytes(path, MainWindow.SamplePlan());
        // The proxy implements IStorageFile by routing its calls into DroppedFile.Invoke. The cast
        // through object reaches the Path field.
        var file = System.Reflection.DispatchProxy.Create<IStorageFile, DroppedFile>();
        ((DroppedFile)(object)file).Path = path;
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(file));
        var window = new MainWindow();
        window.Show();
        // DragEnter comes before Drop, as in a real drag, and both use the same point inside the
        // window.
        window.DragDrop(new(700, 400), RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(new(700, 400), RawDragEventType.Drop, data, DragDropEffects.Copy);
        // The drop opens the file asynchronously. This polls up to 50 times at 100 ms, about five
        // seconds, and stops as soon as a page frame appears.
        for (int i = 0; i < 50 && window.Get<StackPanel>("Pages").Children.Count == 0; i++) await Task.Delay(100);
        Assert.Equal(2, window.Get<StackPanel>("Pages").Children.Count);
        // Once a file is open, the title is its file name, an en dash, then the app name.
        Assert.Equal("plan.pdf – PDF Tool", window.Title);
    }

    [AvaloniaFact]
    public async Task An_open_pdf_shows_its_pages_thumbnails_zoom_and_page_numbers()
    {
        var window = await TestApp.OpenAsync(MainWindow.SamplePlan());
        var frames = window.Get<StackPanel>("Pages").Children;
        Assert.Equal(2, frames.Count);
        Assert.Equal(2, window.Get<ListBox>("Thumbs").ItemCount);
        Assert.Equal("/ 2", window.Get<TextBlock>("PageCountText").Text);
        Assert.False(window.Get<Control>("EmptyState").IsVisible);
        window.SetZoom(1, null, false);
        Assert.Equal("100%", window.Get<TextBlock>("ZoomText").Text);
        // Zoom 1 shows page points at 96 pixels per inch: the sample plan is A3 landscape.
        Assert.Equal(1190.55 * 96 / 72, frames[0].Width, 1);
        Assert.Equal(841.89 * 96 / 72, frames[0].Height, 1);
        // Fit to width sets the frame to the viewport width less 48. UpdateLayout is needed so the
        // viewport is measured; a viewport of 1000 gives a frame 952 wide.
        window.SetFit(FitMode.Width);
        window.UpdateLayout();
        var viewport = window.Get<ScrollViewer>("Scroller").Viewport.Width;
        Assert.Equal(viewport - 48, frames[0].Width, 1);
        // GoToPage is zero-based: index 1 shows "2" in the page box and selects the second
        // thumbnail.
        window.GoToPage(1);
        Assert.Equal("2", window.Get<TextBox>("PageBox").Text);
        Assert.Equal(1, window.Get<ListBox>("Thumbs").SelectedIndex);
        // Page pictures are filled in after a delay, so the test waits before it expects the
        // second frame's Source to be set.
        await Task.Delay(1500);
        Assert.NotNull(((PageFrame)frames[1]).Picture.Source);
    }

    [AvaloniaFact]
    public async Task A_pdf_opens_at_the_top_left_of_its_first_page_whatever_was_open_before()
    {
        // The form sample opens at a fitted zoom, not at 100%.
        var window = await TestApp.OpenAsync(MainWindow.SampleForm());
        var scroller = window.Get<ScrollViewer>("Scroller");
        await Task.Delay(300);
        Assert.NotEqual("100%", window.Get<TextBlock>("ZoomText").Text);
        // A default Offset is (0, 0), the top-left corner.
        Assert.Equal(default, scroller.Offset);
        // Scrolling away first means the next open has to reset the offset itself, not just keep
        // an untouched one.
        scroller.ScrollToEnd();
        await Task.Delay(300);
        Assert.NotEqual(default, scroller.Offset);
        var path = System.IO.Path.Combine(TestApp.Folder("in"), "plan.pdf");
        File.WriteAllBytes(path, MainWindow.SamplePlan());
        await window.OpenFileAsync(path);
        await Task.Delay(300);
        Assert.Equal(default, scroller.Offset);
        Assert.Equal("1", window.Get<TextBox>("PageBox").Text);
    }

    [AvaloniaFact]
    public async Task The_outline_is_listed_under_bookmarks_and_goes_to_its_page()
    {
        // Modify mode allows outlines to be added. The using statement disposes the document after
        // the bytes are saved.
        using var doc = PdfReader.Open(new MemoryStream(MainWindow.SamplePlan()), PdfDocumentOpenMode.Modify);
        // Add returns the new outline, so the chained Add nests "Title block" under "Ground
        // floor".
        doc.Outlines.Add("Ground floor", doc.Pages[0]).Outlines.Add("Title block", doc.Pages[0]);
        doc.Outlines.Add("North elevation", doc.Pages[1]);
        var window = await TestApp.OpenAsync(MarkupPdf.Save(doc));
        var tree = window.Get<TreeView>("BookmarkTree");
        // ItemsSource holds only the top-level bookmarks, and each bookmark's Page is zero-based.
        var bookmarks = Assert.IsAssignableFrom<IReadOnlyList<PdfBookmark>>(tree.ItemsSource);
        Assert.Equal(["Ground floor", "North elevation"], bookmarks.Select(b => b.Title));
        Assert.Equal(("Title block", 0), (bookmarks[0].Children.Single().Title, bookmarks[0].Children.Single().Page));
        Assert.False(window.Get<Control>("NoBookmarksText").IsVisible);
        // Selecting a bookmark moves to its page: page index 1 shows "2".
        tree.SelectedItem = bookmarks[1];
        Assert.Equal("2", window.Get<TextBox>("PageBox").Text);
    }
}
