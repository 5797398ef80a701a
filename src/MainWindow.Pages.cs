/*
 * Builds the bookings, fleet and passenger-website pages of the main window, and the dialogs that
 * change bookings, drivers, vehicles and branding. Each page gets a panel and an action bar from
 * Heading, then adds buttons whose handlers open Form dialogs. A save reads the edited controls
 * and passes a lambda to Engine.Commit, which changes the project state p. Rules checks run inside
 * that lambda, so a rule failure throws and the save does not finish. Filter values and the
 * selected booking ID are kept in fields, so a rebuilt page starts with the same filters and
 * selection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TaxiBooking;
public sealed partial class MainWindow : Window
{
 // ---------- Bookings ----------
 UIElement BookingsPage(){Heading("Bookings","Review requests, confirm availability, and keep every journey's details together.",out var panel,out var actions);
  // Selected() runs when the button is clicked, not when the page is built, so each action uses
  // the row that is highlighted at that moment; EditBooking() with no argument starts a new
  // booking.
  actions.Children.Add(B("New booking",()=>EditBooking()));actions.Children.Add(B("Edit selected",()=>EditBooking(Selected())));
  actions.Children.Add(B("Confirm request",()=>ChangeStatus("Confirmed")));actions.Children.Add(B("Allocate driver",AssignDialog));
  // The collection expression passes a one-element list, so this prints only the highlighted
  // booking's job sheet.
  actions.Children.Add(B("Journey status…",StatusDialog));actions.Children.Add(B("Repeat booking…",Repeat));actions.Children.Add(B("Print job sheet",()=>PrintJobs([Selected()])));
  actions.Children.Add(B("Import CSV / XLSX…",Import));actions.Children.Add(B("Export…",Export));
  // The picker starts at selectedDay, so a rebuilt page returns to the date the operator last
  // chose.
  var filters=new WrapPanel{Margin=new Thickness(0,0,0,10)};var date=new DatePicker{SelectedDate=selectedDay,Width=145,Margin=new(0,0,10,0),ToolTip="Bookings on this date."};filters.Children.Add(date);
  var query=new TextBox{Text=searchText,Width=230,Margin=new(0,0,10,0),ToolTip="Search booking ID, passenger, telephone, pickup, destination or account."};filters.Children.Add(query);
  // "All statuses" is placed before the real states and is the value Matches treats as no status
  // filter.
  var states=new ComboBox{ItemsSource=new[]{"All statuses"}.Concat(Rules.States),SelectedItem=statusFilter,Width=160,MinHeight=33,ToolTip="Filter bookings by journey state."};filters.Children.Add(states);
  ((StackPanel)panel.Children[0]).Children.Add(filters);
  // Each pair is a Booking property name and its column header; the grid is also stored in
  // jobsGrid.
  var grid=jobsGrid=GridFor(("Id","Booking"),("When","Pickup time"),("Customer","Passenger"),("Pickup","Pickup"),("Destination","Destination"),("Needs","Passengers"),("Status","Status"),("Attention","Attention"),("DriverId","Driver"),("FareText","Fare"),("Source","Source"));
  // The grid filter: fields are joined with spaces, so "B12 Smith" can match the id and customer at once, and empty search text matches every booking. After the rows are replaced, the row with SelectedId is reselected, or none if the filter hides it.
  void Refresh(){grid.ItemsSource=DayJobs.Where(Matches).ToArray();grid.SelectedItem=grid.Items.OfType<Booking>().FirstOrDefault(booking=>booking.Id==SelectedId);}
  // A booking must pass both tests. For example, with statusFilter "Confirmed" and search "smith",
  // a Confirmed booking for "J Smith" is shown; a Requested one is not.
  bool Matches(Booking booking)=>(statusFilter=="All statuses"||booking.Status==statusFilter)&&(booking.Id+" "+booking.Customer+" "+booking.Phone+" "+booking.Pickup+" "+booking.Destination+" "+booking.Account).Contains(searchText,StringComparison.OrdinalIgnoreCase);
  // A null selection, such as when the filter hides every row, leaves SelectedId unchanged, so the
  // row is reselected once a later filter shows it again.
  void RememberSelection(){if(grid.SelectedItem is Booking selected)SelectedId=selected.Id;}
  // Each filter change first stores its value in the shared field and then refreshes. A cleared
  // date falls back to today, and a missing status falls back to "All statuses".
  date.SelectedDateChanged+=(_,_)=>{selectedDay=date.SelectedDate??DateTime.Today;Refresh();};query.TextChanged+=(_,_)=>{searchText=query.Text;Refresh();};states.SelectionChanged+=(_,_)=>{statusFilter=states.SelectedItem as string??"All statuses";Refresh();};grid.SelectionChanged+=(_,_)=>RememberSelection();grid.MouseDoubleClick+=(_,_)=>EditBooking(Selected());
  // The context menu repeats the main actions. Each one runs through Dispatch without a rebuild,
  // and GridFor must already have given the grid a ContextMenu.
  foreach(var pair in new (string,Action)[]{("Edit booking",() =>EditBooking(Selected())),("Confirm request",()=>ChangeStatus("Confirmed")),("Allocate driver",AssignDialog),("Journey status",StatusDialog),("Show on map",()=>Navigate("Dispatch & map")) }){var item=new MenuItem{Header=pair.Item1};item.Click+=(_,_)=>Dispatch(pair.Item2,false);grid.ContextMenu.Items.Add(item);}
  // The first Refresh fills the grid with filtered rows before it is shown.
  Refresh();panel.Children.Add(grid);return panel;
 }
 /// <summary>
 /// Notify runs only after Commit returns, so if the status change throws, no success message
 /// appears.
 /// </summary>
 void ChangeStatus(string status){var b=Selected();Engine.Commit("Journey "+status,p=>Rules.Status(p,b.Id,status));Notify(b.Id+" updated to "+status+". No passenger message was sent.");}
 /// <summary>
 /// The combo box starts on the booking's current stage and the tick box on its stored Paid value.
 /// Clearing the tick passes the check at any stage and sets Paid to false. Single throws if the ID
 /// is missing from the committed state.
 /// </summary>
 void StatusDialog(){var b=Selected();var select=Choice(Rules.States,b.Status);var paid=new CheckBox{Content="Payment received (manual record)",IsChecked=b.Paid};
  // Stage and payment flag are saved in one commit: the stage moves only when it changed, and
  // payment is recorded only for a completed journey, so completing and marking paid can happen in one save.
  Form("Journey status — "+b.Id,new (string,UIElement)[]{("Journey stage",select),("Receipt",paid)},()=>Dispatch(()=>{var next=select.Text;Engine.Commit("Journey status / receipt",p=>{var stored=p.Bookings.Single(x=>x.Id==b.Id);if(next!=stored.Status){Rules.Status(p,b.Id,next);}if(paid.IsChecked==true&&stored.Status!="Completed"){throw new InvalidOperationException("Record payment received after completing the journey.");}stored.Paid=paid.IsChecked==true;});},false),"Use Assigned → On the way → Arrived → On board → Completed. These are manual operator updates, not driver-phone acknowledgements. No card is charged.");
 }
 /// <summary>
 /// The clone keeps the route, passengers and fare, but clears the ID, request key and tracking
 /// token so the copy does not share the original's identifiers. For a 14:30 pickup, the date
 /// defaults to the next day and the new pickup is the chosen date plus 14:30. Status, driver and
 /// payment are reset, and Source is marked "Repeat".
 /// </summary>
 void Repeat(){var original=Selected();var date=new DatePicker{SelectedDate=original.PickupAt.Date.AddDays(1)};Form("Repeat booking",new (string,UIElement)[]{("New pickup date",date)},()=>{var b=Store.Clone(original);b.Id="";b.RequestKey="";b.TrackingToken="";b.PickupAt=(date.SelectedDate??throw new InvalidOperationException("Choose a date.")).Date+original.PickupAt.TimeOfDay;b.Status="Requested";b.DriverId="";b.Paid=false;b.Source="Repeat";Engine.Commit("Repeat booking",p=>Rules.Add(p,b));},"Creates one new requested journey, retaining the route, passenger and fare. This is not an automatic recurring schedule.");}
 /// <summary>
 /// On-duty drivers come first, because false sorts before true, and within each group the nearest
 /// to the pickup comes first. Without a pickup pin every distance is 0, so the list keeps its
 /// stored order. The first driver is preselected, or none if the list is empty.
 /// </summary>
 void AssignDialog(){var b=Selected();var drivers=Engine.State.Drivers.OrderBy(d=>!d.OnDuty).ThenBy(d=>Dist(b,d)).ToArray();var choices=new ComboBox{ItemsSource=drivers,SelectedIndex=drivers.Length>0?0:-1,MinHeight=34};var detail=Text("",13);
  // Shows the chosen driver's vehicle description, an accessibility note and the duty state. First
  // throws if the driver's VehicleId matches no vehicle.
  void Describe(){var x=(Driver?)choices.SelectedItem;var v=x==null?null:Engine.State.Vehicles.First(c=>c.Id==x.VehicleId);detail.Text=x==null?"":v!.Description+(v.Accessible?" · accessible":"")+(x.OnDuty?" · on duty":" · off duty — allocation will be rejected");}
  // Calling Describe once fills the detail line for the preselected driver before any selection
  // change.
  choices.SelectionChanged+=(_,_)=>Describe();Describe();
  // The allocation rules are applied by Rules.Assign inside the commit. A rejection throws before
  // Notify runs.
  Form("Allocate driver — "+b.Id,new (string,UIElement)[]{("Driver / vehicle",choices),("Suitability",detail)},()=>Dispatch(()=>{var x=(Driver)choices.SelectedItem!;Engine.Commit("Allocate driver",p=>Rules.Assign(p,b.Id,x.Id));Notify(b.Id+" allocated to "+x.Name);},false),"Confirm the request before assigning. Overlapping entered job durations are blocked. Travel-time feasibility between successive jobs still needs operator review.");
 }
 // ---------- Fleet ----------
 UIElement FleetPage(){Heading("Drivers & vehicles","Keep seats, accessibility, duty and manually entered positions up to date.",out var panel,out var actions);
  // The two star rows share the height equally, with drivers above vehicles. Double-click and both
  // Edit buttons pass the selection through as Driver or Cab; with nothing selected they pass
  // null, which opens a blank form for a new record.
  actions.Children.Add(B("Add vehicle",()=>EditVehicle()));actions.Children.Add(B("Add driver",()=>EditDriver()));var lists=new Grid();lists.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});lists.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});var driverGrid=GridFor(("Id","Driver"),("Name","Name"),("VehicleId","Vehicle"),("OnDuty","On duty"),("PositionAt","Position entered"));driverGrid.ItemsSource=Engine.State.Drivers;driverGrid.MouseDoubleClick+=(_,_)=>Dispatch(()=>EditDriver(driverGrid.SelectedItem as Driver),false);var vehicleGrid=GridFor(("Id","Vehicle"),("Registration","Registration"),("Description","Description"),("Seats","Seats"),("Accessible","Accessible"));vehicleGrid.ItemsSource=Engine.State.Vehicles;vehicleGrid.MouseDoubleClick+=(_,_)=>Dispatch(()=>EditVehicle(vehicleGrid.SelectedItem as Cab),false);actions.Children.Add(B("Edit driver",()=>EditDriver(driverGrid.SelectedItem as Driver)));actions.Children.Add(B("Edit vehicle",()=>EditVehicle(vehicleGrid.SelectedItem as Cab)));actions.Children.Add(B("Driver downtime…",()=>AddDowntime("Driver")));actions.Children.Add(B("Vehicle downtime…",()=>AddDowntime("Vehicle")));actions.Children.Add(B("Downtime records…",ShowDowntime));lists.Children.Add(driverGrid);Grid.SetRow(vehicleGrid,1);vehicleGrid.Margin=new Thickness(0,14,0,0);lists.Children.Add(vehicleGrid);panel.Children.Add(lists);return panel;
  // Downtime needs the ID of the selected driver or vehicle. With no selection it throws a message
  // that asks the operator to choose one first.
  void AddDowntime(string kind)=>EditDowntime(kind,kind=="Driver"?(driverGrid.SelectedItem as Driver)?.Id??throw new InvalidOperationException("Select a driver first."):(vehicleGrid.SelectedItem as Cab)?.Id??throw new InvalidOperationException("Select a vehicle first."));
 }
 /// <summary>
 /// A new vehicle gets the next two-digit ID; with three vehicles that is "V04". The form edits a
 /// clone, so cancelling leaves the stored vehicle unchanged. The ID is read-only when editing, so
 /// RemoveAll replaces the old entry. The commit then checks every unfinished booking whose driver
 /// uses this vehicle. For example, a 5-passenger booking throws if seats drop to 4, and so does an
 /// accessible booking if the vehicle loses accessibility.
 /// </summary>
 void EditVehicle(Cab? existing=null){var c=existing??new Cab{Id="V"+(Engine.State.Vehicles.Count+1).ToString("00")};var v=Store.Clone(c);var id=Field(v.Id);var reg=Field(v.Registration);var description=Field(v.Description);var seats=Field(v.Seats.ToString());id.IsReadOnly=existing!=null;var accessible=new CheckBox{Content="Wheelchair-accessible vehicle",IsChecked=v.Accessible};Form("Vehicle",new (string,UIElement)[]{("Vehicle ID",id),("Registration",reg),("Description",description),("Passenger seats",seats),("Accessibility",accessible)},()=>{v.Id=id.Text.Trim();v.Registration=reg.Text.Trim();v.Description=description.Text.Trim();v.Seats=Int(seats,"Seats");v.Accessible=accessible.IsChecked==true;Engine.Commit("Save vehicle",p=>{p.Vehicles.RemoveAll(x=>x.Id==existing?.Id);p.Vehicles.Add(v);foreach(var b in p.Bookings.Where(b=>!Rules.Finished(b)&&b.DriverId.Length>0&&p.Drivers.Any(d=>d.Id==b.DriverId&&d.VehicleId==v.Id))) if(b.Passengers>v.Seats||(b.Accessible&&!v.Accessible))throw new InvalidOperationException("Vehicle change conflicts with allocated booking "+b.Id);});},"");
 }
 /// <summary>
 /// A new driver defaults to the first vehicle and the first place's coordinates, and Places.First
 /// throws if there are no places. Coordinates are shown in invariant culture, so "51.5" never
 /// appears as "51,5". PositionAt is stamped on every save. After the driver is replaced,
 /// Rules.CannotAssign rechecks each of the driver's unfinished bookings, and any reason it returns
 /// throws with that booking's ID.
 /// </summary>
 void EditDriver(Driver?existing=null){if(Engine.State.Vehicles.Count==0)throw new InvalidOperationException("Add a vehicle first.");var d0=existing??new Driver{Id="D"+(Engine.State.Drivers.Count+1).ToString("00"),VehicleId=Engine.State.Vehicles[0].Id,Latitude=Engine.State.Places.First().Latitude,Longitude=Engine.State.Places.First().Longitude};var d=Store.Clone(d0);var id=Field(d.Id);var name=Field(d.Name);var lat=Field(d.Latitude.ToString(CultureInfo.InvariantCulture));var lon=Field(d.Longitude.ToString(CultureInfo.InvariantCulture));id.IsReadOnly=existing!=null;var vehicles=new ComboBox{ItemsSource=Engine.State.Vehicles,SelectedItem=Engine.State.Vehicles.FirstOrDefault(v=>v.Id==d.VehicleId),MinHeight=33};var duty=new CheckBox{Content="On duty",IsChecked=d.OnDuty};Form("Driver",new (string,UIElement)[]{("Driver ID",id),("Name",name),("Vehicle",vehicles),("Duty",duty),("Latitude (manual position)",lat),("Longitude",lon)},()=>{d.Id=id.Text.Trim();d.Name=name.Text.Trim();d.VehicleId=(vehicles.SelectedItem as Cab)?.Id??"";d.OnDuty=duty.IsChecked==true;d.Latitude=Number(lat,"Latitude");d.Longitude=Number(lon,"Longitude");d.PositionAt=DateTimeOffset.UtcNow;Engine.Commit("Save driver / manual position",p=>{p.Drivers.RemoveAll(x=>x.Id==existing?.Id);p.Drivers.Add(d);foreach(var b in p.Bookings.Where(b=>!Rules.Finished(b)&&b.DriverId==d.Id)){var why=Rules.CannotAssign(p,b,d);if(why!=null)throw new InvalidOperationException(b.Id+": "+why);}});},"Positions are entered by the operator. This draft does not collect GPS from driver phones.");
 }
 // ---------- Website and branding ----------
 UIElement BrandPage(){Heading("Passenger website","One reusable booking website, customised for each taxi firm's brand.",out var panel,out var actions);
  // Opens an external address in the browser; the tooltip explains that it uses a separate
  // workspace from this one.
  actions.Children.Add(B("Open hosted demo",()=>Launch("https://taxi-demo.example/"),"Try the Krystal-hosted site; branding and bookings there belong to your separate browser demonstration workspace."));
  // Starting and stopping use Dispatch with its default rebuild, so the page is redrawn
  // afterwards.
  actions.Children.Add(B("Local preview",OpenWebsite));actions.Children.Add(B("Start local website",()=>Dispatch(StartSite)));actions.Children.Add(B("Stop website",()=>Dispatch(StopSite)));
  // A separate copy of the branding is used while typing. Changes are validated and persisted only when Apply branding is clicked.
  var brandRevision=Engine.State.Revision;var brand=Store.Clone(Engine.State.Brand);var name=Field(brand.Name);var tag=Field(brand.Tagline);var colour=Field(brand.Colour);var phone=Field(brand.Phone);var email=Field(brand.Email);var web=Field(brand.Website);var area=Field(brand.Area);var welcome=Field(brand.Welcome);
  // brandFields must be assigned before the Field(label, control) calls, because they append to
  // it. The logo line reflects the saved logo only until the draft changes.
  welcome.AcceptsReturn=true;welcome.MinHeight=85;welcome.TextWrapping=TextWrapping.Wrap;var fields=brandFields=new StackPanel();Field("Company name",name);Field("Tagline",tag);Field("Brand colour — #RRGGBB",colour);Field("Booking telephone",phone);Field("Email",email);Field("Company website / intended domain",web);Field("Service area",area);Field("Welcome / booking information",welcome);var logoInfo=Text(brand.LogoBase64.Length>0?"Custom logo saved":"No custom logo — company initials will be used",13);fields.Children.Add(logoInfo);fields.Children.Add(B("Choose logo…",ChooseLogo));fields.Children.Add(B("Remove logo",RemoveLogo));fields.Children.Add(B("Apply branding",ApplyBrand,"Validate and save company branding. Open passenger pages update on refresh."));
  // The file size is checked from its metadata before the image is decoded. OnLoad decodes the whole file during EndInit, so the pixel sizes are known next and no stream stays open.
  void ChooseLogo(){var dialog=new Microsoft.Win32.OpenFileDialog{Filter="PNG or JPEG logo|*.png;*.jpg;*.jpeg"};if(dialog.ShowDialog(this)!=true)return;var file=new FileInfo(dialog.FileName);if(file.Length>500_000)throw new InvalidDataException("Choose a logo smaller than 500 KB.");var image=new System.Windows.Media.Imaging.BitmapImage();image.BeginInit();image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;image.UriSource=new Uri(dialog.FileName);image.EndInit();if(image.PixelWidth>4096||image.PixelHeight>4096)throw new InvalidDataException("Logo dimensions must be at most 4096 × 4096.");brandDirty=true;brand.LogoBase64=Convert.ToBase64String(File.ReadAllBytes(dialog.FileName));brand.LogoType=Path.GetExtension(dialog.FileName).Equals(".png",StringComparison.OrdinalIgnoreCase)?"image/png":"image/jpeg";logoInfo.Text=file.Name+" selected — Apply branding to save.";}
  // Only the image data is cleared and LogoType is kept. The change, like a new logo, stays in the
  // draft until Apply branding.
  void RemoveLogo(){brandDirty=true;brand.LogoBase64="";logoInfo.Text="Logo removed from draft — Apply branding to save.";}
  // Every field is trimmed. The commit is tied to the revision read when the page opened, and the draft flag is cleared only after it returns, so a failed commit leaves the draft marked as unapplied.
  void ApplyBrand(){brand.Name=name.Text.Trim();brand.Tagline=tag.Text.Trim();brand.Colour=colour.Text.Trim();brand.Phone=phone.Text.Trim();brand.Email=email.Text.Trim();brand.Website=web.Text.Trim();brand.Area=area.Text.Trim();brand.Welcome=welcome.Text.Trim();Engine.Commit("Company website branding",p=>p.Brand=brand,brandRevision);brandDirty=false;Refresh();Notify("Branding saved. Refresh the passenger website to see the result.");}
  // The form card fills the left column, which gets three fifths of the width against two fifths
  // for the side card.
  var layout=new Grid();layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(3,GridUnitType.Star)});layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(2,GridUnitType.Star)});layout.Children.Add(Card(fields));
  // These side notes are fixed text and do not react to the branding fields.
  var info=new StackPanel();info.Children.Add(Text("A website that feeds your booking desk",21));info.Children.Add(Text("Passengers choose pickup and destination, a date/time, passenger count and any accessibility requirements. Each request receives a reference and a private status link.",13));info.Children.Add(Text("The operator confirms availability and assigns the driver. The passenger can refresh their status without seeing the rest of the fleet or other customers.",13));info.Children.Add(Text("Local demonstration",17));info.Children.Add(Text("The website runs on this computer while Taxi Booking Studio is open. It is not publicly hosted and cannot be used by passengers on other devices. Company domain is descriptive; it does not publish or register a domain.",13));info.Children.Add(Text("Hosted demonstration",17));info.Children.Add(Text("Open hosted demo to try the public Krystal website. Its operator desk lets you change branding and share a passenger link with a phone. Download its .taxibook project under Desktop & sharing, then use Company > Open project / restore backup here. Browser and desktop workspaces do not synchronise automatically.",13));
  // The closing heading and text list services that are outside this page.
  info.Children.Add(Text("Next service stages",17));info.Children.Add(Text("Commercial operator accounts, native mobile apps, background driver GPS, payment processing and messages need separate implementation and qualification.",13));
  // The explanatory card is placed in the narrower right-hand column.
  var side=Card(info);Grid.SetColumn(side,1);layout.Children.Add(side);
  // The ScrollViewer keeps the long form reachable when the window is short.
  panel.Children.Add(new ScrollViewer{Content=layout,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});return panel;
 }
 /// <summary>
 /// Replaced on each BrandPage build; the Field(label, control) helper always appends to the
 /// current instance.
 /// </summary>
 StackPanel brandFields=new();
 /// <summary>
 /// Adds a labelled field to the branding form; typing in it marks the draft unapplied.
 /// </summary>
 void Field(string label,TextBox control){brandFields.Children.Add(Text(label,12));control.Margin=new Thickness(0,0,0,12);control.TextChanged+=(_,_)=>brandDirty=true;brandFields.Children.Add(control);}
 /// <summary>
 /// The host is created once and reused on later starts.
 /// </summary>
 void StartSite(){Host??=new WebHost(this);Host.Start();Notify("Local passenger site: "+Host.Url);}
 /// <summary>
 /// Setting Host to null after Dispose makes the next start create a fresh WebHost instead of
 /// reusing the disposed one.
 /// </summary>
 void StopSite(){Host?.Dispose();Host=null;Notify("Local website stopped. Saved bookings retained.");}
 /// <summary>
 /// Runs the action, then rebuilds the page when asked. An exception reaches the caller, so a Form shows it in its error line.
 /// </summary>
 void Dispatch(Action action,bool refresh=true){action();if(refresh)Refresh();}
 /// <summary>
 /// Straight-line km from the driver's entered position to the pickup; 0 without a pickup pin.
 /// </summary>
 static double Dist(Booking b,Driver d)=>b.PickupLat.HasValue?Rules.Distance(d.Latitude,d.Longitude,b.PickupLat.Value,b.PickupLon!.Value):0;
}
