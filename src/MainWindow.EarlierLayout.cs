// Out of the build: an earlier layout of the main window whose constructor nothing calls, whose members clash with the current ones and use helpers that exist nowhere.
using Microsoft.Win32;
using RouteDispatch;
using SharedDesktop;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDataObject = System.Windows.DataObject;
using WpfDragDrop = System.Windows.DragDrop;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfMenu = System.Windows.Controls.Menu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfRichText = System.Windows.Controls.RichTextBox;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfSlider = System.Windows.Controls.Slider;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTab = System.Windows.Controls.TabItem;
using WpfTabs = System.Windows.Controls.TabControl;
using WpfText = System.Windows.Controls.TextBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfWrapAlignment = System.Windows.Controls.WrapPanelAlignment;

namespace TaxiBooking;

/// <summary>Native booking, dispatch, map and simulation workspace.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the whole window in code: a grid whose top row holds the menu across both columns,
    /// with the page buttons in the left column of the second row and the shared content panel to
    /// their right. It then lays out the shortcut keys and opens the dispatch page.
    /// </summary>
    public MainWindow(string[] args)
    {
        var work = new Grid();
        // The left column is fixed at 240 device-independent pixels and the star column takes the
        // rest. The Auto row fits the menu's height, and the star row gives every remaining pixel
        // to the pages.
        work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        work.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        work.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Content = work;

        var menu = new WpfMenu { Margin = new Thickness(6), FontSize = 15 };
        // Creates a top-level menu heading, attaches it to the menu bar straight away and returns
        // it so that add can hang rows beneath it.
        MenuItem submenu(string title)
        {
            var item = new MenuItem { Header = title };
            menu.Items.Add(item);
            return item;
        }
        // Each row repeats its caption as its tooltip and sends its click through Run instead of
        // calling the action directly.
        void add(MenuItem parent, string caption, Action action)
        {
            var row = new MenuItem { Header = caption };
            row.ToolTip = caption;
            row.Click += (_, _) => Run(action);
            parent.Items.Add(row);
        }
        var file = submenu("File");
        // Only the route preview is cleared here; the engine's bookings, drivers and vehicles are
        // left as they are before the view redraws.
        add(file, "New workspace", () => { routePreview = null; Refresh(); });
        add(file, "Save as…", SaveAs);
        add(file, "Reveal in Files", () => Launch(Root));
        add(file, "Load synthetic im260557 example", () => OpenExample(false));
        add(file, "Load synthetic am260806 example", () => OpenExample(true));
        // The order matters: the current work is archived before the engine state is replaced, and
        // only then is the dispatch page rebuilt so it reads the new state. Single throws unless
        // Examples yields exactly one item.
        add(file, "Discard and reset local taxi examples", () =>
        {
            ArchiveCurrent();
            Engine.Replace(Examples.Single());
            Navigate("Dispatch & map");
        });
        add(file, "Forecast and agent tests", () => Navigate("Simulation lab"));
        var settingsMenu = submenu("Settings");
        add(settingsMenu, "Rules and pricing…", () => settings.Show(null));
        add(settingsMenu, "Legal review tasks for British English wording", () => Notify("English first draft. Translation of product controls and guides is pending."));
        var help = submenu("Help");
        add(help, "Taxi operations guide", () => Guide("HELP.txt"));
        add(help, "API guide", () => Guide("API.md"));
        add(help, "Capabilities and boundaries", () => Guide("CAPABILITIES.md"));
        add(help, "Public hosted demonstration", () => Launch("https://hosted-demo.example/"));
        var connection = submenu("AI connection");
        // The existing ai element goes in as a child item as it is, so it does not get the tooltip
        // or Run wrapping that add gives.
        connection.Items.Add(ai);
        add(submenu("AI / admin"), "API workflow and CLI guide", () => Guide("API.md"));
        // Spanning both columns keeps the menu above the navigation panel and the content alike.
        Grid.SetColumnSpan(menu, 2);
        Grid.SetRow(menu, 0);
        work.Children.Add(menu);

        var navigation = new WpfStackPanel { Margin = new Thickness(8) };
        // Each caption is both the button label and the key given to Navigate, which matches on
        // substrings. C# gives each foreach pass its own page variable, so each button's lambda
        // keeps its own caption.
        foreach (var page in new[] { "Dispatch & map", "Bookings", "Drivers & vehicles", "Passenger website", "Reports & disputes", "Simulation lab", "Guided help" })
            navigation.Children.Add(Button(page, () => Navigate(page)));
        // The hex string is turned into a brush by BrushConverter; the as cast yields null rather
        // than throwing if the result is not a Brush.
        var panel = new Border { Background = new BrushConverter().ConvertFromString("#ebf0ff") as Brush, Child = navigation };
        Grid.SetColumn(panel, 0);
        Grid.SetRow(panel, 1);
        work.Children.Add(panel);
        // content is one panel kept across page changes; Navigate empties and refills it, so it is
        // placed in the grid only once, here.
        content.Background = new BrushConverter().ConvertFromString("#f6f7fb") as Brush;
        Grid.SetColumn(content, 1);
        Grid.SetRow(content, 1);
        work.Children.Add(content);
        // Splitter receives a getter and a setter for the left column's width, so dragging changes
        // the same ColumnDefinition that was set to 240 above.
        Splitter(work, () => work.ColumnDefinitions[0].Width.Value, x => work.ColumnDefinitions[0].Width = new GridLength(x));
        Navigate("Dispatch & map");

        // Each shortcut requires Control exactly, so Ctrl+Shift+S does not save, while F1 ignores
        // modifiers. Undo and redo skip events that start in a TextBox, so that box keeps its own
        // text undo instead of rolling back engine changes.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F1) { Guide("HELP.txt"); e.Handled = true; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S) { Run(SaveAs); e.Handled = true; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z && (e.OriginalSource is not TextBox)) { Run(Engine.Undo); e.Handled = true; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y && (e.OriginalSource is not TextBox)) { Run(Engine.Redo); e.Handled = true; }
        };
    }

    /// <summary>
    /// The content is cleared before the chosen builder adds its controls. Tests run in order and
    /// the first substring match wins, so "Drivers &amp; vehicles" opens the fleet page and
    /// "Reports &amp; disputes" opens the business page. Any key that matches none of them, such as
    /// "Guided help", goes to HelpPage with the key unchanged.
    /// </summary>
    void Navigate(string key)
    {
        content.Children.Clear();
        if (key.Contains("Dispatch")) OperationsPage();
        else if (key.Contains("Bookings")) BookingsPage();
        else if (key.Contains("Drivers")) FleetPage();
        else if (key.Contains("Passenger")) WebsitePage();
        else if (key.Contains("Reports")) BusinessPage();
        else if (key.Contains("Simulation")) SimulationPage();
        else HelpPage(key);
    }

    /// <summary>
    /// Needs a selected booking and throws with a message otherwise. It offers every driver in a
    /// dialog ranked by suitability, and the engine is changed only when the dialog's confirm
    /// action runs.
    /// </summary>
    void AllocateSelected()
    {
        var b = SelectedBooking() ?? throw new InvalidOperationException("Select a booking first.");
        var choices = new WpfComboBox { DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 0, 8) };
        // OrderBy on a bool puts false first, so drivers for whom CannotAssign returns null
        // (assignable) come before blocked ones. Within each group they are sorted by
        // straight-line distance to the pickup, and when the pickup has no latitude every key is
        // 0, so the stable sort keeps the engine's order.
        choices.ItemsSource = Engine.State.Drivers
            .OrderBy(d => Rules.CannotAssign(Engine.State, b, d) != null)
            .ThenBy(d => b.PickupLat.HasValue ? Rules.Distance(d.Latitude, d.Longitude, b.PickupLat.Value, b.PickupLon!.Value) : 0)
            .ToList();
        var detail = new WpfTextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        void describe()
        {
            // The text shows the blocking reason, or the general suitability line when there is
            // none. It then adds the driver's last entered position time, converted to local time,
            // so the dispatcher can judge how stale it is.
            if (choices.SelectedItem is not Driver driver) return;
            detail.Text = (Rules.CannotAssign(Engine.State, b, driver) ?? "Suitable by seats, accessibility, duty and entered booking durations")
                + "\nPosition entered " + driver.PositionAt.ToLocalTime().ToString("dd MMM HH:mm") + "; geographic ordering, not road ETA. Allow travel between jobs.";
        }
        choices.SelectionChanged += (_, _) => describe();
        // The handler is attached first, so choosing index 0 fires it and fills the detail for the
        // top-ranked driver. With no drivers, no selection is made and the detail stays empty.
        if (choices.Items.Count > 0) choices.SelectedIndex = 0;
        var body = new WpfStackPanel();
        body.Children.Add(choices);
        body.Children.Add(detail);
        // The selection is read again when the dialog is confirmed, not when it opens. One commit
        // labelled with the driver's name assigns the booking id to the driver id, and it throws
        // if no driver is selected.
        Dialog("Allocate booking", body, () =>
        {
            var driver = choices.SelectedItem as Driver ?? throw new InvalidOperationException("Add a driver and vehicle first.");
            Engine.Commit("Allocate " + driver.Name, p => Rules.Assign(p, b.Id, driver.Id));
        });
    }

    /// <summary>
    /// Builds the dispatch page: a toolbar across the top, the day's booking grid in row 1 and a
    /// scrolling right pane holding the map, the selected booking's detail and the day's outcome
    /// summary.
    /// </summary>
    void OperationsPage()
    {
        var page = Page();
        var top = new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(Button("＋ Booking", () => EditBooking(null)));
        top.Children.Add(Button("Allocate selected", AllocateSelected));
        top.Children.Add(Button("Confirm", () => ChangeStatus("Confirmed")));
        // The null-conditional call does nothing when no route check is running.
        top.Children.Add(Button("Cancel route check", () => routeWork?.Cancel()));
        var date = new DatePicker { SelectedDate = selectedDay, Margin = new Thickness(8, 0, 0, 0) };
        // Clearing the picker yields null, which falls back to today, so selectedDay always holds
        // a date before the view refreshes.
        date.SelectedDateChanged += (_, _) => { selectedDay = date.SelectedDate ?? DateTime.Today; Refresh(); };
        top.Children.Add(date);
        Grid.SetColumnSpan(top, 2);
        page.Children.Add(top);

        var rightScroll = new ScrollViewer { Margin = new Thickness(6, 0, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var right = new StackPanel();
        rightScroll.Content = right;
        right.Children.Add(Text("Offline map, focus day", 18));
        var mapTab = new WpfTabs();
        var mapReview = new Grid();
        var reviewControls = new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        reviewControls.Children.Add(new WpfTextBlock { Text = "Fast review map backdrop:", VerticalAlignment = VerticalAlignment.Center });
        var background = new WpfComboBox { Width = 120, Margin = new Thickness(8, 0, 0, 0) };
        // Only these three backdrops are offered. If mapBackground holds anything else,
        // SelectedItem stays null, and the handler then falls back to the combo box's Text.
        foreach (var choice in new[] { "vector", "roads", "route-lines" }) background.Items.Add(choice);
        background.SelectedItem = mapBackground;
        background.SelectionChanged += (_, _) => { mapBackground = background.SelectedItem as string ?? background.Text; DrawMap(); };
        reviewControls.Children.Add(background);
        // The map and the review controls share the same grid cell; the controls are added later,
        // so WPF draws them on top of the map.
        mapReview.Children.Add(map);
        mapReview.Children.Add(reviewControls);
        right.Children.Add(mapTab);
        var mapPage = new WpfTab { Header = "Interactive map" };
        var actionBar = new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
        // Both zoom buttons keep zoom within 5 to 17, the same range the mouse wheel enforces.
        actionBar.Children.Add(Button("＋ Zoom", () => { zoom = Math.Min(17, zoom + 1); DrawMap(); }));
        actionBar.Children.Add(Button("－ Zoom", () => { zoom = Math.Max(5, zoom - 1); DrawMap(); }));
        actionBar.Children.Add(Button("Fit", () => FitMap(false)));
        actionBar.Children.Add(Button("Fit selected", () => FitMap(true)));
        actionBar.Children.Add(Button("🗺 Hide route", () => { routePreview = null; DrawMap(); }));
        var postcode = new WpfText { Width = 150, Text = "Postcode" };
        actionBar.Children.Add(postcode);
        actionBar.Children.Add(Button("Locate", () => FindPostcode(postcode.Text)));
        mapPage.Content = mapReview;
        mapTab.Items.Add(mapPage);
        var detail = Text("Select a booking.", 15);
        // detailPanel is a shared panel, so its old children are removed before the action bar and
        // detail text are added, which stops them repeating when the page is rebuilt.
        detailPanel.Children.Clear();
        detailPanel.Children.Add(actionBar);
        detailPanel.Children.Add(detail);
        right.Children.Add(detailPanel);

        // Each pair is a column header and the booking property it binds to.
        var columns = new[]
        {
            ("Pickup", "Pickup"), ("Destination", "Destination"), ("Status", "Status"), ("Rendered route", "RouteCalculation"),
            ("Passenger", "PassengerName"), ("Driver", "DriverName"), ("Vehicle", "VehicleName"), ("Pax" , "Passengers"), ("Price", "Price"),
            ("Pickup Postcode", "PickupPostcode"), ("Destination Postcode", "DestinationPostcode"), ("Pickup coordinates", "PickupCoordinates"),
            ("Destination coordinates", "DestinationCoordinates"), ("Route geometry", "RouteSummary"),
            ("Fare, surcharge, VAT and total", "PriceWithTax"), ("Daysheet", "DaysheetRoute")
        };
        var rows = booking(selectedDay);
        WpfDataGrid grid = Table(rows, columns);
        BindTableSelection(grid);
        // Restores the previous selection by SelectedId; if that booking is not on this day,
        // FirstOrDefault gives null and nothing is selected.
        grid.SelectedItem = rows.FirstOrDefault(b => b.Id == SelectedId);
        grid.SelectionChanged += (_, _) =>
        {
            // A new selection stores its id, drops any route preview from the previous booking,
            // and then redraws the detail and the map.
            if (grid.SelectedItem is Booking b) { SelectedId = b.Id; routePreview = null; ShowBookingDetail(); DrawMap(); }
        };
        Grid.SetRow(grid, 1);
        page.Children.Add(grid);

        map.SizeChanged += (_, _) => DrawMap();
        // Zooms about the cursor: the geographic point under the mouse is read before the zoom
        // changes, converted to world units, and the centre is set so that point stays at the same
        // pixel. Pixel offsets are divided by 2^zoom, so at zoom 10 a cursor 100 px right of the
        // middle puts the centre 100/1024 world units left of that point.
        map.MouseWheel += (_, e) =>
        {
            var point = e.GetPosition(map); var before = Location(point);
            // Only the sign of Delta is used, so one wheel event always moves exactly one zoom
            // level, however large the delta.
            zoom = Math.Clamp(zoom + (e.Delta > 0 ? 1 : -1), 5, 17);
            var pre = World(before.Latitude, before.Longitude);
            centre = new Point(pre.X - (point.X - map.ActualWidth / 2) / Math.Pow(2, zoom), pre.Y - (point.Y - map.ActualHeight / 2) / Math.Pow(2, zoom));
            DrawMap(); e.Handled = true;
        };
        // Dragging pans the map: the press records the start point and captures the mouse, so
        // moves outside the map still arrive. Each move shifts the centre against the pixel change
        // scaled by 2^zoom and then resets pan to the current point, so the steps do not add up.
        map.MouseLeftButtonDown += (_, e) => { pan = e.GetPosition(map); map.CaptureMouse(); };
        map.MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed && pan is Point before) { var now = e.GetPosition(map); centre -= (now - before) / Math.Pow(2, zoom); pan = now; DrawMap(); } };
        map.MouseLeftButtonUp += (_, _) => { pan = null; map.ReleaseMouseCapture(); };
        var menu = new ContextMenu();
        map.ContextMenu = menu;
        // The menu is rebuilt on every opening. The location under the mouse at that moment is
        // captured by each action, so they act on where the menu was opened rather than where the
        // mouse is when an item is clicked.
        map.ContextMenuOpening += (_, _) =>
        {
            var point = Location(Mouse.GetPosition(map));
            menu.Items.Clear();
            item("Set selected pickup here", () => SetPin(true, point));
            item("Set selected destination here", () => SetPin(false, point));
            item("Save this place…", () => SavePlace(point));
            // Invariant culture with six decimals keeps the dot as decimal separator in any
            // locale, for example "51.500000, -0.120000".
            item("Copy latitude / longitude", () => WpfClipboard.SetText(point.Latitude.ToString("F6", CultureInfo.InvariantCulture) + ", " + point.Longitude.ToString("F6", CultureInfo.InvariantCulture)));
            item("Fit day", () => FitMap(false));
        };
        // Adds one context-menu row that runs its action through Run; it writes into the menu
        // created above.
        void item(string label, Action action)
        {
            var menuItem = new MenuItem { Header = label };
            menuItem.Click += (_, _) => Run(action);
            menu.Items.Add(menuItem);
        }

        var legend = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0,8,0,0) };
        legend.Children.Add(Badge("#2563EB", "Route path"));
        legend.Children.Add(Badge("#EF4444", "Current day"));
        legend.Children.Add(Note("Offline · Next day"));
        right.Children.Add(legend);
        // Records whether the status sequence produced anything, so an empty day shows an
        // explanatory note instead of a blank area.
        var hasStatistics = false;
        foreach (var status in dayStatisticsStatuses())
        {
            hasStatistics = true;
            right.Children.Add(Text(status.Key, 13));
            foreach (var caption in status.Value)
            {
                // A missing route shows a dash, a route missing either distance or duration shows
                // "incomplete", and otherwise distance is rounded to two places, so 3.456 miles
                // and 12 minutes read "3.46 miles · 12 minutes".
                var route = caption.Route == null ? "—" : caption.Route.DistanceMiles == null || caption.Route.DurationMinutes == null ? "incomplete" : caption.Route.DistanceMiles.GetValueOrDefault().ToString("0.00", CultureInfo.InvariantCulture) + " miles · " + caption.Route.DurationMinutes.GetValueOrDefault() + " minutes";
                // The hh\:mm format prints only the hours and minutes parts of the TimeSpan, so 1
                // h 5 min reads "01:05" and any whole days are dropped.
                right.Children.Add(Note(caption.Outcome + " · " + caption.Duration.ToString("hh\\:mm") + " · " + route));
            }
        }
        if (!hasStatistics) right.Children.Add(Note("No completed or cancelled bookings recorded for the selected day."));
        // The right pane sits in column 2 and spans both rows, so it runs alongside both the
        // toolbar and the grid.
        Grid.SetColumn(rightScroll, 2);
        Grid.SetRowSpan(rightScroll, 2);
        page.Children.Add(rightScroll);
    }

    /// <summary>
    /// Builds the bookings page: a search box, buttons, a full-column booking table for the
    /// selected day and a map of the bookings placed beneath it.
    /// </summary>
    void BookingsPage()
    {
        var grid = Page(); grid.Children.Add(Unsupported("Booking filters, period, download and print", "Status filtering, booking entry and dated statuses exist. Period filters, direct export/print views and a coherent tabular toolbar need product design."));
        grid.Children.Add(new WpfText { Text = "Search every column…" });
        // [^1] takes the child just added, which keeps a typed reference to the search box.
        var search = (WpfText)grid.Children[^1];
        grid.Children.Add(new WpfButton { Content = "＋ Booking" }); var add = (WpfButton)grid.Children[^1];
        grid.Children.Add(Button("Daysheet", PrintDaysheet));
        add.Click += (_, _) => Run(() => EditBooking(null));
        var columns = new[] { ("Ref", "Id"), ("Date", "Date"),("Time","Time"),("From","Pickup"),("To","Destination"),("Mode","Payment"),("Pax","Passengers"),("Phone","PassengerPhone"),("Status","Status"),("Driver","DriverName"),("Vehicle","VehicleName"),("Price","Price"),("Pickup postcode","PickupPostcode"),("Destination postcode","DestinationPostcode"),("Rendered route","RouteCalculation"),("Fare, tax and route","PriceWithTax"),("Daysheet route","DaysheetRoute"),("Account","AccountName"),("Notes","Notes") };
        WpfDataGrid bookingGrid = Table(booking(selectedDay), columns);
        BindTableSelection(bookingGrid);
        // The handler is attached after the placeholder text is set, so the table starts
        // unfiltered; each later keystroke re-filters on the whole box text.
        search.TextChanged += (_, _) => Filter(bookingGrid, search.Text);
        // mapBooking returns the element to add and also hands back the map through out, so its
        // row and span are set after it is already a child.
        grid.Children.Add(mapBooking(bookingGrid, out var bookingMap));
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(230) });
        Grid.SetRow(bookingMap, 2);
        Grid.SetColumnSpan(bookingMap, 2);
    }

    /// <summary>
    /// Builds the fleet page with a driver table and a vehicle table side by side, where
    /// double-clicking a row or using the buttons opens the matching editor.
    /// </summary>
    void FleetPage()
    {
        var grid = Page();
        var driverGrid = Table(driver(), new[] { ("Name","Name"),("Callsign","Callsign"),("Phone","Phone"),("Vehicle","VehicleName"),("Live bookings","Bookings"),("Seats","Seats"),("Income","Income"),("Status","Availability") });
        var cabGrid = Table(vehicle(), new[] { ("Registration","Registration"),("Model","VehicleName"),("Class","Class"),("Vehicle/accessibility","Accessibility"),("Seats","Seats"),("Driver","DriverName"),("Revenue","Revenue"),("Status","Availability") });
        driverGrid.Margin = new Thickness(0,0,8,0);
        grid.Children.Add(Button("＋ Vehicle", () => EditVehicle(null))); cabGrid.Margin = new Thickness(8,0,0,0);
        grid.Children.Add(Button("＋ Driver", () => EditDriver(null)));
        grid.Children.Add(driverGrid);
        // Double-clicking with no selected driver does nothing; the signature matches
        // MouseDoubleClick's handler type so it can be attached directly.
        void openDriver(object? _, MouseButtonEventArgs __) { var selectedDriver = driverGrid.SelectedItem as Driver; if (selectedDriver != null) Run(() => EditDriver(selectedDriver)); }
        driverGrid.MouseDoubleClick += openDriver;
        cabGrid.MouseDoubleClick += (_, __) => { var c = cabGrid.SelectedItem as Cab; if (c != null) Run(() => EditVehicle(c)); };
        grid.Children.Add(cabGrid);
        // The buttons, unlike a double-click, throw with a message when nothing is selected.
        // Downtime is recorded under the type name "Driver" or "Vehicle" together with the item's
        // id.
        grid.Children.Add(Button("Edit driver", () => EditDriver(driverGrid.SelectedItem as Driver ?? throw new InvalidOperationException("Select a driver."))));
        grid.Children.Add(Button("Edit vehicle", () => EditVehicle(cabGrid.SelectedItem as Cab ?? throw new InvalidOperationException("Select a vehicle."))));
        grid.Children.Add(Button("Driver unavailable", () => EditDowntime("Driver", (driverGrid.SelectedItem as Driver)?.Id ?? throw new InvalidOperationException("Select a driver first."))));
        grid.Children.Add(Button("Vehicle unavailable", () => EditDowntime("Vehicle", (cabGrid.SelectedItem as Cab)?.Id ?? throw new InvalidOperationException("Select a vehicle first."))));
    }

    /// <summary>
    /// Builds the passenger website page: explanatory notes, the local site's address or a stopped
    /// message, and an editable copy of the brand fields.
    /// </summary>
    void WebsitePage()
    {
        var panel = Page();
        panel.Children.Add(Unsupported("Accept a booking request", "Customers can submit a request; it is rejected immediately instead of waiting in a proper Pending state."));
        panel.Children.Add(new WpfTextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,8), Text = "Public booking site and white-label branding" });
        panel.Children.Add(Note("Customers can search a pickup postcode against driver coordinates, estimate the local fare, enter destination earlier in the booking flow, and send a request. The website always asks the passenger to confirm before submitting. The private AI bridge remains fully separate."));
        var serverPanel = new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(serverPanel);
        panel.Children.Add(Note((Host?.Url ?? "Local website stopped") + "\nPopular destinations are grouped together; opening a postcode/location selects its group. The local site at http://localhost:7148/ is server-rendered with the same company logo, wording and colour. Usage and field notes are in README.md (later built to WEBSITE_DEVELOPMENT.md). Use the Simulation tab to prove route variance offline."));

        var brandGrid = new Grid();
        brandGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        brandGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        brandGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        brandGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // For an Auto row WPF ignores the number given, so this row sizes to its content like the
        // two before it.
        brandGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        // The with expression makes a new brand record, so edits to it do not reach the engine
        // state until they are committed; the state's revision is read at the same moment.
        var brand = Engine.State.Brand with { };
        var brandRevision = Engine.State.Revision;
        var fields = new StackPanel();
        var name = new WpfText { Text = brand.Name };
        var tag = new WpfText { Text = brand.Tagline };
        var colour = new WpfText { Text = brand.Colour };
        var phone = new WpfText { Text = brand.Phone };
        var email = new WpfText { Text = brand.Email };
        var web = new WpfText { Text = brand.Website, ToolTip = "Optional; a booking request still works when this is direct." };
        var area = new WpfText { AcceptsReturn = true, Height = 76, TextWrapping = TextWrapping.Wrap, Text = brand.Area };
        var welcome = new WpfText { AcceptsReturn = true, Height = 92, TextWrapping = TextWrapping.Wrap, Text = brand.Welcome };

        // An empty LogoBase64 means no logo is set. Otherwise the shown name is chosen only from
        // the MIME type, "logo.png" for image/png and "logo.jpg" for anything else.
        var logoInfo = new WpfTextBlock { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12),
            Text = brand.LogoBase64.Length == 0 ? "No logo selected. The site uses the product name until one is chosen." : Path.GetFileName(brand.LogoType == "image/png" ? "logo.png" : "logo.jpg") + " selected. Use Apply branding to save." };
        add("Business name", name);
        fields.Children.Add(Text("Logo", 12));
        fields.Children.Add(new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { choose, remove } });
        fields.Children.Add(logoInfo);
        add("Tagline", tag);
        add("Primary colour hex", colour);
        add("Phone", phone);
        add("Email", email);
        add("Website (optional)", web);
        add("Service area", area);
        add("Welcome text", welcome);
        var fieldsScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = fields };
        var fieldsBorder = new Border { Child = fieldsScroll, BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(0,0,1,0)};
        Grid.SetRow(brandGrid, 1);
        brandGrid.Children.Add(fieldsBorder);
        panel.Children.Add(brandGrid);
    }

    /// <summary>
    /// Builds the simulation page: a heading, an explanatory note, a validation-size checkbox and a
    /// wrap panel of cost inputs filled with default text.
    /// </summary>
    void SimulationPage()
    {
        var panel = Page();
        panel.Children.Add(new WpfTextBlock { Text = "Four-week taxi market lab", FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,8)});
        panel.Children.Add(Note("Vfinal is Vnow decayed by four one-week model steps to 2026-08-20, with a diffuse market prior added. A challenger must beat Vnow but not degrade later windows. No mutable-state promotion occurs inside the simulation."));
        var costs = new WrapPanel { Margin = new Thickness(0 ,0 ,0 ,10)};

        var full = new CheckBox { Content = "Large holdout validation (5,000 unique generated slices)", IsChecked = false, Margin = new Thickness(4, 8, 10, 8) };
        panel.Children.Add(full);
        // Defaults to 5,000 holdout markets when the licensing client reports an active licence
        // and to 100 otherwise; the check runs once, when the field's initial text is made.
        Func<int> defaultMarkets = () => SharedRegistration.LicensingClient.HasActive() ? 5000 : 100;
        var seed = cost("Hidden seed", "20260807");
        var markets = cost("Holdout markets", defaultMarkets().ToString(CultureInfo.InvariantCulture));
        // These are initial strings for the inputs, labelled in pounds per hour or per kilometre;
        // nothing is parsed or checked here.
        var fixedCost = cost("Day cost £", "80"); var wage = cost("Driver £/h", "22"); var fuel = cost("Fuel £/km", "0.35"); var maintenance = cost("Maintenance £/km", "0.10"); var commission = cost("Tool commission", "0.02"); var repair = cost("Accessibility-job £", "3");
        panel.Children.Add(costs);
        var actions = new WrapPanel();
        panel.Children.Add(actions);
    }

    /// <summary>
    /// Shows a help document read-only in one paragraph; the path comes from HelpText, and if no
    /// file exists there a placeholder message is shown instead.
    /// </summary>
    void HelpPage(string name)
    {
        var panel = Page();
        WpfRichText box = new WpfRichText { Margin = new Thickness(6), IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Source Sans Variable"), FontSize = 15};
        var paragraph = new Paragraph { LineHeight = 24}; var text = HelpText(name);
        // ReadAllText loads the whole file as one string, so the text keeps its own line breaks
        // but gets no other formatting.
        paragraph.Inlines.Add(System.IO.File.Exists(text) ? System.IO.File.ReadAllText(text) : "Help is loading. Refresh if this remains blank.");
        box.Document.Blocks.Add(paragraph);
        panel.Children.Add(box);
    }

    /// <summary>
    /// Builds the reports page: a toolbar, summary cards for the selected day, notes on planned
    /// features, and one note per caption returned for the day.
    /// </summary>
    void BusinessPage()
    {
        var panel = Page();
        panel.Children.Add(Card(Text("Operating dashboard", 13)));
        var toolbar = new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        toolbar.Children.Add(Button("＋ Booking", () => EditBooking(null)));
        toolbar.Children.Add(Button("Open dispatch", () => Navigate("Dispatch & map")));
        var date = new DatePicker { SelectedDate = selectedDay, Margin = new Thickness(8, 0, 8, 0) };
        // As on the dispatch page, a cleared picker falls back to today before the view refreshes.
        date.SelectedDateChanged += (_, _) => { selectedDay = date.SelectedDate ?? DateTime.Today; Refresh(); };
        toolbar.Children.Add(date);
        toolbar.Children.Add(Button("Passenger website", () => Navigate("Passenger website")));
        panel.Children.Add(toolbar);
        // The three-column UniformGrid fills each row left to right, so the two cards take the
        // first row.
        var cards = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        void card(string label, string value, string detail)
        {
            var stack = new WpfStackPanel();
            stack.Children.Add(Text(label, 12));
            stack.Children.Add(new WpfTextBlock { Text = value, FontSize = 28, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 9) });
            stack.Children.Add(Text(detail, 11));
            cards.Children.Add(Card(stack));
        }
        // The day's bookings are listed once, so both cards count the same snapshot.
        var day = booking(selectedDay).ToList();
        card("Bookings", day.Count.ToString(CultureInfo.InvariantCulture), selectedDay.ToString("dd MMM yyyy", CultureInfo.InvariantCulture));
        // Status is compared with an exact, case-sensitive string, so only bookings marked exactly
        // "Completed" are counted.
        card("Completed", day.Count(b => b.Status == "Completed").ToString(CultureInfo.InvariantCulture), "Journeys finished on this day");
        panel.Children.Add(cards);
        panel.Children.Add(Unsupported("Monthly operating report and private account prices", "This resource is planned, not a stub. It must add a proper monthly book per customer; the current product has no private prices or account-specific fare structure."));
        foreach (var caption in bookings(selectedDay, 0.02)) panel.Children.Add(Note(caption));
        panel.Children.Add(Unsupported("Complaint or dispute", "Bookings can be rejected with a reason. A dedicated accountable destination is planned."));
    }
}
