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
        foreach (var shot in new[] { "01-open", "02-markup", "03-measure", "04-count", "05-markup-list", "06-ink-highlight-redact", "07-forms", "09-other-forms" })
            Assert.True(new FileInfo(Path.Combine(folder, shot + ".png")).Length > 10_000, shot);
        foreach (var sample in new[] { "Sample house.pdf", "line-types.pdf", "Building permit application.pdf" })
            Assert.True(File.Exists(Path.Combine(folder, "..", sample)), sample);
    }

    [AvaloniaFact]
    public async Task The_form_check_fills_saves_and_reads_back_every_field()
    {
        var folder = TestApp.Folder("form");
        var form = Path.Combine(folder, "Building permit application.pdf");
        File.WriteAllBytes(form, MainWindow.SampleForm());
        var output = new StringWriter();
        var console = Console.Out;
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
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => window.RunTourAsync(folder, plan));
        Assert.Equal("No fields found to fill in", error.Message);
    }
}
