/*
 * Builds the main window of the taxi booking desktop app in code. The constructor loads or
 * recovers the workspace and hands it to an Engine. It then assembles a menu bar, header links, a
 * dark navigation column, a status bar and a page area, and wires startup switches, close prompts
 * and key handling. Navigate sets PageName and calls Refresh, which rebuilds the page from Engine
 * state; Engine.Changed also reaches Refresh through the dispatcher. Button and menu actions pass
 * through Run, which turns an exception into a status message and a dialog instead of letting it
 * escape.
 */
using Microsoft.Win32;
using SharedRegistration;
using SharedDesktop;

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Text.Json;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Input;
using RouteDispatch;

namespace TaxiBooking;

public sealed partial class MainWindow : Window
{
    public MainWindow(string root, string[] args)
    {
        // Root is the data folder used later for backups, feedback, website.json and
        // connection.json.
        UiTesting = args.Contains("--ui-check"); Root = root;
        Width = 1480; Height = 930; MinWidth = 1050; MinHeight = 680; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = "Taxi Booking Studio " + App.Version; FontFamily = new FontFamily("Segoe UI"); FontSize = 13; Foreground = Ink; Background = Colour("#F1F6F5");
        // If the saved file cannot be read, active is redirected to a timestamped
        // recovery-yyyyMMdd-HHmmss.taxibook path, so later saves never overwrite the unreadable
        // file.
        string active = Path.Combine(root, "active.taxibook"); Workspace workspace;
        // With no saved file yet, the first run starts from the example workspace
        // Examples.Create(false).
        try { workspace = File.Exists(active) ? Store.Read(active) : Examples.Create(false); }
        catch (Exception error) { ReviewInteraction.Show(null, "The saved workspace could not be read. It is retained; a separate recovery workspace will open. " + error.Message, "Workspace recovery"); active = Path.Combine(root, "recovery-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".taxibook"); workspace = Examples.Create(false); }
        // The Engine writes to whichever path active now holds, which is the recovery file after a
        // failed read.
        Engine = new Engine(active, workspace);
        // The map opens on the workspace's first saved place, at town level.
        if (Engine.State.Places.FirstOrDefault() is { } home) { centre = World(home.Latitude, home.Longitude); zoom = 12; }
        // This is a delegate, so the licence is checked each time the Engine asks for the limit
        // rather than once at startup: 5000 with an active licence, otherwise 100.
        Engine.BookingLimit = () => LicensingClient.HasActive() ? 5000 : 100;
        // A new or recovery workspace is written straight away, so the file at active exists from
        // the first moment.
        if (!File.Exists(active)) Store.Write(active, workspace);
        // Dispatcher.Invoke runs Refresh on the UI thread whichever thread raises Changed, and the
        // raising thread waits until the refresh finishes.
        Engine.Changed += () => Dispatcher.Invoke(Refresh);
        // Styles keyed by type act as implicit styles for every Button and TextBox in this window
        // that sets no Style of its own.
        Resources[typeof(Button)] = ButtonStyle(); Resources[typeof(TextBox)] = TextStyle();
        Content = main;
        var chrome = new StackPanel { Background = Brushes.White };
        DockPanel.SetDock(chrome, Dock.Top); main.Children.Add(chrome);
        var menu = new Menu { Background = Brushes.White };
        chrome.Children.Add(menu);
        // Menu adds a top-level entry, and Item adds a child whose click goes through Run, so a
        // failing action shows a message instead of throwing out of the click.
        MenuItem Menu(string header) { var item = new MenuItem { Header = header }; menu.Items.Add(item); return item; }
        void Item(MenuItem parent, string header, Action action) { var item = new MenuItem { Header = header }; item.Click += (_, _) => Run(action); parent.Items.Add(item); }
        // Exit calls Close, so it passes through the same Closing prompts as the window's close
        // button.
        var companyMenu = Menu("Company"); Item(companyMenu, "New company…", NewCompany); Item(companyMenu, "Open project / restore backup…", Open); Item(companyMenu, "Save project / backup as…", SaveAs); Item(companyMenu, "Open data folder", () => Launch(Root)); Item(companyMenu, "Exit", Close);
        var editMenu = Menu("Edit"); Item(editMenu, "Undo", Engine.Undo); Item(editMenu, "Redo", Engine.Redo);
        // Passing 1 as cars makes OpenExample choose Examples.Single(); the lab entry only
        // navigates and replaces no workspace.
        var example = Menu("Examples"); Item(example, "Dearne Valley — 48 bookings / 8 drivers", () => OpenExample(false)); Item(example, "Airport & account work — 24 bookings", () => OpenExample(true)); Item(example, "Single taxi — demand & downtime", () => OpenExample(false, 1)); Item(example, "Simulation lab — fleet & solo economics", () => OpenSimulationLab());
        Item(Menu("Desktop settings…"), "Settings, workspaces & factory reset…", Settings);
        var language = Menu("Language"); Item(language, "English — first draft", () => Notify("Full multi-language text and RTL layout are scheduled for the first-release wording and accessibility pass. English is active now."));
        // Menu-bar order follows the order of adds, so the brand menu sits between Language and
        // Help.
        menu.Items.Add(Brand.Menu(this));
        var help = Menu("Help"); Item(help, "Operator guide / F1", Instructions); Item(help, "Developer API & integrations", Developer); Item(help, "Capabilities & limitations", Capabilities); Item(help, "If it only did…", Feedback); Item(help, "About", About);
        var header = new DockPanel { Margin = new(16, 18, 16, 18) }; chrome.Children.Add(header);
        var identity = new StackPanel { MinWidth = 315 }; identity.Children.Add(new TextBlock { Text = "TAXI BOOKING STUDIO", FontSize = 22, FontWeight = FontWeights.SemiBold }); identity.Children.Add(new TextBlock { Text = "Your brand. Your bookings. Your business.", FontSize = 12, Margin = new(0, 4, 0, 0) });
        header.Children.Add(identity);
        var links = new WrapPanel { VerticalAlignment = VerticalAlignment.Center }; header.Children.Add(links);
        links.Children.Add(B("Hosted demo", () => Launch("https://demo.example/"), "Open the Krystal-hosted demonstration. It uses a separate browser workspace; download its project for desktop mapping."));
        links.Children.Add(B("Local passenger preview", OpenWebsite, "Open the company's working local passenger booking website in your browser."));
        // The ai toggle's Checked and Unchecked handlers create and dispose the LiveBridge, and
        // the keyboard shortcut and --serve-check only set IsChecked, so all three take the same
        // path.
        links.Children.Add(ai); ai.Checked += (_, _) => EnableAi(); ai.Unchecked += (_, _) => DisableAi();
        links.Children.Add(B("AI connection", AiConnection, "Read installed commands and direct local API operations."));
        links.Children.Add(B("If it only did…", Feedback, "Save feedback locally or review an email to the programmers."));
        // The status bar is docked before work is added, so work takes the space left between the
        // chrome and the status bar.
        DockPanel.SetDock(status, Dock.Bottom); main.Children.Add(status);
        var work = new Grid();
        // The navigation column starts 205 wide; the NavigationWidth preference below reads and
        // writes this same width.
        work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(205) }); work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        main.Children.Add(work);
        var side = new DockPanel { Background = Colour("#12313D") }; work.Children.Add(side);
        var footer = new TextBlock { Text = "Local records · " + App.Version, Foreground = Colour("#A3C9D1"), Margin = new(12), FontSize = 11 }; DockPanel.SetDock(footer, Dock.Bottom); side.Children.Add(footer);
        side.Children.Add(new ScrollViewer { Content = navigation, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        navigation.Children.Add(new TextBlock { Text = "WORKSPACE", Foreground = Colour("#9DC8CE"), FontSize = 10, Margin = new(12, 10, 0, 7) });
        // Each caption is the button label, the page key and, in Refresh, both the highlight match
        // and the switch case, so all three must stay identical.
        foreach (var page in new[] { "Overview", "Bookings", "Dispatch & map", "Drivers & vehicles", "Passenger website", "Fares & accounts", "Simulation lab", "Reports", "Activity" })
        {
            // The foreach variable is fresh on each pass, so each lambda navigates to its own
            // page.
            var button = B(page, () => Navigate(page), "Open " + page);
            button.HorizontalContentAlignment = HorizontalAlignment.Left; button.Background = Brushes.Transparent; button.BorderThickness = new(0); button.Foreground = Brushes.White; button.Margin = new(5, 1, 5, 1); button.Padding = new(10, 8, 6, 8);
            navigation.Children.Add(button);
        }
        var pageArea = new DockPanel { Margin = new(24, 18, 24, 12) }; Grid.SetColumn(pageArea, 1); work.Children.Add(pageArea);
        var title = new StackPanel(); title.Children.Add(company); title.Children.Add(subtitle);
        DockPanel.SetDock(title, Dock.Top); pageArea.Children.Add(title);
        pageArea.Children.Add(content);
        // The ViewPreference gets a getter and setter for the navigation column width, with 170
        // and 320 passed as its bounds.
        settings = new DesktopSettings(this, "TaxiBookingStudio", Path.Combine(root, "Settings"), ".taxiworkspace", Notify,
            new ViewPreference("NavigationWidth", () => work.ColumnDefinitions[0].Width.Value, v => work.ColumnDefinitions[0].Width = new GridLength(v), 170, 320, false));
        Loaded += (_, _) =>
        {
            // Settings are loaded after the window appears. The page built in the constructor is
            // then refreshed with them.
            settings.Load(); Refresh();
            // --website starts the local web host and writes its URL to website.json, so a
            // separate process can find it.
            if (args.Contains("--website")) { Host = new WebHost(this); Host.Start(); File.WriteAllText(Path.Combine(Root, "website.json"), JsonSerializer.Serialize(new { url = Host.Url })); }
            // Setting ai.IsChecked fires the Checked handler, which opens the LiveBridge;
            // connection.json then records both the host URL and the pipe name.
            if (args.Contains("--serve-check")) { Host = new WebHost(this); Host.Start(); ai.IsChecked = true; File.WriteAllText(Path.Combine(Root, "connection.json"), JsonSerializer.Serialize(new { url = Host.Url, pipe = LiveBridge.PipeName })); }
            // The UI check is started without awaiting and receives the last command-line
            // argument.
            if (args.Contains("--ui-check")) _ = VerifyUi(args.Last());
        };
        // Closing disposes the host and bridge and cancels map, route and lab work before offline
        // routing is stopped.
        Closed += (_, _) => { Host?.Dispose(); bridge?.Dispose(); mapWork?.Cancel(); routeWork?.Cancel(); labCancel?.Cancel(); RouteDispatch.OfflineRouting.StopOwned(); };
        // && binds tighter than ||, so checkClosing skips both prompts. Otherwise the draft prompt
        // appears only when branding is unapplied, and answering No there stops the close
        // confirmation from appearing. A close that goes ahead cancels a running lab run.
        Closing += (_, e) =>
        {
            if (!(checkClosing || (!brandDirty || ReviewInteraction.Show(this, "Discard the unapplied branding draft?", "Close with a draft", MessageBoxButton.YesNo) == MessageBoxResult.Yes) && ReviewInteraction.Show(this, "All accepted changes are saved locally. Close the booking website and end API access?", "Close Taxi Booking Studio", MessageBoxButton.YesNo) == MessageBoxResult.Yes)) { e.Cancel = true; return; }
            // Cancellation is only requested while a lab run is in progress.
            if (labRunning) labCancel?.Cancel();
        };
        // InstallClose gets three callbacks: one that reports unsaved changes, a save-as that
        // counts as success only when nothing is left unsaved, and a plain save.
        ReviewInteraction.InstallClose(this, () => Engine.UnsavedChanges, () => { SaveAs(); return !Engine.UnsavedChanges; }, () => Engine.Save());
        PreviewKeyDown += (_, e) =>
        {
            // Settings see each key first; when they handle it, neither F1 nor the AI shortcut is
            // checked.
            if (settings.Handle(e)) return;
            if (e.Key == Key.F1) { Instructions(); e.Handled = true; }
            else Ai.Key(e);
        };
        // This first Refresh builds a page before the window is shown; Loaded refreshes again once
        // settings are applied.
        Refresh();
        Notify("Ready · all accepted changes save locally. Open Passenger website to try a booking.");
    }
    /// <summary>
    /// Setter values must match the property type exactly, so MinHeight takes 33.0; an int 33 would
    /// make WPF throw when the style is applied.
    /// </summary>
    static Style ButtonStyle() { var s = new Style(typeof(Button)); s.Setters.Add(new Setter(PaddingProperty, new Thickness(12, 7, 12, 7))); s.Setters.Add(new Setter(MarginProperty, new Thickness(0, 0, 7, 6))); s.Setters.Add(new Setter(BackgroundProperty, Brushes.White)); s.Setters.Add(new Setter(ForegroundProperty, Ink)); s.Setters.Add(new Setter(BorderBrushProperty, Colour("#BED2D5"))); s.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1))); s.Setters.Add(new Setter(MinHeightProperty, 33.0)); return s; }
    static Style TextStyle() { var s = new Style(typeof(TextBox)); s.Setters.Add(new Setter(PaddingProperty, new Thickness(7))); s.Setters.Add(new Setter(BorderBrushProperty, Colour("#B8CBCF"))); s.Setters.Add(new Setter(MinHeightProperty, 33.0)); return s; }
    /// <summary>
    /// An empty tip falls back to the caption, and the automation name equals the caption, so UI
    /// Automation clients can find a button by its label.
    /// </summary>
    internal Button B(string caption, Action action, string tip = "")
    { var button = new Button { Content = caption, ToolTip = tip.Length > 0 ? tip : caption }; AutomationProperties.SetName(button, caption); button.Click += (_, _) => Run(action); return button; }
    /// <summary>
    /// The exception is not rethrown: the message appears in the status bar and in a dialog, and
    /// the window keeps running.
    /// </summary>
    internal void Run(Action action)
    { try { action(); } catch (Exception e) { Notify(e.Message); ReviewInteraction.Show(this, e.Message, "Needs attention"); } }
    internal void Notify(string text) => status.Text = text;
    /// <summary>
    /// UseShellExecute lets the shell open a folder or URL with its default handler; without it,
    /// .NET cannot start a folder path.
    /// </summary>
    internal static void Launch(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    void Feedback()
    {
        DesktopFeedback.Show(this, "Taxi Booking Studio", App.Version, Path.Combine(Root, "Feedback"));
    }

    /// <summary>
    /// Leaving Passenger website with an unapplied branding draft asks first: No keeps the page,
    /// Yes drops the draft flag. Map work is cancelled on every navigation, even to the same page.
    /// </summary>
    internal void Navigate(string page) { if (brandDirty && PageName == "Passenger website" && page != PageName && ReviewInteraction.Show(this, "Discard the unapplied branding draft? Saved branding and bookings will remain.", "Branding draft", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; if (brandDirty && PageName == "Passenger website" && page != PageName) brandDirty = false; mapWork?.Cancel(); PageName = page; Refresh(); }
    internal void Refresh()
    {
        // While a branding draft is open, only the subtitle updates and the page is not rebuilt,
        // so Engine changes do not wipe the draft editor.
        if (brandDirty && PageName == "Passenger website") { subtitle.Text = "Branding draft retained · workspace revision " + Engine.State.Revision; return; }
        Title = "Taxi Booking Studio " + App.Version + " · " + Engine.State.Brand.Name;
        company.Text = Engine.State.Brand.Name;
        subtitle.Text = (Engine.State.Demonstration ? "DEMONSTRATION · fictional records" : "LOCAL COMPANY RECORDS") + "   |   " + Engine.State.Name + "   |   Revision " + Engine.State.Revision;
        foreach (var button in navigation.Children.OfType<Button>()) button.Background = button.Content?.ToString() == PageName ? Colour("#236D68") : Brushes.Transparent;
        // Any PageName not listed, including "Activity", falls through to ActivityPage.
        content.Content = PageName switch { "Overview" => Overview(), "Bookings" => BookingsPage(), "Dispatch & map" => MapPage(), "Drivers & vehicles" => FleetPage(), "Passenger website" => BrandPage(), "Fares & accounts" => FaresPage(), "Simulation lab" => SimulationPage(), "Reports" => ReportsPage(), _ => ActivityPage() };
    }
    /// <summary>
    /// Returns the top panel and gives the caller a page DockPanel with that panel docked at the
    /// top, plus an empty actions WrapPanel; with LastChildFill, the next child added fills the
    /// space below.
    /// </summary>
    internal StackPanel Heading(string title, string intro, out DockPanel page, out WrapPanel actions)
    {
        page = new() { LastChildFill = true }; var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = title, FontSize = 27, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 5) });
        top.Children.Add(new TextBlock { Text = intro, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new(0, 0, 0, 14) });
        actions = new(); top.Children.Add(actions); DockPanel.SetDock(top, Dock.Top); page.Children.Add(top); return top;
    }
    /// <summary>
    /// Each tuple is (binding path, header); for example ("Name", "Driver") shows a Driver column
    /// bound to the row's Name property. Columns size to their content with a 95 minimum.
    /// </summary>
    internal DataGrid GridFor(params (string, string)[] columns)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = Colour("#E5EEEE"),
            RowHeight = 37,
            AlternatingRowBackground = Colour("#F2F7F7"),
            Background = Brushes.White,
            BorderBrush = Colour("#D5E1E2"),
            BorderThickness = new(1),
            HeadersVisibility = DataGridHeadersVisibility.Column,
            MinHeight = 100
        };

        foreach (var c in columns)
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = c.Item2,
                Binding = new Binding(c.Item1),
                Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                MinWidth = 95
            });
        }

        // A right click walks up the visual tree from the clicked element to its DataGridRow and
        // selects that row, so Copy acts on the row under the pointer; a click outside any row
        // leaves the selection unchanged.
        grid.PreviewMouseRightButtonDown += (_, e) =>
        {
            DependencyObject? d = e.OriginalSource as DependencyObject;
            while (d != null && d is not DataGridRow)
                d = VisualTreeHelper.GetParent(d);

            if (d is DataGridRow row)
                grid.SelectedItem = row.Item;
        };

        grid.ContextMenu = new ContextMenu();

        MenuItem copy = new()
        {
            Header = "Copy selected row"
        };

        // Copies the bound row object as JSON using the Store's serializer options, and does
        // nothing when no row is selected.
        copy.Click += (_, _) =>
        {
            if (grid.SelectedItem != null)
                Clipboard.SetText(JsonSerializer.Serialize(grid.SelectedItem, Store.Json));
        };

        grid.ContextMenu.Items.Add(copy);

        return grid;
    }
    internal static Border Card(UIElement child) => new() { Background = Brushes.White, BorderBrush = Colour("#D4E3E5"), BorderThickness = new(1), CornerRadius = new(8), Padding = new(18), Margin = new(0, 0, 12, 12), Child = child };
    internal static TextBlock Text(string text, double size = 13) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) };
    void OpenExample(bool airport, int cars = 0)
    {
        // Answering anything but Yes leaves the current workspace untouched and archives nothing.
        if (ReviewInteraction.Show(this, "Open the synthetic example? Your current workspace will first be copied to the data folder.", "Open example", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The current state is archived before Replace, so the earlier workspace survives as a
        // backup file; selectedDay is reset to today.
        ArchiveCurrent(); Engine.Replace(cars == 1 ? Examples.Single() : Examples.Create(airport)); selectedDay = DateTime.Today;
        Notify("Synthetic example opened. Earlier workspace retained in the data folder.");
    }
    /// <summary>
    /// The timestamp includes milliseconds, so two archives in the same second still get different
    /// file names.
    /// </summary>
    void ArchiveCurrent() => Store.Write(Path.Combine(Root, "Backups", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".taxibook"), Engine.State);
    void NewCompany()
    {
        if (ReviewInteraction.Show(this, "Create an empty company? Your current workspace will be backed up first.", "New company", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // After the backup, an empty Workspace replaces the current one and the Passenger website
        // page opens.
        ArchiveCurrent(); Engine.Replace(new Workspace()); Navigate("Passenger website");
    }
    void OpenSimulationLab() => Navigate("Simulation lab");
    void Settings() => settings.Show(this);
    void Instructions() => Guide("HELP.txt");
    void Developer() => Guide("API.md");
    /// <summary>
    /// Developer and AiConnection open the same API.md guide.
    /// </summary>
    void AiConnection() => Guide("API.md");
    void Capabilities() => Guide("CAPABILITIES.md");
    void About() => ReviewInteraction.Show(this, "Taxi Booking Studio " + App.Version + "\nA booking, dispatch and branded passenger-website review application for independent taxi operators. Local website demonstration; manual driver updates. A public hosted demonstration is available separately. Native driver/passenger apps, live GPS and commercial release qualification remain to develop.", "About Taxi Booking Studio", MessageBoxButton.OK);
    void EnableAi()
    {
        try
        {
            bridge = new LiveBridge(this);
            Notify("Direct local API enabled. Current-user transport; controls this open workspace.");
        }
        catch (Exception exception)
        {
            // Unchecking fires the Unchecked handler, which runs DisableAi on a null bridge; the
            // error Notify comes after it, so the failure message replaces DisableAi's status
            // text.
            ai.IsChecked = false;
            Notify(exception.Message);
        }
    }
    /// <summary>
    /// Dispose is null-safe and bridge is cleared, so repeated disabling is harmless.
    /// </summary>
    void DisableAi() { bridge?.Dispose(); bridge = null; Notify("AI access disabled; manual work and the passenger site remain available."); }
    /// <summary>
    /// Each access creates a fresh AiShortcut that holds only the window reference.
    /// </summary>
    AiShortcut Ai => new(this);
    /// <summary>Ctrl+Shift+A switches AI access on or off.</summary>
    sealed class AiShortcut(MainWindow owner)
    {
        /// <summary>
        /// Only Ctrl+Shift exactly counts; adding Alt does not. A null IsChecked becomes true, and
        /// setting IsChecked fires the same Checked and Unchecked handlers as a click.
        /// </summary>
        internal void Key(KeyEventArgs e) { if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == System.Windows.Input.Key.A) { owner.ai.IsChecked = owner.ai.IsChecked != true; e.Handled = true; } }
    }
}
