/*
 * Builds the dialogs through which an operator changes bookings and resources: suggested driver
 * allocations, dated driver or vehicle downtime, creating and editing bookings, and CSV or XLSX
 * export and import. Each path that changes records reads the current Engine.State, shows a
 * ReviewInteraction confirmation or a Form, and then applies the change through Engine.Commit as
 * one named action, which the notices describe as undoable. Form is the shared dialog builder. It
 * records the state revision when it opens and refuses Apply once that revision has moved. The
 * small Field, Choice, Int, Number and Amount helpers create inputs and turn bad text into
 * InvalidOperationException, whose message Form shows in red while the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharedDesktop;

namespace TaxiBooking;
public sealed partial class MainWindow : Window
{
    internal Engine Engine; internal string Root; internal WebHost Host; private LiveBridge bridge; private DesktopSettings settings;
    private readonly DockPanel main = new(); private readonly ContentControl content = new(); private readonly StackPanel navigation = new();
    private readonly TextBlock status = new(), company = new(), subtitle = new(); internal string PageName = "dashboard"; internal string? SelectedId;
    /// <summary>
    /// selectedDay seeds the allocation proposal, the default downtime dates and the default date
    /// of a new booking. EditBooking moves it to the date of the booking it saves.
    /// </summary>
    private DateTime selectedDay = DateTime.Today; private string searchText = ""; private string statusFilter = "All statuses"; internal DataGrid jobsGrid = null!;
    internal bool CheckFailed; internal bool UiTesting; private bool brandDirty; private readonly CheckBox ai = new() { Content = "AI access" };
    private Canvas map; private Point centre; private double zoom; private Point? pan;
    private CancellationTokenSource mapWork; private CancellationTokenSource routeWork; private int drawGeneration; private bool routing;
    private string mapBackground = "Street map — online"; private Task mapImageTask; private RouteDispatch.Node foundLocation; private RoutePreview routePreview;
    private TextBlock mapInfo; private TextBlock routeText; private ProgressBar routeProgress;
    private readonly Dictionary<string, BitmapSource> imageCache = new();
    private CancellationTokenSource labCancel; private bool labRunning; private string labFolder = ""; private string labStatus = "No simulation run yet in this session."; private string labOperation;
    private SimulationReport labReport; private UIElement labPage; private TextBlock labMessage; private ProgressBar labProgress;
    private DataGrid fleetResults; private DataGrid soloResults; private bool checkClosing;
    private void SuggestAllocations()
    {
        // The proposal covers only the selected day. It separates bookings that can be allocated
        // from held ones, which carry text explaining why.
        var proposal=AllocationPlanning.Propose(Engine.State,selectedDay);
        // When nothing can be allocated the operator gets an error listing at most the first 8
        // held reasons, and nothing is committed.
        if(proposal.Allocations.Count==0)throw new InvalidOperationException("No suitable allocations found. "+string.Join("\n",proposal.Held.Take(8)));
        string text=string.Join("\n",proposal.Allocations.Take(25).Select(a=>$"{a.BookingId} → {a.DriverName} ({a.DriverId}) · {a.Km:0.0} km from manually recorded position"));
        // The preview lists at most 25 allocations, so 30 proposals show 25 lines followed by "…
        // and 5 more allocations".
        if(proposal.Allocations.Count>25)text+=$"\n… and {proposal.Allocations.Count-25} more allocations";
        if(proposal.Held.Count>0)text+="\n\nHeld:\n"+string.Join("\n",proposal.Held.Take(12));
        if(ReviewInteraction.Show(this,$"Review {proposal.Allocations.Count} suggested allocations for {selectedDay:dd MMM yyyy}.\n\n{text}\n\nChecks seats, accessibility, duty and entered occupied-time blocks. Geographic suggestion only: estimated repositioning gaps are checked using a 1.3 distance factor at 35 km/h. Review actual roads, turnaround and driver hours. Started/requested bookings remain unchanged. Apply all as one undoable action?","Review driver suggestions",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
        // All assignments go through one Commit, and it is passed the revision the proposal was
        // computed from rather than the revision at confirmation time.
        Engine.Commit("Apply driver suggestions",p=>{foreach(var a in proposal.Allocations)Rules.Assign(p,a.BookingId,a.DriverId);},proposal.Revision);
        Notify($"Applied {proposal.Allocations.Count} allocations; {proposal.Held.Count} held. Undo is available. Review road feasibility before dispatching.");
    }
    private void EditDowntime(string kind,string id)
    {
        // Captured before the form opens and handed to Commit, so the downtime is tied to the
        // state the operator was shown.
        int revision=Engine.State.Revision;
        var start=new DatePicker{SelectedDate=selectedDay};var end=new DatePicker{SelectedDate=selectedDay};
        var from=Field("09:00");var until=Field("12:00");var reason=Field(kind=="Driver"?"Driver unavailable":"Vehicle maintenance / repair");
        Form(kind + " downtime — " + id,new (string,UIElement)[]{("Start date",start),("Start time HH:mm",from),("End date",end),("End time HH:mm",until),("Reason",reason)},()=>{
            if(!TimeOnly.TryParseExact(from.Text,"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out var a)||!TimeOnly.TryParseExact(until.Text,"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out var b))throw new InvalidOperationException("Use HH:mm for both times.");
            // Each date picker is combined with its parsed time; an empty picker throws with a
            // prompt instead of defaulting.
            var period=new UnavailablePeriod{Start=(start.SelectedDate??throw new InvalidOperationException("Choose start date.")).Date+a.ToTimeSpan(),End=(end.SelectedDate??throw new InvalidOperationException("Choose end date.")).Date+b.ToTimeSpan(),Reason=reason.Text};
            // Validate runs before the affected bookings are listed, so an invalid period stops
            // the apply before any review dialog appears.
            DowntimeOperations.Validate(period);var affected=DowntimeOperations.Affected(Engine.State,kind,id,period);
            string text=string.Join("\n",affected.Select(x=>x.Id+" · "+x.Status));
            // The review dialog appears only when bookings are affected; with none, the block is
            // committed straight away.
            if(affected.Count>0&&ReviewInteraction.Show(this,$"Affected bookings:\n{text}\n\nUnstarted Assigned bookings return to Confirmed/unallocated. Active journeys retain their driver and receive an attention flag for operator intervention. No passenger is messaged or journey automatically completed. Apply?","Review downtime",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
            Engine.Commit("Record "+kind.ToLowerInvariant()+" downtime",p=>DowntimeOperations.Block(p,kind,id,period),revision);
        },"Dated unavailability blocks new allocations. Review affected bookings before applying. Undo can reverse a mistaken record; the audit remains.");
    }
    /// <summary>
    /// Driver and vehicle blocks are merged into one list, labelled "Driver id" or "Vehicle id" and
    /// ordered by start time.
    /// </summary>
    private void ShowDowntime()
    {var rows=Engine.State.Drivers.SelectMany(d=>d.Unavailable.Select(t=>new{Resource="Driver "+d.Id,t.Start,t.End,t.Reason})).Concat(Engine.State.Vehicles.SelectMany(v=>v.Unavailable.Select(t=>new{Resource="Vehicle "+v.Id,t.Start,t.End,t.Reason}))).OrderBy(x=>x.Start).ToArray();
        var w=ReviewInteraction.Window(this,"Driver & vehicle downtime",900,600);var p=new DockPanel{Margin=new(18)};
        var intro=Text("Dated blocks remain with the native project. Use Undo for the most recent mistake. Finished journeys are preserved; an interrupted active journey needs operator review.",13);DockPanel.SetDock(intro,Dock.Top);p.Children.Add(intro);
        // The window is shown without ShowDialog and only displays the rows; nothing here edits
        // them.
        var grid=GridFor(("Resource","Resource"),("Start","Start"),("End","End"),("Reason","Reason"));grid.ItemsSource=rows;p.Children.Add(grid);w.Content=p;w.Show();
    }
    internal static TextBox Field(string value)=>new(){Text=value,MinHeight=33};
    internal static ComboBox Choice(IEnumerable<string> choices,string selected)=>new(){ItemsSource=choices.ToArray(),SelectedItem=selected,MinHeight=33};
    /// <summary>
    /// Parses with the invariant culture, so only plain integer text is accepted regardless of the
    /// user's regional settings.
    /// </summary>
    private static int Int(TextBox field,string label)=>int.TryParse(field.Text,NumberStyles.Integer,CultureInfo.InvariantCulture,out var x)?x:throw new InvalidOperationException(label+": enter a whole number.");
    /// <summary>
    /// Uses the invariant culture, so "2.5" parses and "2,5" is rejected. Infinity and NaN are
    /// rejected as well.
    /// </summary>
    private static double Number(TextBox field,string label)=>double.TryParse(field.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var x)&&double.IsFinite(x)?x:throw new InvalidOperationException(label+": enter a decimal number using a dot.");
    /// <summary>
    /// Unlike the other parsers this one uses the current culture with NumberStyles.Number, so
    /// under a UK culture "1,250.50" reads as 1250.50. A currency symbol is not allowed.
    /// </summary>
    private static decimal Amount(TextBox field)=>decimal.TryParse(field.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out var x)?x:throw new InvalidOperationException("Enter a valid amount.");
    internal void Form(string title,(string Label,UIElement Control)[] fields,Action apply,string intro="")
    {
        // formRevision is the state revision at opening; Apply compares against it so a draft
        // cannot be applied to records that changed meanwhile.
        int formRevision=Engine.State.Revision;var w=ReviewInteraction.Window(this,title,720,760);var p=new DockPanel{Margin=new(20)};
        // The error line is docked to the bottom before the buttons, so it sits under them.
        var error=Text("",13);error.Foreground=Brushes.Firebrick;p.Children.Add(error);DockPanel.SetDock(error,Dock.Bottom);
        var buttons=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};
        // Any exception from the revision check or from apply, including the field parsers, only
        // sets the error text. The window stays open and the typed values remain.
        buttons.Children.Add(B("Apply",()=>{try{if(Engine.State.Revision!=formRevision)throw new InvalidOperationException("The workspace changed while this draft was open. Your text is retained. Cancel and reopen against the current records before applying.");apply();w.Close();}catch(Exception x){error.Text=x.Message;}}));
        buttons.Children.Add(B("Cancel",w.Close));p.Children.Add(buttons);DockPanel.SetDock(buttons,Dock.Bottom);
        // Each labelled control gets the label as its tooltip if it has none, and as its UI
        // Automation name so assistive tools and automated UI tests can find it.
        var stack=new StackPanel();if(intro.Length>0)stack.Children.Add(Text(intro,13));foreach(var f in fields){stack.Children.Add(Text(f.Label,12));if(f.Control is FrameworkElement element){element.Margin=new(0,0,0,12);element.ToolTip??=f.Label;AutomationProperties.SetName(element,f.Label);}stack.Children.Add(f.Control);}
        // ShowDialog blocks, so callers continue only after Apply succeeds or the window is
        // closed.
        p.Children.Add(new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});w.Content=p;w.ShowDialog();
    }
    internal void EditBooking(Booking? existing=null)
    {if(existing!=null&&existing.Status is not("Requested"or"Confirmed"))throw new InvalidOperationException("Only unallocated requested/confirmed bookings can be edited. Cancel an unstarted allocation or finish the journey first.");
        // Edits go to a clone, so the stored booking is untouched until Commit. A new booking
        // defaults to the selected day at the next hour, clamped so that at 23:xx it still gets
        // 23:00.
        var b=Store.Clone(existing??new Booking{PickupAt=selectedDay.Date.AddHours(Math.Clamp(DateTime.Now.Hour+1,0,23))});
        var name=Field(b.Customer);var phone=Field(b.Phone);var pickup=Field(b.Pickup);var drop=Field(b.Destination);var time=Field(b.PickupAt.ToString("HH:mm"));
        var people=Field(b.Passengers.ToString());var fare=Field(b.Fare.ToString());var duration=Field(b.DurationMinutes.ToString());var account=Field(b.Account);var notes=Field(b.Notes);notes.AcceptsReturn=true;notes.TextWrapping=TextWrapping.Wrap;notes.MinHeight=70;
        var date=new DatePicker{SelectedDate=b.PickupAt.Date};var accessible=new CheckBox{Content="Accessible vehicle required",IsChecked=b.Accessible};var payment=Choice(Rules.Payments,b.Payment);
        var from=new ComboBox{ItemsSource=Engine.State.Places,MinHeight=33,ToolTip="Choose a known location to set the pickup pin. You can type an address instead; locate it later on the map."};var to=new ComboBox{ItemsSource=Engine.State.Places,MinHeight=33};
        // The text is set before the coordinates because setting it fires the pickup TextChanged
        // handler, which clears the pin. The chosen place's coordinates are then written after
        // that clearing.
        from.SelectionChanged+=(_,_)=>{if(from.SelectedItem is Place p){pickup.Text=p.Name;b.PickupLat=p.Latitude;b.PickupLon=p.Longitude;}};
        to.SelectionChanged+=(_,_)=>{if(to.SelectedItem is Place p){drop.Text=p.Name;b.DropLat=p.Latitude;b.DropLon=p.Longitude;}};
        // The comparison is against the booking's saved Pickup, not the previous text. Once the
        // typed text differs, the pin is cleared and stays cleared even if the original text is
        // typed back.
        pickup.TextChanged+=(_,_)=>{if(pickup.Text!=b.Pickup)(b.PickupLat,b.PickupLon)=(null,null);};
        drop.TextChanged+=(_,_)=>{if(drop.Text!=b.Destination)(b.DropLat,b.DropLon)=(null,null);};
        Form(existing==null?"New booking":"Edit "+b.Id,new (string,UIElement)[]{("Passenger name",name),("Telephone",phone),
            ("Known pickup (optional)",from),("Pickup address / meeting point",pickup),("Known destination (optional)",to),("Destination address",drop),
            ("Pickup date",date),("Time — HH:mm",time),("Passengers (1–16)",people),("Accessibility",accessible),
            ("Expected occupied time / allocation block (minutes)",duration),("Fare (£, operator entered)",fare),("Payment arrangement",payment),("Company account (required for Account)",account),("Notes / flight reference",notes)},()=>{
                if(!TimeOnly.TryParseExact(time.Text,"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out var t))throw new InvalidOperationException("Enter pickup time as HH:mm.");
                // Text fields are trimmed, except notes, which are stored as typed. A missing date
                // throws before anything is written.
                b.Customer=name.Text.Trim();b.Phone=phone.Text.Trim();b.Pickup=pickup.Text.Trim();b.Destination=drop.Text.Trim();b.PickupAt=(date.SelectedDate??throw new InvalidOperationException("Choose a pickup date.")).Date+t.ToTimeSpan();
                b.Passengers=Int(people,"Passengers");b.Accessible=accessible.IsChecked==true;b.DurationMinutes=Int(duration,"Duration");b.Fare=Amount(fare);b.Payment=payment.Text;b.Account=account.Text.Trim();b.Notes=notes.Text;
                // A new booking is marked Requested from Office and becomes the selected one
                // through the Id returned by Rules.Add. An edit replaces the stored booking found
                // by Id. The view then jumps to the booking's day.
                Engine.Commit(existing==null?"New office booking":"Edit booking",p=>{if(existing==null){b.Status="Requested";b.Source="Office";SelectedId=Rules.Add(p,b).Id;}else{int i=p.Bookings.FindIndex(x=>x.Id==b.Id);p.Bookings[i]=b;}});selectedDay=b.PickupAt.Date;Refresh();
        },"Bookings begin as requests. Confirm after checking availability. Known locations supply approximate demonstration pins: review entrances on the map. Typing a different address clears its old pin.");
    }
    /// <summary>
    /// The chosen extension decides the format: ".xlsx", in any letter case, writes a workbook and
    /// any other name writes CSV.
    /// </summary>
    private void Export(){var d=new Microsoft.Win32.SaveFileDialog{Filter="Excel workbook (text and values)|*.xlsx|CSV (UTF-8, exact data)|*.csv",FileName="Taxi-bookings.xlsx"};if(d.ShowDialog(this)!=true)return;
        var t=BookingTable.Export(Engine.State.Bookings);if(Path.GetExtension(d.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase))DesktopInterchange.Tabular.WriteXlsx(d.FileName,t);else DesktopInterchange.Tabular.WriteCsv(d.FileName,t,false);
        Notify("Booking export written: "+d.FileName+". CSV preserves exact text; use XLSX for spreadsheet viewing. Project backups also retain branding, drivers and history.");
    }
    private void Import(){var d=new Microsoft.Win32.OpenFileDialog{Filter="Booking interchange|*.csv;*.xlsx"};if(d.ShowDialog(this)!=true)return;
        DesktopInterchange.Table t;
        // A workbook must contain exactly one sheet, and that sheet is the one read.
        if(Path.GetExtension(d.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase)){var sheets=DesktopInterchange.Tabular.ListSheets(d.FileName);if(sheets.Count!=1)throw new InvalidDataException("Choose a workbook with one booking sheet.");t=DesktopInterchange.Tabular.ReadXlsx(d.FileName,sheets[0].Name);}
        else t=DesktopInterchange.Tabular.ReadCsv(d.FileName);
        // If any imported Id matches an existing booking, ignoring case, the whole import is
        // refused and nothing is added.
        var bookings=BookingTable.Import(t);if(bookings.Count==0)throw new InvalidDataException("The import contains no bookings.");if(bookings.Any(b=>Engine.State.Bookings.Any(x=>x.Id.Equals(b.Id,StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("An imported ID already exists. Nothing has been imported.");
        // The confirmation previews only the first 8 bookings, while the question states the full
        // count.
        var text=string.Join("\n",bookings.Take(8).Select(b=>$"{b.Id} · {b.When} · {b.Customer} · {b.Pickup} → {b.Destination}"));
        if(ReviewInteraction.Show(this,$"Import {bookings.Count} bookings?\n\n{text}\n\nAll imported bookings become Requested, with no driver and no paid receipt. Branding, vehicles, drivers, status history, request identities and tracking links are not imported. This adds records; existing bookings remain. Undo is available.","Review booking import",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
        // Every booking is added inside a single Commit, so the import applies or undoes as one
        // action.
        Engine.Commit("Import "+bookings.Count+" bookings",p=>{foreach(var b in bookings)Rules.Add(p,b);});Notify("Import accepted as one transaction. Original source retained: "+d.FileName);
    }
    /// <summary>
    /// Colour parses a colour string such as "#173B4B" with BrushConverter; Ink and Teal build a
    /// new brush on every access.
    /// </summary>
    internal static Brush Ink=>Colour("#173B4B");internal static Brush Teal=>Colour("#168B80");internal static Brush Colour(string s)=>(Brush)new BrushConverter().ConvertFromString(s)!;
}
