/*
 * Builds the fares, reports, activity and simulation-lab pages of the main window, prints booking
 * work lists, runs simulations in the background and runs a scripted self-check of the UI. Each
 * page reads Engine.State when it is built, and tariff edits go back through Engine.Commit. The
 * simulation run keeps its state in the lab* fields. StartSimulation sets those fields, RunLab
 * runs SimulationSuite on a worker thread and clears labRunning and labCancel in its finally
 * block, and LabOpen and SimulationState read them. VerifyUi visits the pages in a fixed order,
 * writes screenshots and JSON to a folder, and then closes the window.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Net.Http; using System.Text; using System.Text.Json; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media;using System.Windows.Documents;using System.Windows.Media.Imaging; namespace TaxiBooking;
public sealed partial class MainWindow{
 /// <summary>
 /// The tariff line shows the Brand values as they were when the page was built. The note is docked
 /// to the top so that the grid added next fills the rest of the panel.
 /// </summary>
 UIElement FaresPage(){Heading("Fares & accounts","Set an indicative road-distance tariff and review account journeys.",out var page,out var actions);actions.Children.Add(B("Edit tariff…",EditTariff));actions.Children.Add(B("Export bookings…",Export));var panel=new DockPanel();var b=Engine.State.Brand;var note=new StackPanel();note.Children.Add(Text($"Base fare {Money(b.BaseFare)}  ·  per mile {Money(b.PerMile)}  ·  minimum {Money(b.MinimumFare)}  ·  waiting/minute {Money(b.WaitingPerMinute)}",17));note.Children.Add(Text("A calculated road route can propose a fare. The operator applies it explicitly. Cash/card/account labels record arrangements only; no card processing, VAT calculation or money transfer.",13));DockPanel.SetDock(note,Dock.Top);panel.Children.Add(note);
  // The cast uses Children[1] because the note was added first. Only bookings with a non-empty
  // Account are listed, sorted by PickupAt, and ToArray takes a snapshot at build time.
  panel.Children.Add(GridFor(("Id","Booking"),("When","Date"),("Customer","Passenger"),("Account","Account"),("Status","Status"),("FareText","Fare"),("Payment","Method"),("Paid","Recorded paid")));((DataGrid)panel.Children[1]).ItemsSource=Engine.State.Bookings.Where(x=>x.Account.Length>0).OrderBy(x=>x.PickupAt).ToArray();page.Children.Add(panel);return page;}
 /// <summary>
 /// Edits go to a clone of Brand, so typing changes no live state. Only the callback passed to Form
 /// copies the parsed amounts onto the clone and commits it as one "Tariff changed" entry that
 /// replaces Brand.
 /// </summary>
 void EditTariff(){var brand=Store.Clone(Engine.State.Brand);var baseFare=Field(brand.BaseFare.ToString());var mile=Field(brand.PerMile.ToString());var minimum=Field(brand.MinimumFare.ToString());var wait=Field(brand.WaitingPerMinute.ToString());Form("Indicative tariff",new (string,UIElement)[]{("Base fare (£)",baseFare),("Per road mile (£)",mile),("Minimum fare (£)",minimum),("Waiting per minute (£)",wait)},()=>{brand.BaseFare=Amount(baseFare);brand.PerMile=Amount(mile);brand.MinimumFare=Amount(minimum);brand.WaitingPerMinute=Amount(wait);Engine.Commit("Tariff changed",p=>p.Brand=brand);},"Changes affect future quotes only. Existing entered fares are preserved. This is not an approved taximeter.");}
 /// <summary>
 /// Bookings are grouped by the calendar date of PickupAt. For a day with fares 10 (Completed), 20
 /// and 30 (Cancelled), the line reads 3 bookings, 1 completed, booked fares 30 and completed 10.
 /// DayJobs is read only when the print button is clicked.
 /// </summary>
 UIElement ReportsPage(){Heading("Reports & exports","Review booking totals and produce an operator work list.",out var page,out var actions);actions.Children.Add(B("Export CSV / XLSX…",Export));actions.Children.Add(B("Print selected day",()=>PrintJobs(DayJobs.ToArray())));var panel=new StackPanel();foreach(var g in Engine.State.Bookings.GroupBy(b=>b.PickupAt.Date).OrderBy(g=>g.Key)){var card=new StackPanel();card.Children.Add(Text(g.Key.ToString("dddd dd MMM yyyy"),18));card.Children.Add(Text($"{g.Count()} bookings · {g.Count(b=>b.Status=="Completed")} completed · booked fares {Money(g.Where(b=>b.Status!="Cancelled").Sum(b=>b.Fare))} · completed {Money(g.Where(b=>b.Status=="Completed").Sum(b=>b.Fare))}",13));panel.Children.Add(Card(card));}panel.Children.Add(Text("These are booking/receipt records, not statutory accounts, VAT returns or driver payroll. Use exports for reviewed handover to bookkeeping software.",13));page.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});return page;}
 /// <summary>
 /// AsEnumerable selects LINQ's Reverse, which returns the newest-first sequence without reordering
 /// History itself.
 /// </summary>
 UIElement ActivityPage(){Heading("Activity","Accepted workspace actions and journey changes, retained in the project.",out var page,out var actions);actions.Children.Add(B("Undo last local change",Engine.Undo));actions.Children.Add(B("Redo",Engine.Redo));var g=GridFor(("At","Timestamp"),("Action","Action"),("Detail","Detail"));g.ItemsSource=Engine.State.History.AsEnumerable().Reverse().ToArray();page.Children.Add(g);return page;}
 /// <summary>
 /// An empty list throws before any window opens. The very large ColumnWidth keeps the document in
 /// a single column, and KeepTogether stops a booking from splitting across pages. Printing happens
 /// only when the dialog returns true, and the notice claims only that the job was submitted.
 /// </summary>
 internal void PrintJobs(Booking[] jobs){if(jobs.Length==0)throw new InvalidOperationException("No bookings to print.");var doc=new FlowDocument{FontFamily=new FontFamily("Segoe UI"),FontSize=12,PagePadding=new Thickness(35),ColumnWidth=10000};doc.Blocks.Add(new Paragraph(new Run(Engine.State.Brand.Name+" — booking work list")){FontSize=22});doc.Blocks.Add(new Paragraph(new Run(Engine.State.Demonstration?"DEMONSTRATION — fictional records":"Operator work list")));foreach(var j in jobs)doc.Blocks.Add(new Paragraph(new Run($"{j.Id} · {j.When} · {j.Status}\n{j.Customer} · {j.Phone} · {j.Needs}\n{j.Pickup} → {j.Destination}\nDriver: {j.DriverId} · Fare: {j.FareText} · {j.Payment}\n{j.Notes}")){Margin=new Thickness(0,10,0,15),KeepTogether=true});var reader=new FlowDocumentReader{Document=doc,ViewingMode=FlowDocumentReaderViewingMode.Scroll};var win=SharedDesktop.ReviewInteraction.Window(this,"Booking work list — preview / print",900,740);var shell=new DockPanel();var buttons=new WrapPanel();buttons.Children.Add(B("Print…",()=>{var dialog=new PrintDialog();if(dialog.ShowDialog()==true){dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator,"Taxi booking work list");Notify("Work list submitted to the printer queue; physical completion unverified.");}}));DockPanel.SetDock(buttons,Dock.Top);shell.Children.Add(buttons);shell.Children.Add(reader);win.Content=shell;win.Show();}

 /// <summary>
 /// completed is true only when a report exists and no run is in progress, so a report from an
 /// earlier run is never reported during a new one.
 /// </summary>
 internal object SimulationState()=>new{operationId=labOperation,running=labRunning,status=labStatus,folder=labFolder,completed=labReport!=null&&!labRunning};
 /// <summary>
 /// The id must match the current run, so a caller holding the id of an earlier run cannot cancel a
 /// newer one. When no run exists, labCancel is null and nothing is cancelled.
 /// </summary>
 internal void CancelSimulation(string id){if(id!=labOperation)throw new InvalidOperationException("Wrong simulation operation identity.");labCancel?.Cancel();}
 /// <summary>
 /// The page is built once and cached in labPage, so later visits keep the controls and their
 /// captured values. The casts assume Heading puts a StackPanel first in page. The grids take their
 /// rows from any report already present.
 /// </summary>
 UIElement SimulationPage()
  { if(labPage!=null)return labPage; Heading("Simulation lab","Synthetic stress and economics: one car through 86,000 cars, with downtime and unserved demand retained.",out var page,out var controls); var full=new CheckBox{Content="Full scale: 43,000 → 86,000 cars",IsChecked=true,Margin=new Thickness(0,7,15,10),ToolTip="Five local stress cases, including 50% and 100% excess demand. This is a simulation, not the public website or a licence-capacity change."};controls.Children.Add(full);var seed=Field("51031");seed.Width=100;seed.ToolTip="Reproducible random seed, 1–10,000,000.";controls.Children.Add(Text("Seed",12));controls.Children.Add(seed);var markets=Field("100");markets.Width=70;markets.ToolTip="Independent holdout markets, 1–300. Training markets are separate.";controls.Children.Add(Text("Markets",12));controls.Children.Add(markets);var costs=new WrapPanel();var fixedCost=CostField("Fixed £/day","35");var wage=CostField("Owner time £/hour","14");var fuel=CostField("Fuel £/km","0.18");var maintenance=CostField("Maintenance £/km","0.10");var commission=CostField("Commission fraction","0.10");var repair=CostField("Outage repair £","150"); controls.Children.Add(B("Run simulations",Run));controls.Children.Add(B("Stop",Stop,"Cancel at a safe request boundary; retained SQLite prefixes are labelled incomplete."));controls.Children.Add(B("Open report",()=>LabOpen("report")));controls.Children.Add(B("Open results folder",()=>LabOpen("folder")));controls.Children.Add(B("Save report JSON…",()=>LabOpen("save")));((StackPanel)page.Children[0]).Children.Add(costs);labMessage=Text(labStatus,13);labMessage.TextWrapping=TextWrapping.Wrap;((StackPanel)page.Children[0]).Children.Add(labMessage);labProgress=new ProgressBar{Height=7,Margin=new Thickness(0,0,0,14),Minimum=0,Maximum=100};((StackPanel)page.Children[0]).Children.Add(labProgress);var table=new Grid();table.RowDefinitions.Add(new RowDefinition{Height=new GridLength(3,GridUnitType.Star)});table.RowDefinitions.Add(new RowDefinition{Height=new GridLength(2,GridUnitType.Star)});fleetResults=GridFor(("Name","Fleet scenario"),("Cars","Cars"),("Requests","Requests"),("Assigned","Allocated"),("Held","Held"),("Seconds","Seconds incl. I/O"),("RequestsPerSecond","Requests/s"),("ScheduleOverlaps","Overlaps"),("Reconciled","Audit"));fleetResults.ItemsSource=labReport?.Fleets;table.Children.Add(fleetResults);soloResults=GridFor(("Policy","One-car policy"),("Days","Days"),("Completed","Completed"),("CashSurplus","Cash surplus £"),("EconomicProfit","After owner-time £"),("DutyHours","Duty hours"),("Utilisation","Use %"),("LossDays","Loss days"));soloResults.ItemsSource=labReport?.Solo.Holdout;Grid.SetRow(soloResults,1);soloResults.Margin=new Thickness(0,14,0,0);table.Children.Add(soloResults);page.Children.Add(table);labPage=page;return page;
  // Each call appends a labelled box to costs, so the order of the CostField calls sets the
  // display order.
  TextBox CostField(string label,string value){var p=new StackPanel{Margin=new Thickness(0,0,14,10)};p.Children.Add(Text(label,11));var t=Field(value);t.Width=130;p.Children.Add(t);costs.Children.Add(p);return t;}
  // All fields are read and parsed when the button is clicked, and their ranges are checked later
  // by Validate inside StartSimulation.
  void Run()=>StartSimulation(new SimulationOptions{FullScale=full.IsChecked==true,Seed=Int(seed,"Seed"),ValidationSeeds=Int(markets,"Markets"),Costs=new SoloEconomics{FixedPerDay=Amount(fixedCost),DriverPerHour=Amount(wage),FuelPerKm=Amount(fuel),MaintenancePerKm=Amount(maintenance),CommissionRate=Amount(commission),RepairCost=Amount(repair)}});
  // Unlike CancelSimulation, this stops whatever run is current without checking an id.
  void Stop()=>labCancel?.Cancel();}
 /// <summary>
 /// The report needs a completed run; the folder needs a started one (an empty path means none in this session). JSON is saved with the store's options.
 /// </summary>
 void LabOpen(string what){if(what=="folder"){if(labFolder.Length==0)throw new InvalidOperationException("Run a simulation first.");Launch(labFolder);return;}if(labReport==null)throw new InvalidOperationException("Complete a run first.");if(what=="report"){Launch(Path.Combine(labFolder,"simulation-report.html"));return;}var d=new Microsoft.Win32.SaveFileDialog{Filter="Simulation report JSON|*.json",FileName="Taxi-simulation-report.json"};if(d.ShowDialog(this)==true)File.WriteAllText(d.FileName,JsonSerializer.Serialize(labReport,Store.Json));}
 /// <summary>
 /// Options are validated before any state changes, so invalid input leaves the previous report on
 /// screen. The results folder is named with the local time as yyyyMMdd-HHmmss, a hyphen and the
 /// first eight hex digits of the new id. Progress is created here on the UI thread, so its
 /// callback runs there. A message containing "(42%)" sets the bar to 42, and a message without a
 /// percentage switches the bar to indeterminate. RunLab handles its own exceptions, so its task is
 /// discarded.
 /// </summary>
 internal void StartSimulation(SimulationOptions options){if(labRunning)throw new InvalidOperationException("A simulation is already running. Stop it before starting another.");options.Validate();labReport=null;fleetResults?.SetCurrentValue(ItemsControl.ItemsSourceProperty,null);soloResults?.SetCurrentValue(ItemsControl.ItemsSourceProperty,null);if(labProgress!=null)labProgress.Value=0;labCancel=new();labRunning=true;labOperation=Guid.NewGuid().ToString("N");labFolder=Path.Combine(Root,"Simulations",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+labOperation[..8]);labStatus="Queued — synthetic workspace, current company unchanged";Navigate("Simulation lab");if(labProgress!=null)labProgress.IsIndeterminate=true;var progress=new Progress<string>(s=>{labStatus=s;if(labMessage!=null)labMessage.Text=s;if(labProgress!=null){var match=System.Text.RegularExpressions.Regex.Match(s,@"\((\d+)%\)");labProgress.IsIndeterminate=!match.Success;if(match.Success){labProgress.Value=double.Parse(match.Groups[1].Value);labProgress.ToolTip="Current phase progress. Final report completes only after persistence and audits.";}}});_=RunLab(options,progress,labCancel.Token);}
 /// <summary>
 /// Passing the token to Task.Run means a cancellation before the work starts also ends in the
 /// OperationCanceledException branch. After the await, the code continues on the UI thread and
 /// updates the grids there. A request total of 1234567 is shown as "1,234,567" under the current
 /// culture. The finally block always clears the running flag and disposes the token source, so a
 /// new run can start.
 /// </summary>
 async Task RunLab(SimulationOptions options,IProgress<string> progress,CancellationToken token){try{var report=await Task.Run(()=>SimulationSuite.Run(options,labFolder,progress,token),token);labReport=report;labStatus="Completed · "+report.Fleets.Sum(f=>f.Requests).ToString("N0")+" fleet requests · unseen single-car markets evaluated · all final results saved";fleetResults?.SetCurrentValue(ItemsControl.ItemsSourceProperty,report.Fleets);soloResults?.SetCurrentValue(ItemsControl.ItemsSourceProperty,report.Solo.Holdout);if(labProgress!=null){labProgress.IsIndeterminate=false;labProgress.Value=100;}}catch(OperationCanceledException){labStatus="Cancelled — committed database prefixes retained; suite is incomplete";if(labProgress!=null)labProgress.IsIndeterminate=false;}catch(Exception exception){labStatus="Failed — "+exception.Message+". Inspect the saved run state; no completed result claimed.";if(labProgress!=null)labProgress.IsIndeterminate=false;}finally{labRunning=false;if(labMessage!=null)labMessage.Text=labStatus;labCancel?.Dispose();labCancel=null;}}

 /// <summary>
 /// One HttpClient for tiles is created by TileClient and shared by every instance.
 /// </summary>
 static readonly HttpClient tiles=TileClient();
 /// <summary>
 /// Each Check call throws on the first false condition, so later checks are skipped. The failure text
 /// goes to ui-failure.txt and the window always closes.
 /// </summary>
 internal async Task VerifyUi(string folder){try{Directory.CreateDirectory(folder);var checks=new List<string>();void Check(bool valid,string label){if(!valid)throw new Exception(label);checks.Add("PASS "+label);}
 // Each page gets 100 ms to render and must give content a width above 650. The simulation lab is
 // shown again so that the screenshot uses its cached page.
 foreach(var page in new[]{"Overview","Bookings","Dispatch & map","Drivers & vehicles","Passenger website","Fares & accounts","Reports","Activity","Simulation lab"}){Navigate(page);UpdateLayout();await Task.Delay(100);Check(content.Content!=null&&content.ActualWidth>650,"Module rendered "+page);}     Navigate("Simulation lab");UpdateLayout();Capture(Path.Combine(folder,"simulation-lab.png"));
 Navigate("Overview");UpdateLayout();Capture(Path.Combine(folder,"overview.png"));
 // Shrinking to 1080×720 checks that the content still fits at the smallest supported size.
 Width=1080;Height=720;UpdateLayout();Check(content.ActualHeight>300&&content.ActualWidth>650,"Minimum-size workspace remains usable");
 // The count must equal every booking, so the bookings grid must show the full list with no filter
 // applied.
 Navigate("Bookings");Check(jobsGrid.Items.Count==Engine.State.Bookings.Count,"Actual bookings grid shows example records");
 // The window is enlarged and given 600 ms before booking TX-00002 is selected. CalculateRoute is
 // expected to fill routePreview.
 Width=1480;Height=930;Navigate("Dispatch & map");await Task.Delay(600);SelectedId="TX-00002";Refresh();UpdateLayout();await CalculateRoute();
 // The route needs more than 1 km and at least three geometry points, so a straight two-point line
 // fails.
 Check(routePreview!=null&&routePreview.Leg.Km>1&&routePreview.Leg.Geometry.Count>2,"Actual installed UK road route geometry");
 Check(routePreview.Fare>0,"Road-distance fare quote");
 File.WriteAllText(Path.Combine(folder,"road-route.json"),JsonSerializer.Serialize(routePreview,Store.Json));
 // Waiting for the map image task ensures the tiles have been requested before the loaded images
 // are counted.
 await mapImageTask;
 // More than four Image children must have a Source.
 Check(map.Children.OfType<Image>().Count(i=>i.Source!=null)>4,"Visible map background tiles loaded");
 Capture(Path.Combine(folder,"dispatch.png"));
 checks.AddRange(SharedDesktop.ReviewInteraction.Verify(this,Path.Combine(folder,"shared")));
 // With the switch on, the capabilities request must return a JSON root whose "ok" property is
 // true.
 ai.IsChecked=true;var capabilities=JsonDocument.Parse(await LiveBridge.Client("{\"op\":\"capabilities\"}")).RootElement.GetProperty("ok");
 Check(capabilities.GetBoolean(),"Native enable switch exposes actual live API");
 // After the switch is turned off, the connection attempt gets 400 ms. A cancellation or timeout
 // counts as disabled, and a successful connection leaves disabled false.
 ai.IsChecked=false;var disabled=false;using(var probe=new System.IO.Pipes.NamedPipeClientStream(".",LiveBridge.PipeName,System.IO.Pipes.PipeDirection.InOut,System.IO.Pipes.PipeOptions.Asynchronous)){using var toggleTimeout=new CancellationTokenSource(400);try{await probe.ConnectAsync(toggleTimeout.Token);}catch(OperationCanceledException){disabled=true;}catch(TimeoutException){disabled=true;}}
 Check(disabled,"Native disable switch ends pipe access");
 // The JSON holds both the number of passed checks and their labels.
 Navigate("Overview");File.WriteAllText(Path.Combine(folder,"ui-checks.json"),JsonSerializer.Serialize(new{checks=checks.Count,results=checks},Store.Json));}
 catch(Exception exception){CheckFailed=true;File.WriteAllText(Path.Combine(folder,"ui-failure.txt"),exception.ToString());}
 finally{checkClosing=true;Close();}}
 /// <summary>
 /// The window is rendered at 96 DPI at its ActualWidth and ActualHeight, with fractions truncated.
 /// File.Create replaces any existing file at the path.
 /// </summary>
 void Capture(string path){UpdateLayout();var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(this);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=File.Create(path);encoder.Save(stream);}
}
