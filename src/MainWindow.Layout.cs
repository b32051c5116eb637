/*
 * Builds the whole main window in code rather than markup. It sets the window's size and title,
 * adds selector styles for the viewer host, document tabs and tab close buttons, then assembles a
 * DockPanel with a toolbar, a hidden tab strip, a sidebar of page thumbnails and bookmarks, a
 * vertical tool strip, a hidden markup list panel, and a viewer area that fills the rest. Named
 * elements go into one NameScope through the local Named helper. The scope is attached to the
 * window and completed only at the end, so every name has to be registered before that final step.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates and wires every control in one pass, so it should run once per window before
    /// anything looks up controls by name. The local helpers below share the scope variable, and
    /// registration only works while that scope is still open.
    /// </summary>
    private void BuildLayout()
    {
        // Collects every element passed through Named. It stays detached from the window until the
        // end of this method, when it becomes the window's name scope.
        var scope = new NameScope();

        // Sets the element's Name and registers it in the shared scope, then returns it unchanged
        // so construction can stay inline. Avalonia's NameScope rejects a second, different
        // element under a name that is already taken, so each name passed here must be unique
        // within this method.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        // Binds the property to a resource observable rather than copying the current value. The
        // control follows later changes to that resource key, for example a theme switch, and the
        // key is looked up from wherever the control sits in the tree.
        static void BindResource(Control target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));

        // Gives a panel the shared chrome look. Both the background and the border brush follow
        // resources, so every panel passed here changes together when those resources change.
        static void Chrome(Border border)
        {
            BindResource(border, Border.BackgroundProperty, "ChromeBrush");
            BindResource(border, Border.BorderBrushProperty, "ChromeBorderBrush");
        }

        // Parses SVG-style path markup into a Path and tags it with the "icon" class. Size, stroke
        // and fill come from whatever styles match that class, unless a caller sets them directly,
        // as the empty-state icon does.
        static Path IconPath(string data)
        {
            var path = new Path { Data = Geometry.Parse(data) };
            path.Classes.Add("icon");
            return path;
        }

        // Returns a bare Rectangle whose look comes entirely from its style class. The horizontal
        // toolbar uses "separator" and the vertical tool strip uses "hseparator".
        static Rectangle Divider(string styleClass)
        {
            var rectangle = new Rectangle();
            rectangle.Classes.Add(styleClass);
            return rectangle;
        }

        // Not static, because it calls Named and so captures the shared scope. Every button it
        // makes is named, registered and tagged with the "tool" class.
        Button ToolButton(string name, Control content)
        {
            var button = Named(new Button { Content = content }, name);
            button.Classes.Add("tool");
            return button;
        }

        // Hides the button but still returns it, so it can wrap a ToolButton call inline. The
        // button is still created, named and registered; it just takes no layout space until
        // something sets IsVisible.
        static Button Hidden(Button button)
        {
            button.IsVisible = false;
            return button;
        }

        // Brushes shared by many elements below. The transparent brush is used instead of leaving
        // Background unset because a control with a null background is not hit-testable over empty
        // areas, while a transparent one is.
        var transparent = new ImmutableSolidColorBrush(0x00FFFFFF);
        var white = new ImmutableSolidColorBrush(0xFFFFFFFF);

        Title = "PDF Tool";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://PdfTool/Assets/icon.ico")));
        // The minimums stop the window from shrinking below 960×480, which keeps the fixed-width
        // side panels and the toolbar from crowding out the viewer.
        Width = 1280;
        Height = 860;
        MinWidth = 960;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Allows drops anywhere on the window, not only over the viewer, which fits the
        // empty-state text that invites dropping a file.
        DragDrop.SetAllowDrop(this, true);
        // The window background uses the same resource as the chrome panels, so gaps between
        // docked panels blend in.
        BindResource(this, TemplatedControl.BackgroundProperty, "ChromeBrush");

        // Matches only the Panel named "ViewerHost". Because the setter uses a
        // DynamicResourceExtension, the canvas colour still follows later changes to the resource.
        Styles.Add(new Style(x => x.OfType<Panel>().Name("ViewerHost"))
        {
            Setters = { new Setter(Panel.BackgroundProperty, new DynamicResourceExtension("CanvasBrush")) }
        });
        // Added after the base ViewerHost style with a more specific selector. When the "reader"
        // class is on the host, this fixed opaque brush replaces the canvas resource, and removing
        // the class brings the resource brush back.
        Styles.Add(new Style(x => x.OfType<Panel>().Name("ViewerHost").Class("reader"))
        {
            Setters = { new Setter(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0xFF000000)) }
        });
        // Base look for document tabs, which are Borders with the "tab" class. The top corners are
        // rounded (7, 7, 0, 0) and the bottom alignment plus a 5-pixel top margin make a 30-pixel
        // tab sit on the floor of the 36-pixel strip, leaving a gap of about one pixel. The
        // transparent background keeps the whole tab clickable.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tab"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 30.0),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 5, 2, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 0, 4, 0)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7, 7, 0, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom),
                new Setter(Border.BackgroundProperty, transparent),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Hover highlight for tabs. The "active" style is added after this one, so a hovered
        // active tab keeps the canvas brush instead of the hover brush.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tab").Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ToolHoverBrush")) }
        });
        // The active tab takes the viewer's canvas brush, so it blends into the document area
        // below it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tab").Class("active"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CanvasBrush")) }
        });
        // Every TextBlock anywhere inside the active tab turns semibold, not only direct children.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tab").Class("active").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold) }
        });
        // A small 22×22 square close button with no border, padding or background. Its glyph is
        // centred, and the 6-pixel left margin separates it from the tab title.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tabclose"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.WidthProperty, 22.0),
                new Setter(Layoutable.HeightProperty, 22.0),
                new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 0, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 11.0),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // The hover colour is applied to the PART_ContentPresenter inside the button's template,
        // the element the template paints. Setting the Button's own Background would not reliably
        // change what shows on hover.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tabclose").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ToolActiveBrush")) }
        });

        // Children are docked in the order they are added, and the last child fills the remaining
        // space. The order toolbar, tab strip, sidebar, tool strip, markup panel, then viewer host
        // is what makes the viewer take the centre, so adding panels after it would change the
        // layout.
        var mainDock = Named(new DockPanel(), "MainDock");
        Content = mainDock;

        // The 1-pixel bottom border separates the toolbar from whatever is docked below it.
        var toolbar = Named(new Border
        {
            Height = 46,
            Padding = new Thickness(8, 0, 8, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
        }, "Toolbar");
        DockPanel.SetDock(toolbar, Dock.Top);
        Chrome(toolbar);
        mainDock.Children.Add(toolbar);

        // The right-hand group is added first and docked right. The main tool group, added last,
        // then fills the rest of the toolbar from the left.
        var toolbarDock = new DockPanel();
        toolbar.Child = toolbarDock;

        var rightTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        DockPanel.SetDock(rightTools, Dock.Right);
        toolbarDock.Children.Add(rightTools);
        rightTools.Children.Add(ToolButton("MarkupListButton", IconPath("M9,6 H20 M9,12 H20 M9,18 H20 M4.5,6 H5 M4.5,12 H5 M4.5,18 H5")));
        rightTools.Children.Add(ToolButton("FindButton", IconPath("M10.5,4 A6.5,6.5 0 1 1 10.5,17 A6.5,6.5 0 1 1 10.5,4 Z M15.3,15.3 L20.5,20.5")));
        rightTools.Children.Add(ToolButton("ReaderButton", IconPath("M4,9 V4 H9 M15,4 H20 V9 M20,15 V20 H15 M9,20 H4 V15")));
        // Unlike IconPath icons, this Path has an explicit 18×18 size with Uniform stretch, and
        // its fill, not a class, comes from the IconBrush resource.
        var settingsIcon = new Path
        {
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            Data = Geometry.Parse("M3.5,12 A1.5,1.5 0 1 1 6.5,12 A1.5,1.5 0 1 1 3.5,12 Z M10.5,12 A1.5,1.5 0 1 1 13.5,12 A1.5,1.5 0 1 1 10.5,12 Z M17.5,12 A1.5,1.5 0 1 1 20.5,12 A1.5,1.5 0 1 1 17.5,12 Z"),
        };
        BindResource(settingsIcon, Shape.FillProperty, "IconBrush");
        var settingsButton = ToolButton("SettingsButton", settingsIcon);
        var checkForUpdates = Named(new MenuItem { Header = "Check for updates" }, "MenuCheckForUpdates");
        // The returned task is discarded so the click handler returns at once. Anything the task
        // throws is not observed here.
        checkForUpdates.Click += (_, _) => _ = CheckForUpdatesAsync(true);
        // The menu opens below the button with its right edges aligned, which keeps it inside the
        // window since the button sits at the far right.
        settingsButton.Flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight, Items = { checkForUpdates } };
        rightTools.Children.Add(settingsButton);

        var mainTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        toolbarDock.Children.Add(mainTools);
        mainTools.Children.Add(ToolButton("SidebarButton", IconPath("M3,5 H21 V19 H3 Z M9,5 V19")));
        mainTools.Children.Add(ToolButton("OpenButton", IconPath("M3,6 H9.5 L11.5,8.5 H21 V19 H3 Z")));
        mainTools.Children.Add(ToolButton("SaveButton", IconPath("M4,4 H16 L20,8 V20 H4 Z M8,4 V9 H15 V4 M8,20 V14 H16 V20")));
        mainTools.Children.Add(ToolButton("PrintButton", IconPath("M7,9 V3.5 H17 V9 M7,17 H4.5 V9 H19.5 V17 H17 M7,14 H17 V20.5 H7 Z")));
        mainTools.Children.Add(ToolButton("LockButton", IconPath("M6,11 H18 V20.5 H6 Z M8.5,11 V8 A3.5,3.5 0 0 1 15.5,8 V11 M12,14.5 V17")));
        mainTools.Children.Add(ToolButton("CompressButton", IconPath("M12,3 V9 M9,6.5 L12,9.5 L15,6.5 M12,21 V15 M9,17.5 L12,14.5 L15,17.5 M4,12 H20")));
        mainTools.Children.Add(ToolButton("UndoButton", IconPath("M9,13 L4,8.5 L9,4 M4,8.5 H14.5 A5,5 0 0 1 14.5,18.5 H10")));
        mainTools.Children.Add(ToolButton("RedoButton", IconPath("M15,13 L20,8.5 L15,4 M20,8.5 H9.5 A5,5 0 0 0 9.5,18.5 H14")));
        mainTools.Children.Add(Divider("separator"));
        mainTools.Children.Add(ToolButton("PrevButton", IconPath("M15,6 L9,12 L15,18")));
        // MinWidth and MinHeight are cleared so that any theme minimums cannot override the
        // explicit 48×28 size, because in Avalonia a minimum wins over an explicit size. The text
        // is centred both ways to suit short page numbers.
        mainTools.Children.Add(Named(new TextBox
        {
            Width = 48,
            MinWidth = 0,
            Height = 28,
            MinHeight = 0,
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        }, "PageBox"));
        // Holds the page count next to PageBox. Its starting text has no number in it.
        var pageCountText = Named(new TextBlock
        {
            Text = "/ –",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 2, 0),
        }, "PageCountText");
        BindResource(pageCountText, TextBlock.ForegroundProperty, "MutedTextBrush");
        mainTools.Children.Add(pageCountText);
        mainTools.Children.Add(ToolButton("NextButton", IconPath("M9,6 L15,12 L9,18")));
        mainTools.Children.Add(Divider("separator"));
        mainTools.Children.Add(ToolButton("ZoomOutButton", IconPath("M10,4 A6,6 0 1 1 10,16 A6,6 0 1 1 10,4 Z M14.5,14.5 L20,20 M7,10 H13")));
        // The zoom level appears as text in a named TextBlock inside the button. MinWidth 58 keeps
        // the button from changing width as the percentage text changes length.
        var zoomButton = ToolButton("ZoomButton", Named(new TextBlock { Text = "100%" }, "ZoomText"));
        zoomButton.MinWidth = 58;
        // The flyout has no items when it is built, so it only shows content once items are added
        // to it.
        zoomButton.Flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        mainTools.Children.Add(zoomButton);
        mainTools.Children.Add(ToolButton("ZoomInButton", IconPath("M10,4 A6,6 0 1 1 10,16 A6,6 0 1 1 10,4 Z M14.5,14.5 L20,20 M7,10 H13 M10,7 V13")));
        mainTools.Children.Add(ToolButton("FitWidthButton", IconPath("M4,5 V19 M20,5 V19 M7.5,12 H16.5 M10,9.5 L7.5,12 L10,14.5 M14,9.5 L16.5,12 L14,14.5")));
        mainTools.Children.Add(ToolButton("FitPageButton", IconPath("M6,3 H18 V21 H6 Z M9,8 H15 M9,12 H15 M9,16 H13")));
        mainTools.Children.Add(Divider("separator"));
        mainTools.Children.Add(ToolButton("RotateLeftButton", IconPath("M3.5,4 V9 H8.5 M4,8.5 A8,8 0 1 1 5.5,16.5")));
        mainTools.Children.Add(ToolButton("RotateRightButton", IconPath("M20.5,4 V9 H15.5 M20,8.5 A8,8 0 1 0 18.5,16.5")));
        mainTools.Children.Add(ToolButton("ExtractButton", IconPath("M12,3 H5 V21 H19 V12 M14,3 H21 V10 M21,3 L11,13")));
        mainTools.Children.Add(ToolButton("InsertButton", IconPath("M9,6.5 V3 H16 L20,7 V21 H9 V17.5 M3,12 H13 M10,9 L13,12 L10,15")));
        mainTools.Children.Add(ToolButton("CombineButton", IconPath("M8,3 H16 L20,7 V17 H8 Z M5,6 V20 H16 M11,10 H17 M14,7 V13")));
        mainTools.Children.Add(ToolButton("DeleteButton", IconPath("M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16")));
        mainTools.Children.Add(Divider("separator"));
        // Uses the same path data as the calibrate tool button and shrinks it to 18×18 to fit
        // beside the scale text.
        var scaleIcon = IconPath("M3,15 L15,3 L21,9 L9,21 Z M7,11 L9,13 M10,8 L13,11 M13,5 L15,7");
        scaleIcon.Width = 18;
        scaleIcon.Height = 18;
        var scaleContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        scaleContent.Children.Add(scaleIcon);
        scaleContent.Children.Add(Named(new TextBlock
        {
            Text = "No scale",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        }, "ScaleText"));
        var scaleButton = ToolButton("ScaleButton", scaleContent);
        scaleButton.MinWidth = 76;
        // Padding is set per button because this one holds an icon and text side by side, and the
        // fixed minimum width keeps the toolbar steady when ScaleText changes.
        scaleButton.Padding = new Thickness(8, 6, 8, 6);
        scaleButton.Flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        mainTools.Children.Add(scaleButton);

        // Starts hidden, so while it is invisible the sidebar and viewer sit right under the
        // toolbar. Its tabs go in the named TabsPanel.
        var tabStrip = Named(new Border
        {
            Height = 36,
            IsVisible = false,
            BorderThickness = new Thickness(0, 0, 0, 1),
        }, "TabStrip");
        DockPanel.SetDock(tabStrip, Dock.Top);
        Chrome(tabStrip);
        // With vertical scrolling disabled and horizontal set to Auto, tabs stay on one row and
        // the strip scrolls sideways once they are wider than the window.
        tabStrip.Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = Named(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(6, 0, 0, 0),
            }, "TabsPanel"),
        };
        mainDock.Children.Add(tabStrip);

        // A fixed 164-pixel column with a 1-pixel right border, so about 163 pixels are left
        // inside it for content.
        var sidebar = Named(new Border
        {
            Width = 164,
            BorderThickness = new Thickness(0, 0, 1, 0),
        }, "Sidebar");
        DockPanel.SetDock(sidebar, Dock.Left);
        Chrome(sidebar);
        mainDock.Children.Add(sidebar);

        var sidebarDock = new DockPanel();
        sidebar.Child = sidebarDock;

        // Two equal star columns give the Pages and Bookmarks toggles the same width. Their
        // 2-pixel inner margins add up to a 4-pixel gap between them.
        var sidebarTabs = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(6, 6, 6, 0),
        };
        DockPanel.SetDock(sidebarTabs, Dock.Top);
        sidebarDock.Children.Add(sidebarTabs);
        // Starts checked, matching the starting visibility of the panes below, where the pages
        // pane shows and the bookmarks pane is hidden.
        var pagesTab = Named(new ToggleButton
        {
            Content = "Pages",
            IsChecked = true,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(4, 3, 4, 3),
            Margin = new Thickness(0, 0, 2, 0),
        }, "PagesTab");
        Grid.SetColumn(pagesTab, 0);
        sidebarTabs.Children.Add(pagesTab);
        var bookmarksTab = Named(new ToggleButton
        {
            Content = "Bookmarks",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(4, 3, 4, 3),
            Margin = new Thickness(2, 0, 0, 0),
        }, "BookmarksTab");
        Grid.SetColumn(bookmarksTab, 1);
        sidebarTabs.Children.Add(bookmarksTab);

        // The tree and the empty message share one Panel, so they overlap. The message is hidden
        // at first, and whichever one is visible shows in the same space.
        var bookmarksPane = Named(new Panel { IsVisible = false }, "BookmarksPane");
        sidebarDock.Children.Add(bookmarksPane);
        // Each node's control is built by BuildBookmarkItem, which ignores the template's item and
        // scope arguments. Child nodes come from each bookmark's Children, which lets the tree go
        // as deep as the bookmarks do.
        bookmarksPane.Children.Add(Named(new TreeView
        {
            Background = transparent,
            Margin = new Thickness(0, 6, 0, 0),
            ItemTemplate = new FuncTreeDataTemplate<PdfBookmark>((_, _) => BuildBookmarkItem(), bookmark => bookmark.Children),
        }, "BookmarkTree"));
        var noBookmarksText = Named(new TextBlock
        {
            Text = "This document has no bookmarks.",
            FontSize = 12,
            Margin = new Thickness(12, 14, 12, 14),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
        }, "NoBookmarksText");
        BindResource(noBookmarksText, TextBlock.ForegroundProperty, "MutedTextBrush");
        bookmarksPane.Children.Add(noBookmarksText);

        var pagesPane = Named(new Panel(), "PagesPane");
        sidebarDock.Children.Add(pagesPane);
        // A single menu serves the whole thumbnail list. A MenuItem's InputGesture only shows the
        // shortcut text next to the item and does not bind the key, and "Insert pages before…" has
        // no gesture.
        var thumbMenu = new ContextMenu();
        thumbMenu.Items.Add(Named(new MenuItem { Header = "Rotate right", InputGesture = KeyGesture.Parse("Ctrl+Shift+OemPlus") }, "MenuRotateRight"));
        thumbMenu.Items.Add(Named(new MenuItem { Header = "Rotate left", InputGesture = KeyGesture.Parse("Ctrl+Shift+OemMinus") }, "MenuRotateLeft"));
        thumbMenu.Items.Add(new Separator());
        thumbMenu.Items.Add(Named(new MenuItem { Header = "Extract to new PDF…", InputGesture = KeyGesture.Parse("Ctrl+E") }, "MenuExtract"));
        thumbMenu.Items.Add(Named(new MenuItem { Header = "Insert pages before…" }, "MenuInsertBefore"));
        thumbMenu.Items.Add(Named(new MenuItem { Header = "Insert pages after…", InputGesture = KeyGesture.Parse("Ctrl+I") }, "MenuInsertAfter"));
        thumbMenu.Items.Add(Named(new MenuItem { Header = "Delete", InputGesture = KeyGesture.Parse("Delete") }, "MenuDelete"));
        // Multiple selection lets a page command act on several thumbnails at once. Each
        // ThumbItem's control is built by BuildThumbItem.
        pagesPane.Children.Add(Named(new ListBox
        {
            Background = transparent,
            Padding = new Thickness(0, 8, 0, 8),
            SelectionMode = SelectionMode.Multiple,
            ContextMenu = thumbMenu,
            ItemTemplate = new FuncDataTemplate<ThumbItem>((_, _) => BuildThumbItem()),
        }, "Thumbs"));
        // An overlay canvas added after the list in the same Panel, so it draws on top of the
        // thumbnails. Making it not hit-testable lets pointer and drag events pass through to the
        // list below.
        var dropCanvas = new Canvas { IsHitTestVisible = false };
        // The marker stays hidden until shown. It is 132 pixels wide, and placing it at left 15
        // puts it near the middle of the roughly 163 pixels inside the sidebar, since (163 − 132)
        // / 2 is about 15.5. Its vertical position is not set here.
        var dropLine = Named(new Border
        {
            IsVisible = false,
            Height = 3,
            Width = 132,
            CornerRadius = new CornerRadius(1.5),
            Background = new ImmutableSolidColorBrush(0xFF3B82F6),
        }, "DropLine");
        Canvas.SetLeft(dropLine, 15);
        dropCanvas.Children.Add(dropLine);
        pagesPane.Children.Add(dropCanvas);

        // A 46-pixel column docked left, after the sidebar, so it sits between the sidebar and the
        // viewer.
        var toolStrip = Named(new Border
        {
            Width = 46,
            Padding = new Thickness(0, 8, 0, 8),
            BorderThickness = new Thickness(0, 0, 1, 0),
        }, "ToolStrip");
        DockPanel.SetDock(toolStrip, Dock.Left);
        Chrome(toolStrip);
        mainDock.Children.Add(toolStrip);

        var toolStripPanel = Named(new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
        }, "ToolStripPanel");
        // Vertical scrolling appears only when the tools are taller than the window. Horizontal
        // scrolling is disabled so the column never widens past its fixed width.
        toolStrip.Child = Named(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = toolStripPanel,
        }, "ToolStripScroll");

        // A small dot grid with a fixed size and Uniform stretch. Its fill follows the muted text
        // resource.
        var gripDots = new Path
        {
            Width = 14,
            Height = 6,
            Stretch = Stretch.Uniform,
            Data = Geometry.Parse("M0,0 h2 v2 h-2 Z M5,0 h2 v2 h-2 Z M10,0 h2 v2 h-2 Z M0,4 h2 v2 h-2 Z M5,4 h2 v2 h-2 Z M10,4 h2 v2 h-2 Z"),
        };
        BindResource(gripDots, Shape.FillProperty, "MutedTextBrush");
        // The transparent background makes the whole 30×14 area respond to the pointer, not just
        // the dots, and the SizeAll cursor marks it as something to drag. The centred
        // RenderTransformOrigin means any render transform put on it pivots around its middle.
        toolStripPanel.Children.Add(Named(new Border
        {
            Width = 30,
            Height = 14,
            Background = transparent,
            Cursor = new Cursor(StandardCursorType.SizeAll),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            Child = gripDots,
        }, "ToolGrip"));
        toolStripPanel.Children.Add(ToolButton("SelectToolButton", IconPath("M6,3 L18,13 L12.5,13.8 L15.5,20 L13,21 L10,14.8 L6,18.5 Z")));
        toolStripPanel.Children.Add(Divider("hseparator"));
        toolStripPanel.Children.Add(ToolButton("LineToolButton", IconPath("M5,19 L19,5")));
        toolStripPanel.Children.Add(ToolButton("ArrowToolButton", IconPath("M5,19 L19,5 M11,5 H19 V13")));
        toolStripPanel.Children.Add(ToolButton("RectToolButton", IconPath("M4,6 H20 V18 H4 Z")));
        toolStripPanel.Children.Add(ToolButton("EllipseToolButton", IconPath("M3.5,12 A8.5,6.5 0 1 1 20.5,12 A8.5,6.5 0 1 1 3.5,12 Z")));
        toolStripPanel.Children.Add(ToolButton("PolygonToolButton", IconPath("M5,9 L11,4 L19,7 L20,16 L12,20 L4,16 Z")));
        toolStripPanel.Children.Add(ToolButton("TextToolButton", IconPath("M5,6 V4.5 H19 V6 M12,4.5 V19.5 M9,19.5 H15")));
        // Created and named but hidden at first, so it takes no space in the strip until made
        // visible.
        toolStripPanel.Children.Add(Hidden(ToolButton("CropToolButton", IconPath("M6,2.5 V18 H21.5 M2.5,6 H18 V21.5"))));
        toolStripPanel.Children.Add(ToolButton("HighlightToolButton", IconPath("M14.5,4 L20,9.5 L11.5,18 L6,12.5 Z M6,12.5 L4,19.5 L11.5,18 M3.5,21 H20.5")));
        toolStripPanel.Children.Add(ToolButton("InkToolButton", IconPath("M4,20 L5,15.5 L15.5,5 L19,8.5 L8.5,19 Z M13.5,7 L17,10.5 M4,20 C8,18 10,21 13,19.5")));
        toolStripPanel.Children.Add(ToolButton("CalloutToolButton", IconPath("M10,4 H21 V12 H10 Z M12.5,7 H18.5 M12.5,9.5 H16.5 M10.5,11.5 L4,19.5 M4,19.5 V15 M4,19.5 H8.5")));
        toolStripPanel.Children.Add(ToolButton("CloudToolButton", IconPath("M6,17 A2.4,2.4 0 0 1 4,12.5 A2.4,2.4 0 0 1 6.5,8 A2.8,2.8 0 0 1 11,5.5 A2.8,2.8 0 0 1 16,6 A2.6,2.6 0 0 1 19.5,9.5 A2.4,2.4 0 0 1 20,14 A2.6,2.6 0 0 1 17,18 A2.8,2.8 0 0 1 12,18.8 A2.8,2.8 0 0 1 6,17 Z")));
        toolStripPanel.Children.Add(ToolButton("LinkToolButton", IconPath("M10,14 L14,10 M8.5,11.5 L6.5,13.5 A3,3 0 0 0 10.5,17.5 L12.5,15.5 M11.5,8.5 L13.5,6.5 A3,3 0 0 1 17.5,10.5 L15.5,12.5")));
        // The flyout opens to the right of the vertical strip, aligned to the button's top, so it
        // covers the viewer rather than the strip. It starts with no items.
        var stampButton = ToolButton("StampToolButton", IconPath("M9.5,4 H14.5 L13.5,11 H18 A2,2 0 0 1 20,13 V15.5 H4 V13 A2,2 0 0 1 6,11 H10.5 Z M5,19.5 H19"));
        stampButton.Flyout = new MenuFlyout { Placement = PlacementMode.RightEdgeAlignedTop };
        toolStripPanel.Children.Add(stampButton);
        toolStripPanel.Children.Add(ToolButton("RedactToolButton", IconPath("M3.5,6 H20.5 V18 H3.5 Z M6.5,9.5 H17.5 M6.5,12 H17.5 M6.5,14.5 H13")));
        toolStripPanel.Children.Add(Divider("hseparator"));
        toolStripPanel.Children.Add(ToolButton("DistanceToolButton", IconPath("M4,12 H20 M4,8 V16 M20,8 V16 M7,9.5 L4.5,12 L7,14.5 M17,9.5 L19.5,12 L17,14.5")));
        toolStripPanel.Children.Add(ToolButton("AreaToolButton", IconPath("M4,8 L12,3.5 L20,8 L17.5,19.5 L6.5,19.5 Z M4,8 H4.01 M12,3.5 H12.01 M20,8 H20.01 M17.5,19.5 H17.51 M6.5,19.5 H6.51")));
        toolStripPanel.Children.Add(ToolButton("CountToolButton", IconPath("M12,4 A8,8 0 1 1 12,20 A8,8 0 1 1 12,4 Z M10,9.5 L12.5,8 V16 M10.5,16 H14.5")));
        toolStripPanel.Children.Add(ToolButton("CalibrateToolButton", IconPath("M3,15 L15,3 L21,9 L9,21 Z M7,11 L9,13 M10,8 L13,11 M13,5 L15,7")));
        toolStripPanel.Children.Add(ToolButton("SnapButton", IconPath("M12,3 V8 M12,16 V21 M3,12 H8 M16,12 H21 M9.5,9.5 H14.5 V14.5 H9.5 Z")));
        toolStripPanel.Children.Add(ToolButton("RightAnglesButton", IconPath("M5,4 V19 H20 M5,14 H10 V19")));
        // Named so it can be found by name, and hidden along with the form-field buttons that
        // follow it. Together they take no space until they are made visible.
        var formToolsSeparator = Named(Divider("hseparator"), "FormToolsSeparator");
        formToolsSeparator.IsVisible = false;
        toolStripPanel.Children.Add(formToolsSeparator);
        toolStripPanel.Children.Add(Hidden(ToolButton("TextFieldButton", IconPath("M3,7 H21 V17 H3 Z M7,10 V14 M6,10 H8 M6,14 H8"))));
        toolStripPanel.Children.Add(Hidden(ToolButton("CheckboxFieldButton", IconPath("M5,5 H19 V19 H5 Z M8.5,12 L11,14.5 L15.5,9.5"))));
        toolStripPanel.Children.Add(Hidden(ToolButton("RadioFieldButton", IconPath("M12,4 A8,8 0 1 1 12,20 A8,8 0 1 1 12,4 Z M12,9.5 A2.5,2.5 0 1 1 12,14.5 A2.5,2.5 0 1 1 12,9.5 Z"))));
        toolStripPanel.Children.Add(Hidden(ToolButton("DropdownFieldButton", IconPath("M3,7 H21 V17 H3 Z M15,11 L17,13 L19,11 M6,12 H12"))));
        toolStripPanel.Children.Add(Hidden(ToolButton("DateFieldButton", IconPath("M4,6 H20 V20 H4 Z M4,10 H20 M8,3.5 V7.5 M16,3.5 V7.5 M8,14 H10 M12,14 H14 M8,17 H10"))));
        toolStripPanel.Children.Add(Hidden(ToolButton("SignatureFieldButton", IconPath("M3,19 H21 M4,15.5 C6,9 9,8.5 8.5,13 C8,17 11.5,9 13.5,12.5 C14.5,14.5 16,13 18.5,11"))));
        toolStripPanel.Children.Add(Divider("hseparator"));

        // The colour picker content is a plain 176-pixel panel with preset and recent colour wrap
        // panels and a custom colour button. That is why it goes in a Flyout rather than a
        // MenuFlyout.
        var colourContent = new StackPanel { Width = 176, Spacing = 4 };
        colourContent.Children.Add(Named(new WrapPanel(), "ColourPanel"));
        colourContent.Children.Add(Named(new TextBlock
        {
            Text = "Recent",
            FontSize = 11,
            Opacity = 0.7,
            Margin = new Thickness(4, 4, 0, 0),
        }, "RecentColoursLabel"));
        colourContent.Children.Add(Named(new WrapPanel(), "RecentColourPanel"));
        colourContent.Children.Add(Named(new Button
        {
            Content = "Custom colour…",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(4, 4, 4, 0),
        }, "CustomColourButton"));
        // CornerRadius 9 on an 18×18 border is half its size, which draws it as a circle. The
        // starting fill is fixed here, and its outline follows the chrome border resource.
        var colourSwatch = Named(new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            Background = new ImmutableSolidColorBrush(0xFFE53935),
            BorderThickness = new Thickness(1),
        }, "ColourSwatch");
        BindResource(colourSwatch, Border.BorderBrushProperty, "ChromeBorderBrush");
        var colourButton = ToolButton("ColourButton", colourSwatch);
        colourButton.Flyout = new Flyout { Placement = PlacementMode.RightEdgeAlignedTop, Content = colourContent };
        toolStripPanel.Children.Add(colourButton);

        // Width 38 and small side padding let the "2 pt" text fit inside the 46-pixel tool strip.
        var weightButton = ToolButton("WeightButton", Named(new TextBlock { Text = "2 pt", FontSize = 11 }, "WeightText"));
        weightButton.Padding = new Thickness(2, 6, 2, 6);
        weightButton.Width = 38;
        weightButton.Flyout = new MenuFlyout { Placement = PlacementMode.RightEdgeAlignedTop };
        toolStripPanel.Children.Add(weightButton);

        // The button's content is a FillSwatch registered as "FillPreview". Its menu, like the
        // weight menu, starts with no items and opens to the right of the strip.
        var fillButton = ToolButton("FillButton", Named(new FillSwatch(), "FillPreview"));
        fillButton.Flyout = new MenuFlyout { Placement = PlacementMode.RightEdgeAlignedTop };
        toolStripPanel.Children.Add(fillButton);

        // Docked right and hidden at first. When shown, its 290-pixel width is taken from the
        // viewer's share, and the 1-pixel left border separates it from the viewer.
        var markupPanel = Named(new Border
        {
            Width = 290,
            IsVisible = false,
            BorderThickness = new Thickness(1, 0, 0, 0),
        }, "MarkupPanel");
        DockPanel.SetDock(markupPanel, Dock.Right);
        Chrome(markupPanel);
        mainDock.Children.Add(markupPanel);

        var markupDock = new DockPanel { Margin = new Thickness(10, 6, 6, 8) };
        markupPanel.Child = markupDock;

        // The close button is docked right first, so it ends up rightmost. The export button is
        // docked right next and sits just to its left, and the title, added last, fills what is
        // left.
        var markupHeader = new DockPanel();
        DockPanel.SetDock(markupHeader, Dock.Top);
        markupDock.Children.Add(markupHeader);
        var markupCloseButton = ToolButton("MarkupListCloseButton", IconPath("M6,6 L18,18 M18,6 L6,18"));
        DockPanel.SetDock(markupCloseButton, Dock.Right);
        markupHeader.Children.Add(markupCloseButton);
        var markupExportButton = ToolButton("MarkupExportButton", IconPath("M12,3 V15 M7.5,10.5 L12,15 L16.5,10.5 M4,17 V21 H20 V17"));
        DockPanel.SetDock(markupExportButton, Dock.Right);
        markupHeader.Children.Add(markupExportButton);
        markupHeader.Children.Add(Named(new TextBlock
        {
            Text = "Markups",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        }, "MarkupListTitle"));

        // MinHeight is cleared so the explicit 28-pixel height is used. Its 4-pixel right margin
        // matches the filter row below it.
        var markupSearch = Named(new TextBox
        {
            Height = 28,
            MinHeight = 0,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 6, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "Search markups",
        }, "MarkupSearch");
        DockPanel.SetDock(markupSearch, Dock.Top);
        markupDock.Children.Add(markupSearch);

        // Two equal columns hold the two filter combo boxes. Their 3-pixel inner margins add up to
        // a 6-pixel gap.
        var markupFilters = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 6, 4, 0),
        };
        DockPanel.SetDock(markupFilters, Dock.Top);
        markupDock.Children.Add(markupFilters);
        var markupFilter = Named(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 3, 0),
            FontSize = 12,
        }, "MarkupFilter");
        Grid.SetColumn(markupFilter, 0);
        markupFilters.Children.Add(markupFilter);
        var markupStatusFilter = Named(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(3, 0, 0, 0),
            FontSize = 12,
        }, "MarkupStatusFilter");
        Grid.SetColumn(markupStatusFilter, 1);
        markupFilters.Children.Add(markupStatusFilter);

        var markupTotals = Named(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        }, "MarkupTotals");
        BindResource(markupTotals, TextBlock.ForegroundProperty, "MutedTextBrush");
        // Docked to the bottom before the list is added, so it keeps its place under the list.
        // MaxHeight 180 makes long totals scroll inside this box instead of squeezing the list.
        var markupTotalsScroller = new ScrollViewer
        {
            MaxHeight = 180,
            Margin = new Thickness(2, 8, 4, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = markupTotals,
        };
        DockPanel.SetDock(markupTotalsScroller, Dock.Bottom);
        markupDock.Children.Add(markupTotalsScroller);

        // Added last to markupDock, so it fills the space between the filters and the totals.
        markupDock.Children.Add(Named(new ListBox
        {
            Background = transparent,
            Margin = new Thickness(0, 6, 0, 0),
        }, "MarkupList"));

        // The last child of mainDock, so it fills the centre. As a Panel, it stacks its children
        // on top of each other in the order they are added, which puts each later overlay above
        // the ones before it.
        var viewerHost = Named(new Panel(), "ViewerHost");
        mainDock.Children.Add(viewerHost);

        // Focusable lets the scroller itself take keyboard focus. Pages are stacked in the named
        // "Pages" panel, 18 pixels apart with a 24-pixel margin, and centred horizontally.
        viewerHost.Children.Add(Named(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = true,
            Content = Named(new StackPanel
            {
                Spacing = 18,
                Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
            }, "Pages"),
        }, "Scroller"));

        // Drawn above the scroller. ClipToBounds keeps anything placed on it from drawing outside
        // the viewer area over the side panels. A Canvas with no background only catches input on
        // its own children, so clicks on empty areas still reach the scroller.
        viewerHost.Children.Add(Named(new Canvas { ClipToBounds = true }, "EditLayer"));

        // A rounded highlight that starts hidden and is never hit-testable, so showing it never
        // blocks pointer input. Its fill has a much lower alpha (0x33) than its border (0xFF), so
        // content under it stays visible.
        viewerHost.Children.Add(Named(new Border
        {
            IsVisible = false,
            IsHitTestVisible = false,
            CornerRadius = new CornerRadius(4),
            Background = new ImmutableSolidColorBrush(0x333B82F6),
            BorderBrush = new ImmutableSolidColorBrush(0xFF3B82F6),
            BorderThickness = new Thickness(2),
        }, "DockPreview"));

        // Centred both ways over the viewer. It holds an icon, a prompt and an open button, spaced
        // 14 pixels apart.
        var emptyState = Named(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 14,
        }, "EmptyState");
        // Sized to 56×56 with a thin 1.2 stroke, and its stroke is bound to the muted resource
        // instead of depending only on the icon class.
        var emptyIcon = IconPath("M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19");
        emptyIcon.Width = 56;
        emptyIcon.Height = 56;
        emptyIcon.StrokeThickness = 1.2;
        BindResource(emptyIcon, Shape.StrokeProperty, "MutedTextBrush");
        emptyIcon.HorizontalAlignment = HorizontalAlignment.Center;
        emptyState.Children.Add(emptyIcon);
        var emptyText = Named(new TextBlock
        {
            Text = "Open a PDF, or drop one here",
            FontSize = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
        }, "EmptyText");
        BindResource(emptyText, TextBlock.ForegroundProperty, "MutedTextBrush");
        emptyState.Children.Add(emptyText);
        emptyState.Children.Add(Named(new Button
        {
            Content = "Open PDF…",
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(18, 6, 18, 6),
        }, "EmptyOpenButton"));
        viewerHost.Children.Add(emptyState);

        // Starts both hidden and fully transparent. The 250 ms opacity transition means changes to
        // Opacity fade rather than jump, and it is bottom-centred 28 pixels above the edge.
        viewerHost.Children.Add(Named(new Border
        {
            IsVisible = false,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 28),
            Padding = new Thickness(14, 7, 14, 7),
            CornerRadius = new CornerRadius(18),
            Background = new ImmutableSolidColorBrush(0xC0202124),
            Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(250) },
            },
            Child = Named(new TextBlock { Foreground = white, FontSize = 13 }, "ReaderBadgeText"),
        }, "ReaderBadge"));

        // Floats in the top-right corner of the viewer with chrome colours and a soft shadow. It
        // stays hidden until shown, and the search controls sit in one horizontal row inside it.
        var findBar = Named(new Border
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 24, 0),
            Padding = new Thickness(6, 4, 6, 4),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 4 16 0 #33000000"),
        }, "FindBar");
        Chrome(findBar);
        var findRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        findBar.Child = findRow;
        findRow.Children.Add(Named(new TextBox
        {
            Width = 230,
            Height = 28,
            MinHeight = 0,
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "Find in document",
        }, "FindBox"));
        // MinWidth 76 keeps the row from changing width as the match-count text changes length.
        var findCount = Named(new TextBlock
        {
            MinWidth = 76,
            Margin = new Thickness(8, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        }, "FindCount");
        BindResource(findCount, TextBlock.ForegroundProperty, "MutedTextBrush");
        findRow.Children.Add(findCount);
        findRow.Children.Add(ToolButton("FindPrevButton", IconPath("M6,15 L12,9 L18,15")));
        findRow.Children.Add(ToolButton("FindNextButton", IconPath("M6,9 L12,15 L18,9")));
        findRow.Children.Add(ToolButton("FindCloseButton", IconPath("M6,6 L18,18 M18,6 L6,18")));
        viewerHost.Children.Add(findBar);

        // A bottom-left label that never takes input, so showing it cannot interfere with the
        // pointer over the page. MaxWidth 560 with character ellipsis trimming cuts long text with
        // an ellipsis on a single line.
        viewerHost.Children.Add(Named(new Border
        {
            IsVisible = false,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8),
            MaxWidth = 560,
            Padding = new Thickness(10, 5, 10, 5),
            CornerRadius = new CornerRadius(6),
            Background = new ImmutableSolidColorBrush(0xE0202124),
            Child = Named(new TextBlock
            {
                Foreground = white,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }, "LinkHintText"),
        }, "LinkHint"));

        // Uses the same bottom-centre position and 28-pixel margin as ReaderBadge, and is added
        // after it, so it draws on top if both are visible. Its text wraps within 560 pixels, and
        // the 200 ms opacity transition animates fades.
        viewerHost.Children.Add(Named(new Border
        {
            IsVisible = false,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 28),
            Padding = new Thickness(18, 10, 18, 10),
            CornerRadius = new CornerRadius(8),
            MaxWidth = 560,
            BoxShadow = BoxShadows.Parse("0 4 16 0 #40000000"),
            Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(200) },
            },
            Child = Named(new TextBlock
            {
                Foreground = white,
                TextWrapping = TextWrapping.Wrap,
            }, "ToastText"),
        }, "Toast"));

        // Attaching the scope makes the window the root for name lookups. Complete is called last
        // because Avalonia's NameScope does not accept new registrations once it is completed, so
        // every Named call has to happen above this point.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
