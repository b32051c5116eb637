/*
 * Tests update checks against a local website that Site serves from a folder holding version.json.
 * Point saves Settings with the version file's URL and a last-check time, and the tests read
 * Settings back to see whether a check was recorded. CheckForUpdatesLaterAsync is the background
 * check and skips asking while the last check is recent. The settings menu's Check for updates
 * asks at once and reports its result in the toast. A newer version shows up as a dialog owned by
 * the window, which the tests find through OwnedWindows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace PdfTool.Tests;

public class UpdateTests
{
    /// <summary>
    /// Saves a new Settings with only these two values set; every other setting keeps its default.
    /// </summary>
    private static void Point(string url, DateTime? lastCheck) =>
        new Settings { UpdateUrl = url, LastUpdateCheck = lastCheck }.Save();

    /// <summary>Writes the website's version file into folder, naming version as the newest.</summary>
    private static void Offer(string folder, string version) =>
        File.WriteAllText(Path.Combine(folder, "version.json"), $$"""{"version": "{{version}}", "page": "https://127.0.0.1/"}""");

    [AvaloniaFact]
    public async Task A_newer_version_on_the_website_is_offered_once_a_day()
    {
        // The stub site must offer a version newer than the running one, or no dialog appears.
        using var site = await Site.StartAsync(TestApp.RepoFolder("stubs/update-site"));
        // A null last check makes the check due right away.
        Point(site.Url + "version.json", null);
        var window = new MainWindow();
        window.Show();
        // Not awaited here: the check stays pending while its dialog is open.
        var check = window.CheckForUpdatesLaterAsync();
        Window? dialog = null;
        // Polls up to 300 times at 100 ms, about 30 seconds, for the dialog to appear.
        for (int i = 0; i < 300 && dialog is null; i++)
        {
            await Task.Delay(100);
            dialog = window.OwnedWindows.FirstOrDefault();
        }
        Assert.NotNull(dialog);
        Assert.Equal("A newer version is out", dialog.Title);
        var later = dialog.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Later");
        // Clicking Later closes the dialog and lets the pending check finish; WaitAsync fails the
        // test if that takes more than five seconds.
        later.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await check.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(dialog.IsVisible);
        // The check time is recorded even when the offer is declined.
        var checkedAt = Settings.Load().LastUpdateCheck;
        Assert.NotNull(checkedAt);
        // Within the interval it doesn't ask again: a dialog would keep the check from ending.
        var again = new MainWindow();
        again.Show();
        await again.CheckForUpdatesLaterAsync().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Empty(again.OwnedWindows);
        // An unchanged time shows that the skipped check wrote nothing.
        Assert.Equal(checkedAt, Settings.Load().LastUpdateCheck);
    }

    [AvaloniaFact]
    public async Task Check_for_updates_in_the_settings_menu_asks_at_once_and_says_what_it_found()
    {
        var folder = TestApp.Folder("site");
        using var site = await Site.StartAsync(folder);
        // Checked today already: only the menu asks again.
        Point(site.Url + "version.json", DateTime.UtcNow);
        var window = new MainWindow();
        window.Show();
        var settings = window.Get<Button>("SettingsButton");
        // Clicks the middle of the settings button to open its flyout, checks the menu item's
        // header and that the flyout is open, then clicks the item and hides the flyout. It polls
        // up to 100 times at 100 ms until done() is true, then returns the toast text.
        async Task<string?> Check(Func<bool> done)
        {
            // MouseDown takes a point in window coordinates, so the button's centre is translated
            // into them.
            var at = settings.TranslatePoint(new(settings.Bounds.Width / 2, settings.Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            var item = window.Get<MenuItem>("MenuCheckForUpdates");
            Assert.Equal(("Check for updates", true), (item.Header, ((MenuFlyout)settings.Flyout!).IsOpen));
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            settings.Flyout.Hide();
            for (int i = 0; i < 100 && !done(); i++) await Task.Delay(100);
            return window.Get<TextBlock>("ToastText").Text;
        }
        // The test expects 9.9.0 to count as newer than the running version, so the menu check
        // opens the dialog.
        Offer(folder, "9.9.0");
        await Check(() => window.OwnedWindows.Count > 0);
        Assert.Equal("A newer version is out", window.OwnedWindows.Single().Title);
        window.OwnedWindows.Single().Close();
        Offer(folder, Edition.Version.ToString());
        Assert.Equal($"PDF Tool {Edition.Version} is the latest version", await Check(() => window.Get<TextBlock>("ToastText").Text!.StartsWith("PDF Tool")));
        // Stopping the site early makes the next menu check fail to connect, which is reported in
        // the toast.
        site.Dispose();
        Assert.StartsWith("Couldn't reach the website to check for updates: ", await Check(() => window.Get<TextBlock>("ToastText").Text!.StartsWith("Couldn't")));
    }

    [AvaloniaFact]
    public async Task The_same_version_or_no_website_shows_nothing()
    {
        var folder = TestApp.Folder("site");
        Offer(folder, Edition.Version.ToString());
        string url;
        using (var site = await Site.StartAsync(folder))
        {
            url = site.Url + "version.json";
            Point(url, null);
            var window = new MainWindow();
            window.Show();
            await window.CheckForUpdatesLaterAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Empty(window.OwnedWindows);
            // A check that finds the same version still records its time.
            Assert.NotNull(Settings.Load().LastUpdateCheck);
        }
        // With the website gone the check says nothing and will try again next time.
        Point(url, null);
        var offline = new MainWindow();
        offline.Show();
        // A longer timeout leaves room for the failed connection attempt.
        await offline.CheckForUpdatesLaterAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Empty(offline.OwnedWindows);
        Assert.Null(Settings.Load().LastUpdateCheck);
    }
}
