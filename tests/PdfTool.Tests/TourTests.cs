/*
 * Tests run MainWindow.RunTourAsync in both of its modes. With a null form path it walks through
 * the app, writes numbered screenshots into the given folder and writes sample PDFs into that
 * folder's parent. With a form path it fills in the form's fields, saves the form, reads the
 * fields back and prints a summary to the console; if the PDF has no fields, it throws. Each test
 * writes into its own TestApp folder.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace PdfTool.Tests;

public class TourTests
{
    [AvaloniaFact]
    public async Task The_tour_runs_to_the_end_and_leaves_its_pictures_and_samples()
    {
        var folder = Path.Combine(TestApp.Folder("tour"), "shots");
        var window = new MainWindow();
        window.Show();
        await window.RunTourAsync(folder, null);
        // Each listed shot must exist and be larger than 10,000 bytes; FileInfo.Length throws if
        // the file is missing.
        foreach (var shot in new[] { "01-open", "02-markup", "03-measure", "04-count", "05-markup-list", "06-ink-highlight-redact", "07-forms", "09-other-forms" })
            Assert.True(new FileInfo(Path.Combine(folder, shot + ".png")).Length > 10_000, shot);
        foreach (var sample in new[] { "Sample house.pdf", "line-types.pdf", "Building permit application.pdf" })
            Assert.True(File.Exists(Path.Combine(folder, "..", sample)), sample);
        // The count step's bays are red rings 0.3 m across at 1:50, not dots: count the page's red pixels.
        using var count = new Bitmap(Path.Combine(folder, "04-count.png"));
        // The buffer holds 4 bytes per pixel for the whole image.
        var (width, pixels) = (count.PixelSize.Width, new byte[count.PixelSize.Width * count.PixelSize.Height * 4]);
        // fixed pins the array so CopyPixels can write into it, with a stride of width × 4 bytes
        // per row.
        unsafe { fixed (byte* data = pixels) count.CopyPixels(new PixelRect(count.PixelSize), (IntPtr)data, pixels.Length, width * 4); }
        // With Rgba8888, red is byte 0 and blue is byte 2; any other format is read with the two
        // swapped. Green is byte 1 either way.
        var (r, b) = count.Format == PixelFormat.Rgba8888 ? (0, 2) : (2, 0);
        // i % width is the pixel's column, so only columns past 230 are counted. A pixel counts as
        // red when R > 180 and G and B are both under 120: (200, 40, 40) counts, (200, 200, 200)
        // does not.
        var red = Enumerable.Range(0, pixels.Length / 4).Count(i => i % width > 230
            && pixels[i * 4 + r] > 180 && pixels[i * 4 + 1] < 120 && pixels[i * 4 + b] < 120);
        Assert.True(red > 200, $"{red} red pixels");
    }

    [AvaloniaFact]
    public async Task The_form_check_fills_saves_and_reads_back_every_field()
    {
        var folder = TestApp.Folder("form");
        var form = Path.Combine(folder, "Building permit application.pdf");
        File.WriteAllBytes(form, MainWindow.SampleForm());
        var output = new StringWriter();
        var console = Console.Out;
        // The tour prints its summary to Console.Out, so output is captured here. The finally
        // block restores the process-wide writer even if the tour throws.
        Console.SetOut(output);
        try
        {
            var window = new MainWindow();
            window.Show();
            await window.RunTourAsync(folder, form);
        }
        finally { Console.SetOut(console); }
        Assert.Contains("9 fields filled, 9 read back, 0 wrong", output.ToString());
        foreach (var file in new[] { "form-filled.pdf", "form-1-opened.png", "form-2-filled.png", "form-3-reopened.png" })
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
    }

    [AvaloniaFact]
    public async Task The_form_check_stops_on_a_pdf_with_no_fields()
    {
        var folder = TestApp.Folder("plan");
        var plan = Path.Combine(folder, "plan.pdf");
        File.WriteAllBytes(plan, MainWindow.SamplePlan());
        var window = new MainWindow();
        window.Show();
        // The plan sample has no form fields, so the form check throws instead of writing files.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => window.RunTourAsync(folder, plan));
        Assert.Equal("No fields found to fill in", error.Message);
    }
}
