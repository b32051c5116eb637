global using Avalonia.Headless.XUnit;
global using Xunit;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

[assembly: AvaloniaTestApplication(typeof(PdfTool.Tests.TestApp))]
// The tests share one UI thread, the console and the settings file: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfTool.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Settings go to a folder of the tests' own, never the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder("config"));
        return AppBuilder.Configure<App>().UseSkia().WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    public static string Folder(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), "pdftool-tests", Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A shown window with the PDF opened from a file, as the program opens one.</summary>
    public static async Task<MainWindow> OpenAsync(byte[] pdf)
    {
        var path = Path.Combine(Folder("in"), "test.pdf");
        File.WriteAllBytes(path, pdf);
        var window = new MainWindow();
        window.Show();
        await window.OpenFileAsync(path);
        return window;
    }

    /// <summary>The colour of one pixel of the control as it renders.</summary>
    public static (byte R, byte G, byte B) PixelAt(Visual visual, int x, int y)
    {
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)visual.Bounds.Width, (int)visual.Bounds.Height));
        bitmap.Render(visual);
        var pixel = new byte[4];
        unsafe
        {
            fixed (byte* data = pixel) bitmap.CopyPixels(new PixelRect(x, y, 1, 1), (IntPtr)data, 4, 4);
        }
        return bitmap.Format == PixelFormat.Rgba8888 ? (pixel[0], pixel[1], pixel[2]) : (pixel[2], pixel[1], pixel[0]);
    }

    public static string RepoFolder(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        throw new DirectoryNotFoundException(relative);
    }
}

/// <summary>A folder served by python3's http.server on 127.0.0.1, as the README serves the update-site stand-in.</summary>
public sealed class Site : IDisposable
{
    private readonly Process _server;
    public string Url { get; }

    private Site(Process server, string url) => (_server, Url) = (server, url);

    public static async Task<Site> StartAsync(string folder)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{folder}\"")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        using var client = new TcpClient();
        for (int i = 0; i < 50 && !client.Connected; i++)
        {
            try { await client.ConnectAsync(IPAddress.Loopback, port); }
            catch (SocketException) { await Task.Delay(100); }
        }
        return new Site(server, $"http://127.0.0.1:{port}/");
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
    }
}
