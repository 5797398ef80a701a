/*
 * Implements the main window's project file handling, the help guide viewer, the local passenger
 * website launch and the dispatch map page. The map uses a Web Mercator world space 256 units
 * wide: World converts latitude/longitude into it, Pixel maps world points onto the canvas around
 * the shared centre and zoom, and Location reverses that for clicks. Panning, zoom buttons, the
 * wheel and FitMap change centre and zoom, then call DrawMap. DrawMap rebuilds every canvas child:
 * tile images, the route line, pins and the credit. It bumps a generation number and cancels
 * earlier tile loading, so only the latest draw fills its images.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RouteDispatch;
using SharedDesktop;
using Microsoft.Win32;

namespace TaxiBooking;

public partial class MainWindow
{
    private void Open()
    {
        var d = new OpenFileDialog { Filter = "Taxi Booking Studio project / backup|*.taxibook" };
        // The file is read before the confirmation prompt, so a file that cannot be read stops
        // here and the current workspace is neither archived nor replaced.
        if (d.ShowDialog(this) != true) return;
        var restored = Store.Read(d.FileName);
        if (ReviewInteraction.Show(this, "Open this project as the active workspace? Current records will be backed up first.", "Open project",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Archiving has to come before Replace, because Replace swaps in the restored state and
        // the current records would otherwise be lost.
        ArchiveCurrent();
        Engine.Replace(restored);
        Notify("Project restored. Source backup preserved.");
    }
    private void SaveAs()
    {
        // The suggested file name is the brand name plus the extension, so a brand called Acme
        // produces Acme.taxibook.
        var d = new SaveFileDialog { Filter = "Taxi Booking Studio project / backup|*.taxibook", FileName = Engine.State.Brand.Name + ".taxibook" };
        if (d.ShowDialog(this) != true) return;
        Store.Write(d.FileName, Engine.State); Notify("Complete editable backup saved: " + d.FileName);
    }
    private void Guide(string file)
    {
        var win = ReviewInteraction.Window(this, file == "API.md" ? "Developer API & integrations" : "Taxi Booking Studio — guide", 900, 720);
        var root = new DockPanel { Margin = new Thickness(18) };
        // The guide is read from the program's own folder, and every {EXE} token is replaced with
        // the running executable's path.
        var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)).Replace("{EXE}", Environment.ProcessPath);
        var box = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 15 };
        var bar = new WrapPanel(); var find = new TextBox { Width = 240, ToolTip = "Find a word or phrase in this guide." };
        bar.Children.Add(find); bar.Children.Add(B("Find", () =>
        {
            // The search starts just past the current selection, so repeated clicks move forward.
            // Math.Min keeps the start index within the text length.
            int i = box.Text.IndexOf(find.Text, Math.Min(box.Text.Length, box.SelectionStart + box.SelectionLength), StringComparison.OrdinalIgnoreCase);
            // If nothing is found after the selection, the search wraps round to the beginning of
            // the text.
            if (i < 0) i = box.Text.IndexOf(find.Text, StringComparison.OrdinalIgnoreCase);
            if (i >= 0) { box.Select(i, find.Text.Length); box.Focus(); box.ScrollToLine(box.GetLineIndexFromCharacterIndex(i)); }
        }, "Find the next occurrence."));
        // The font size stays between 11 and 30 points, one point per click.
        bar.Children.Add(B("Larger text", () => box.FontSize = Math.Min(30, box.FontSize + 1))); bar.Children.Add(B("Smaller text", () => box.FontSize = Math.Max(11, box.FontSize - 1)));
        DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar); root.Children.Add(box); win.Content = root; win.Show();
    }

    internal void OpenWebsite()
    {
        // The web host is created only once and then reused. Start is called on every click, and
        // the same Url is opened each time.
        Host ??= new WebHost(this); Host.Start(); Launch(Host.Url);
        Notify("Passenger website running locally at " + Host.Url + " · keep this program open. No public hosting.");
    }
    private void NewBooking() => EditBooking();
    private void Confirm() => ChangeStatus("Confirmed");
    private void CancelRoute() => routeWork?.Cancel();
    private static HttpClient TileClient()
    { var c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) }; c.DefaultRequestHeaders.UserAgent.ParseAdd("TaxiBookingStudio/0.1.0 (team@contact.example)"); return c; }

    private UIElement MapPage()
    {
        Heading("Dispatch & map", "Plan passenger journeys, check driver suitability and review the actual road route.", out var page, out var ops);
        ops.Children.Add(B("New booking", NewBooking)); ops.Children.Add(B("Confirm request", Confirm));
        ops.Children.Add(B("Allocate driver…", () => AssignDialog()));
        ops.Children.Add(B("Suggest allocations…", SuggestAllocations, "Preview geographic driver suggestions with seat, accessibility, duty and time-block checks."));
        ops.Children.Add(B("Journey status…", StatusDialog)); ops.Children.Add(B("Road route & fare", () => StartRoute(), "Calculate the selected pickup-to-destination route using the installed UK car graph.")); ops.Children.Add(B("Stop", CancelRoute));
        ops.Children.Add(B("Apply quoted fare", ApplyQuote, "Apply this revision's road-distance fare and duration. The operator remains responsible for the tariff."));
        var tools = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        // Choosing a date changes the day whose bookings are listed and pinned, and Refresh
        // rebuilds the page around it.
        var date = new DatePicker { SelectedDate = selectedDay, Width = 140, Margin = new Thickness(0, 0, 7, 6) }; date.SelectedDateChanged += (_, _) => { if (date.SelectedDate is { } d) { selectedDay = d; Refresh(); } };
        tools.Children.Add(date);
        var background = Choice(["Street map — online", "Offline UK roads", "Pins only — offline"], mapBackground); background.Width = 190; background.Margin = new Thickness(0, 0, 7, 6);
        // Setting mapImageTask to null drops the pending tile load for the old background before
        // the map is redrawn.
        background.SelectionChanged += (_, _) => { mapBackground = background.SelectedItem?.ToString() ?? "Street map — online"; mapImageTask = null; DrawMap(); };
        tools.Children.Add(background);
        // The buttons and the mouse wheel keep zoom between 3 and 18. FitMap uses a narrower range
        // of 5 to 16.
        tools.Children.Add(B("Zoom +", () => { zoom = Math.Min(18, zoom + 1); DrawMap(); }));
        tools.Children.Add(B("Zoom −", () => { zoom = Math.Max(3, zoom - 1); DrawMap(); }));
        tools.Children.Add(B("Fit day", () => FitMap(false)));
        tools.Children.Add(B("Fit selected", () => FitMap(true)));
        tools.Children.Add(B("Clear route", () => { routePreview = null; DrawMap(); }));
        var postcode = Field(""); postcode.Width = 110; postcode.Margin = new Thickness(0, 0, 7, 6); postcode.ToolTip = "Enter a full UK postcode. Only the postcode is sent to postcodes.io; review the entrance.";
        tools.Children.Add(postcode); tools.Children.Add(B("Find postcode", () => FindPostcode(postcode.Text)));
        // The first child of the page is taken to be the work panel, which receives the tools row,
        // the hint text and the progress bar.
        var work = (StackPanel)page.Children[0]; work.Children.Add(tools);
        mapInfo = Text("Right-click the map to place the selected pickup/destination or save a location. Drag to pan; wheel to zoom.", 12);
        work.Children.Add(mapInfo);
        routeProgress = new ProgressBar { Height = 4, Visibility = Visibility.Collapsed, IsIndeterminate = true }; work.Children.Add(routeProgress);
        // The map and the side panel share the width 3:2, with a fixed 6-pixel splitter column
        // between them.
        var split = new Grid(); split.ColumnDefinitions.Add(new() { Width = new GridLength(3, GridUnitType.Star) }); split.ColumnDefinitions.Add(new() { Width = new GridLength(6) }); split.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
        map = new Canvas { Background = Colour("#E5EDEB"), ClipToBounds = true, MinHeight = 200 }; split.Children.Add(map);
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch }; Grid.SetColumn(splitter, 1); split.Children.Add(splitter);
        var side = new Grid(); side.RowDefinitions.Add(new() { Height = new GridLength(3, GridUnitType.Star) }); side.RowDefinitions.Add(new() { Height = new GridLength(2, GridUnitType.Star) });
        var grid = GridFor([("Id", "Booking"), ("When", "Time"), ("Customer", "Passenger"), ("Status", "Status"), ("DriverId", "Driver")]);
        // The selection is restored from SelectedId because the grid is rebuilt on each refresh,
        // and the chosen booking should stay selected.
        grid.ItemsSource = DayJobs.ToArray(); grid.SelectedItem = grid.Items.OfType<Booking>().FirstOrDefault(b => b.Id == SelectedId);
        grid.SelectionChanged += (_, _) => { SelectedId = (grid.SelectedItem as Booking)?.Id; Refresh(); };
        side.Children.Add(grid); routeText = Text("Select a booking to see journey details, then calculate the road route.", 13); routeText.Margin = new Thickness(12);
        var scroll = new ScrollViewer { Content = routeText, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.White };
        Grid.SetRow(scroll, 1); side.Children.Add(scroll); Grid.SetColumn(side, 2); split.Children.Add(side);
        page.Children.Add(split);
        map.SizeChanged += (_, _) => DrawMap();
        map.MouseWheel += (_, e) => { zoom = Math.Max(3, Math.Min(18, zoom + (e.Delta > 0 ? 1 : -1))); DrawMap(); };
        // A double-click fits the map to the selected booking. A single press starts a pan, and
        // capturing the mouse keeps MouseMove events coming if the pointer leaves the canvas.
        map.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) { FitMap(true); return; } pan = e.GetPosition(map); map.CaptureMouse(); };
        // The screen movement is divided by 2^zoom to turn it into world units. At zoom 10, a
        // 512-pixel drag moves the centre by 0.5 units, so the map follows the pointer.
        map.MouseMove += (_, e) => { if (pan is { } p) { var q = e.GetPosition(map); centre = new(centre.X - (q.X - p.X) / Math.Pow(2, zoom), centre.Y - (q.Y - p.Y) / Math.Pow(2, zoom)); pan = q; DrawMap(); } };
        map.MouseLeftButtonUp += (_, _) => { pan = null; map.ReleaseMouseCapture(); };
        var menu = new ContextMenu(); map.ContextMenu = menu; map.ContextMenuOpening += (_, e) =>
        {
            menu.Items.Clear(); var at = Location(System.Windows.Input.Mouse.GetPosition(map));
            // The point is taken here, while the menu opens, so each item acts on the right-clicked spot.
            MenuItem Item(string header, bool destination, Action? action = null) { var item = new MenuItem { Header = header }; item.Click += (_, _) => Run(action ?? (() => SetPin(!destination, at))); return item; }
            // Passing destination=false makes the default action call SetPin(true, at). The pickup
            // item therefore sets the pickup pin and the destination item sets the destination
            // pin.
            menu.Items.Add(Item($"Add booking pickup here ({at.Latitude:0.00000}, {at.Longitude:0.00000})", false));
            menu.Items.Add(Item("Add booking destination here", true));
            menu.Items.Add(Item("Last saved location here…", false, () => SavePlace(at)));
            // Marking the event handled stops the menu from opening. It opens only when the
            // selected day is today and the point lies between latitude 49.8 and 60.9 and
            // longitude −8.7 and 1.8.
            e.Handled = !(selectedDay == DateTime.Today && at.Latitude is >= 49.8 and <= 60.9 && at.Longitude is >= -8.7 and <= 1.8);
        };
        ShowBookingDetail();
        return page;
    }
    private static Point World(double lat, double lon)
    {
        // Latitude is clamped to ±85.0511, where the Mercator Y value reaches the edge of the
        // square. At the poles, the log term would be infinite.
        lat = Math.Clamp(lat, -85.0511, 85.0511); var s = Math.Sin(lat * Math.PI / 180);
        // As an example, lat 0 and lon 0 give s = 0 and log(1) = 0, so the point is (128, 128),
        // the centre of the world square.
        return new((lon + 180) / 360 * 256, (0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * 256);
    }
    private Point Pixel(double lat, double lon)
    {
        var w = World(lat, lon);
        // Each world unit covers 2^zoom pixels, and the centre sits at the middle of the canvas.
        // Without a map, both offsets are 0.
        return new((w.X - centre.X) * Math.Pow(2, zoom) + (map?.ActualWidth ?? 0) / 2, (w.Y - centre.Y) * Math.Pow(2, zoom) + (map?.ActualHeight ?? 0) / 2);
    }
    private Node Location(Point p)
    => new() { Longitude = Math.Clamp((centre.X + (p.X - map.ActualWidth / 2) / Math.Pow(2, zoom)) / 256 * 360 - 180, -180, 180), Latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * (centre.Y + (p.Y - map.ActualHeight / 2) / Math.Pow(2, zoom)) / 256))) * 180 / Math.PI };
    private void FitMap(bool selected)
    {
        if (map is null) return;
        // Fitting the day covers unfinished bookings and, further down, on-duty drivers. Fitting
        // the selection covers only the selected booking's pickup and destination.
        Booking[] jobs = selected ? [Selected()] : DayJobs.Where(b => !Rules.Finished(b)).ToArray();
        var xs = new List<Point>();
        foreach (var b in jobs) { if (b.PickupLat is { } a) xs.Add(World(a, b.PickupLon.Value)); if (b.DropLat is { } c) xs.Add(World(c, b.DropLon.Value)); }
        if (!selected) xs.AddRange(Engine.State.Drivers.Where(d => d.OnDuty).Select(d => World(d.Latitude, d.Longitude)));
        if (xs.Count == 0) throw new InvalidOperationException("No located journeys. Right-click to set pickup and destination pins.");
        // The centre moves to the middle of the bounding box of all the collected points.
        double minx = xs.Min(x => x.X), maxx = xs.Max(x => x.X), miny = xs.Min(x => x.Y), maxy = xs.Max(x => x.Y);
        centre = new((minx + maxx) / 2, (miny + maxy) / 2);
        // This picks the largest whole zoom at which the box fits in the canvas minus a 100-pixel
        // margin. For example, a box 0.5 units wide on an 800-pixel canvas gives 700/0.5 = 1400,
        // log2 is about 10.45, so zoom is 10. The .001 floor keeps a single point from dividing by
        // zero.
        zoom = Math.Clamp(Math.Floor(Math.Log2(Math.Min((Math.Max(100, map.ActualWidth - 100)) / Math.Max(.001, maxx - minx), (Math.Max(100, map.ActualHeight - 100)) / Math.Max(.001, maxy - miny)))), 5, 16);
        DrawMap();
    }
    private void DrawMap()
    {
        // Nothing is drawn before the canvas has been laid out or while a different page is
        // showing.
        if (map is null || map.ActualWidth < 10 || PageName != "Dispatch & map") return;
        // Cancelling the previous token and increasing the generation stop tile loads started by
        // earlier draws from filling this draw's images.
        mapWork?.Cancel(); mapWork = new(); int generation = ++drawGeneration;
        // Tiles use the whole-number part of zoom. The left and top values are the pixel offsets
        // of the canvas's top-left corner in the world at that zoom.
        map.Children.Clear(); int z = (int)zoom; double size = Math.Pow(2, z), left = centre.X * size - map.ActualWidth / 2, top = centre.Y * size - map.ActualHeight / 2;
        var tiles = new List<(Image Image, int X, int Y, int Z)>();
        if (!mapBackground.StartsWith("Pins", StringComparison.Ordinal))
        {
            // The loop covers every 256-pixel tile overlapping the canvas. Tiles outside 0 to
            // 2^z−1 are skipped, and no more than 35 tiles are placed.
            for (int y = (int)Math.Floor(top / 256); y <= Math.Ceiling((top + map.ActualHeight) / 256); y++)
                for (int x = (int)Math.Floor(left / 256); x <= Math.Ceiling((left + map.ActualWidth) / 256); x++)
                    if (x >= 0 && y >= 0 && x < 1 << z && y < 1 << z && tiles.Count < 35)
                    {
                        var image = new Image { Width = 256, Height = 256, IsHitTestVisible = false }; Canvas.SetLeft(image, x * 256 - left); Canvas.SetTop(image, y * 256 - top); map.Children.Add(image); tiles.Add((image, x, y, z));
                    }
        }
        // A route preview is drawn only if it was calculated for the current revision of the
        // state, so an outdated route never appears.
        if (routePreview is { } preview && preview.Revision == Engine.State.Revision) map.Children.Add(new System.Windows.Shapes.Polyline { Stroke = Colour("#5B39C5"), StrokeThickness = 5, Points = new(preview.Leg.Geometry.Select(n => Pixel(n.Latitude, n.Longitude))), IsHitTestVisible = false });
        foreach (var b in DayJobs.Where(b => !Rules.Finished(b)))
        {
            // Only the selected booking shows both its pickup and destination. The other bookings
            // show only a pickup pin, which selects that booking when clicked.
            bool sel = b.Id == SelectedId;
            if (b.PickupLat is { } a && b.PickupLon is { } c)
                Pin(a, c, sel ? $"{b.Id} · PICKUP" : b.Id, sel ? "#E87924" : "#168B80", () => { SelectedId = b.Id; Refresh(); });
            if (sel && b.DropLat is { } d && b.DropLon is { } e) Pin(d, e, $"{b.Id} · DESTINATION", "#5B39C5", () => { });
        }
        foreach (var d in Engine.State.Drivers.Where(d => d.OnDuty)) Pin(d.Latitude, d.Longitude, d.Id + " / " + d.VehicleId, "#174C73", () => Notify(d.Name + " · manual position recorded " + d.PositionAt.ToLocalTime().ToString("dd MMM HH:mm")));
        var credit = new Border { Background = Brushes.White, Padding = new(5), Child = new TextBlock { Text = "© OpenStreetMap contributors / ODbL · " + (mapBackground.StartsWith("Street", StringComparison.Ordinal) ? "online tiles" : mapBackground.StartsWith("Offline", StringComparison.Ordinal) ? "local UK roads" : "pins only"), FontSize = 10 } }; Canvas.SetLeft(credit, 4); Canvas.SetBottom(credit, 4); map.Children.Add(credit);
        if (foundLocation is { } found) Pin(found.Latitude, found.Longitude, "POSTCODE CENTRE — review entrance", "#B07915", () => { });
        // The images are added empty. LoadTiles fills them using the generation and token captured
        // for this draw.
        if (tiles.Count > 0) mapImageTask = LoadTiles(tiles, generation, mapWork.Token);
    }
    private void Pin(double lat, double lon, string text, string colour, Action click)
    {
        if (map is null) return; var p = Pixel(lat, lon);
        var pin = new Border { Background = Colour(colour), CornerRadius = new(4), Padding = new(5, 3, 5, 3), Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 11 }, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = text };
        // Handling the click stops it from reaching the map's own mouse-down handler, so clicking
        // a pin does not start a pan. The offsets place the label's corner slightly up and to the
        // left of the point.
        pin.MouseLeftButtonDown += (_, e) => { click(); e.Handled = true; }; Canvas.SetLeft(pin, p.X - 12); Canvas.SetTop(pin, p.Y - 10); Panel.SetZIndex(pin, 10); map.Children.Add(pin);
    }
}
