/*
 * Starts the desktop app and sets up its look and its start-up path. Program builds the Avalonia
 * app with platform detection and the Inter font, and the classic desktop lifetime runs it and
 * hands back the exit code. App.Initialize installs the light Fluent theme, then the named brushes
 * and the class styles that the window's controls use. Once the framework is up, App creates the
 * main window. From the command-line arguments it then chooses between a scripted tour, which
 * shuts the app down with 0 or 1, and a normal start, which may open a file and checks for
 * updates.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace PdfTool;

public static class Program
{
    /// <summary>
    /// PdfTool [file.pdf] opens the window, and the file when given. PdfTool --tour &lt;folder&gt; [&lt;form.pdf&gt;]
    /// runs the scripted tour and exits 0 when it ends, or prints what went wrong and exits 1.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}

/// <summary>The application: the Fluent theme, with the brushes and class styles the window's layout names.</summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        // The brushes below are single colours with no per-variant values, so the theme is pinned
        // to light to match them.
        RequestedThemeVariant = ThemeVariant.Light;
        // Added before the class styles, so that at equal selector strength the styles added later
        // here override the theme's setters.
        Styles.Add(new FluentTheme());
        // Each key becomes an application resource that styles and controls look up by name, such
        // as FillSwatch's IconBrush lookup, which falls back to grey when the key is missing.
        foreach (var (key, colour) in new[]
        {
            ("ChromeBrush", 0xFFF6F7F9u), ("ChromeBorderBrush", 0xFFDADDE2u), ("CanvasBrush", 0xFFE9EBEFu), ("ToolHoverBrush", 0xFFE3E6EBu),
            ("ToolActiveBrush", 0xFFD3DCF0u), ("MutedTextBrush", 0xFF6B7280u), ("IconBrush", 0xFF2F3542u),
        })
            Resources[key] = new ImmutableSolidColorBrush(colour);
        // Builds a style for the selector with one setter per property and value pair; a value may
        // be a DynamicResourceExtension, so the setter follows that resource.
        Style Styled(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
            return style;
        }
        // Dynamic, so the icon stroke follows IconBrush if the resource is replaced at run time.
        var icon = new DynamicResourceExtension("IconBrush");
        var transparent = new ImmutableSolidColorBrush(0x00FFFFFF);
        // Icon paths are stretched uniformly into a 20 by 20 box, so their geometry can be drawn
        // at any size.
        Styles.Add(Styled(x => x.OfType<Avalonia.Controls.Shapes.Path>().Class("icon"), (Shape.StrokeProperty, icon), (Shape.StrokeThicknessProperty, 1.6),
            (Shape.StrokeLineCapProperty, PenLineCap.Round), (Shape.StrokeJoinProperty, PenLineJoin.Round),
            (Shape.StretchProperty, Stretch.Uniform), (Layoutable.WidthProperty, 20.0), (Layoutable.HeightProperty, 20.0)));
        // Tool buttons start transparent and borderless; their hover and active colours come from
        // the two styles that follow.
        Styles.Add(Styled(x => x.OfType<Button>().Class("tool"), (TemplatedControl.BackgroundProperty, transparent),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)), (TemplatedControl.PaddingProperty, new Thickness(7)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)), (Layoutable.MinWidthProperty, 34.0),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));
        // The hover colour is set on the content presenter inside the button's template, where the
        // button's background is painted, and not on the button itself.
        Styles.Add(Styled(x => x.OfType<Button>().Class("tool").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ToolHoverBrush"))));
        // Applies while the button carries the active class, whichever code adds it.
        Styles.Add(Styled(x => x.OfType<Button>().Class("tool").Class("active").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ToolActiveBrush"))));
        // Vertical divider between toolbar groups; hseparator below is its horizontal twin, 28
        // wide and 1 high.
        Styles.Add(Styled(x => x.OfType<Rectangle>().Class("separator"), (Shape.FillProperty, new DynamicResourceExtension("ChromeBorderBrush")),
            (Layoutable.WidthProperty, 1.0), (Layoutable.HeightProperty, 24.0), (Layoutable.MarginProperty, new Thickness(6, 0)),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Styled(x => x.OfType<Rectangle>().Class("hseparator"), (Shape.FillProperty, new DynamicResourceExtension("ChromeBorderBrush")),
            (Layoutable.WidthProperty, 28.0), (Layoutable.HeightProperty, 1.0), (Layoutable.MarginProperty, new Thickness(0, 4))));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null when none were given; an empty array keeps the patterns below
            // simple.
            var args = desktop.Args ?? [];
            var window = new MainWindow();
            desktop.MainWindow = window;
            // The list pattern needs --tour first and a folder after it; a third argument, when
            // present, is passed on as the form.
            if (args is ["--tour", var folder, ..])
                window.Opened += async (_, _) =>
                {
                    // The tour waits for Opened so the window is on screen. Success shuts down
                    // with 0; any exception prints its message to standard error and shuts down
                    // with 1.
                    try
                    {
                        await window.RunTourAsync(folder, args.Length > 2 ? args[2] : null);
                        desktop.TryShutdown(0);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                        desktop.TryShutdown(1);
                    }
                };
            else
            {
                // A relative path is made absolute against the current directory, and the file
                // opens once the window has opened.
                if (args.Length > 0) window.Opened += async (_, _) => await window.OpenFileAsync(System.IO.Path.GetFullPath(args[0]));
                // The update check runs only outside a tour, and its task is discarded.
                _ = window.CheckForUpdatesLaterAsync();
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
