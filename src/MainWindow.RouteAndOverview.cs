/*
 * Main-window logic for the map, dispatch and overview pages: it fetches map tiles, finds a
 * postcode, places booking pins and saved places, works out road routes and builds the day's
 * dashboard. Reads come from Engine.State and every change goes through Engine.Commit. A road fare
 * is applied in two steps. CalculateRoute stores a routePreview that records the booking id and
 * state revision. ApplyQuote commits it only while both still match. Tile loads carry a draw
 * generation, so tiles from an older draw never replace those of a newer one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RouteDispatch;
using SharedDesktop;
namespace TaxiBooking;

public sealed partial class MainWindow:Window{
/// <summary>
/// Tiles download at most three at a time through the semaphore. Each result is used only if its
/// generation still equals drawGeneration, so a redraw started meanwhile wins. Online PNG tiles are
/// decoded, frozen and cached by "street/z/x/y". Once the cache holds more than 200 entries it is
/// cleared completely before the new tile is added. Offline vector tiles are rendered and returned
/// before that cache step. Cancellation ends silently. Other failures show a message only for the
/// current draw, and existing pins are left as they are.
/// </summary>
async Task LoadTiles(List<(Image Image,int X,int Y,int Z)> slots,int generation,CancellationToken token){bool offline=mapBackground.StartsWith("Offline");try{if(offline){using var routing=new OfflineRouting();await routing.Ensure(OfflineInstallation.Read(),token);}using var gate=new SemaphoreSlim(3);await Task.WhenAll(slots.Select(async slot=>{await gate.WaitAsync(token);try{token.ThrowIfCancellationRequested();string key=(offline?"offline":"street")+$"/{slot.Z}/{slot.X}/{slot.Y}";if(imageCache.TryGetValue(key,out var cached)){if(generation==drawGeneration)slot.Image.Source=cached;return;}var bytes=await tiles.GetByteArrayAsync(offline?$"http://127.0.0.1:18989/mvt/{slot.Z}/{slot.X}/{slot.Y}.mvt":"https://tile.openstreetmap.org/"+$"{slot.Z}/{slot.X}/{slot.Y}.png",token);if(generation!=drawGeneration)return;if(offline){slot.Image.Source=OfflineMap.Render(bytes,slot.Z);return;}using var stream=new MemoryStream(bytes);var bitmap=new System.Windows.Media.Imaging.BitmapImage();bitmap.BeginInit();bitmap.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();if(imageCache.Count>200)imageCache.Clear();imageCache[key]=bitmap;slot.Image.Source=bitmap;}finally{gate.Release();}}));}catch(OperationCanceledException){}catch(Exception exception){if(generation==drawGeneration&&mapInfo!=null)mapInfo.Text="Map background unavailable: "+exception.Message+". Bookings and pins are retained. Choose Pins only, or check the offline installation.";}}
/// <summary>
/// Whitespace is removed before the shape check, so "SW1A 1AA" becomes "SW1A1AA" and matches as two
/// letters, a digit, an optional letter or digit, a digit and two letters. Only that postcode goes
/// to postcodes.io. The returned latitude and longitude become foundLocation, and the map recentres
/// there at zoom 16. Every error, including a bad format or a missing JSON property, is reported
/// through Notify rather than thrown.
/// </summary>
async Task FindPostcode(string code){try{code=new string(code.Where(c=>!char.IsWhiteSpace(c)).ToArray());if(!System.Text.RegularExpressions.Regex.IsMatch(code,"^[A-Za-z]{1,2}[0-9][A-Za-z0-9]?[0-9][A-Za-z]{2}$"))throw new InvalidOperationException("Enter a full UK postcode.");Notify("Finding postcode centre — only the postcode is sent online…");using var response=await tiles.GetAsync("https://api.postcodes.io/postcodes/"+Uri.EscapeDataString(code));response.EnsureSuccessStatusCode();using var document=System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());var result=document.RootElement.GetProperty("result");foundLocation=new Node{Latitude=result.GetProperty("latitude").GetDouble(),Longitude=result.GetProperty("longitude").GetDouble()};centre=World(foundLocation.Latitude,foundLocation.Longitude);zoom=16;DrawMap();Notify(code.ToUpperInvariant()+" postcode centre located. Review the entrance, then right-click to place the selected booking pin.");}catch(Exception exception){Notify("Postcode not located: "+exception.Message);}}
/// <summary>
/// Pins can change only while the booking is Requested or Confirmed, and nothing is saved unless
/// the user answers Yes. Inside the commit the booking is found again by id in the new state, and
/// Single throws if that id is missing or repeated.
/// </summary>
void SetPin(bool pickup,Node point){var booking=Selected();if(booking.Status is not "Requested" and not "Confirmed")throw new InvalidOperationException("Set locations before allocating the driver.");if(ReviewInteraction.Show(this,$"Set {booking.Id} {(pickup?"pickup":"destination")} pin to {point.Latitude:F6}, {point.Longitude:F6}?\nAddress text will remain unchanged; verify that the pin matches the address and accessible entrance.","Confirm map pin",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;Engine.Commit("Set "+(pickup?"pickup":"destination")+" pin",p=>{var b=p.Bookings.Single(x=>x.Id==booking.Id);if(pickup){b.PickupLat=point.Latitude;b.PickupLon=point.Longitude;}else{b.DropLat=point.Latitude;b.DropLon=point.Longitude;}});}
/// <summary>
/// The commit runs only when the form is submitted. It reads the field text at that point, trims it
/// and gives the place a 32-character hex GUID as its id.
/// </summary>
void SavePlace(Node point){var name=Field("");Form("Save place",[("Place name",name)],()=>Engine.Commit("Save place",p=>p.Places.Add(new Place{Id=Guid.NewGuid().ToString("N"),Name=name.Text.Trim(),Latitude=point.Latitude,Longitude=point.Longitude})),"Saved places are available to the office and passenger website. Confirm the public pickup point before saving.");}
/// <summary>
/// The method returns early while the route text box does not exist yet. An empty DriverId is shown
/// as "unallocated". The closing hint checks only the two latitudes to decide whether both pins are
/// set.
/// </summary>
void ShowBookingDetail(){if(routeText==null)return;var b=Engine.State.Bookings.FirstOrDefault(x=>x.Id==SelectedId);routeText.Text=b==null?"Select a booking to inspect its journey.":$"{b.Id} · {b.When} · {b.Status}\n{b.Customer} · {b.Phone}\n{b.Pickup} → {b.Destination}\n{b.Needs} · entered fare {b.FareText}\nDriver: {(b.DriverId.Length==0?"unallocated":b.DriverId)} · {b.DurationMinutes}-minute allocation block\n{b.Notes}\n\n"+(!b.PickupLat.HasValue||!b.DropLat.HasValue?"Locate both ends: right-click the map to set pickup/destination pins, or edit the booking and choose known locations.":"Calculate Road route & fare to review driving distance and an indicative quote.");}
/// <summary>
/// This async void entry point is meant for UI events. It catches anything CalculateRoute throws,
/// including its own precondition errors, and shows it to the user instead of letting it escape the
/// handler.
/// </summary>
async void StartRoute(){try{await CalculateRoute();}catch(Exception exception){Notify(exception.Message);ReviewInteraction.Show(this,exception.Message,"Route needs attention");}}
/// <summary>
/// The routing flag drops repeat calls while a route is running. The booking is cloned and the
/// revision captured before any await. After routing, a change to the state, the selection or the
/// page throws instead of keeping a stale result. Kilometres are shown as miles, so 16.09344 km
/// reads "10.0 miles". The finally block always clears the flag, hides progress and disposes the
/// token source. Under UiTesting, errors are rethrown after the notice.
/// </summary>
internal async Task CalculateRoute(){if(routing)return;var selected=Store.Clone(Selected());if(!selected.PickupLat.HasValue||!selected.DropLat.HasValue)throw new InvalidOperationException("Set both pickup and destination pins first.");int revision=Engine.State.Revision;routing=true;routeWork=new();if(routeProgress!=null)routeProgress.Visibility=Visibility.Visible;Notify("Calculating actual road route — starting/checking installed UK engine…");try{using var router=new OfflineRouting();await router.Ensure(OfflineInstallation.Read(),routeWork.Token);var leg=await router.Route(new Node{Latitude=selected.PickupLat!.Value,Longitude=selected.PickupLon!.Value},new Node{Latitude=selected.DropLat!.Value,Longitude=selected.DropLon!.Value},"car",null,true,routeWork.Token);if(Engine.State.Revision!=revision||SelectedId!=selected.Id||PageName!="Dispatch & map")throw new InvalidOperationException("Inputs changed. Calculate this journey again.");var fare=Rules.Quote(Engine.State.Brand,leg.Km,0);routePreview=new RoutePreview(selected.Id,revision,leg,fare);if(routeText!=null)routeText.Text=$"{selected.Id} · road route\n{leg.Km/1.609344:0.0} miles · {leg.Minutes:0} driving minutes\nIndicative fare: {Money(fare)}\nNo live traffic, waiting, airport fees or guaranteed arrival.\nReview road access; the car graph does not establish taxi-only access rights.\n\n{leg.Directions}";DrawMap();Notify("Road route calculated. Review it before applying the fare. Existing fare and allocation are unchanged.");}catch(OperationCanceledException){Notify("Road route cancelled. Saved bookings retained.");}catch(Exception exception){Notify("Road route unavailable: "+exception.Message);if(UiTesting)throw;ReviewInteraction.Show(this,exception.Message,"Route needs attention");}finally{routing=false;if(routeProgress!=null)routeProgress.Visibility=Visibility.Collapsed;routeWork?.Dispose();routeWork=null;}}
/// <summary>
/// The preview must match the selected booking and the current revision, and that revision is also
/// passed to Commit. The allocation block is the driving minutes rounded up plus 15, clamped to
/// 5–1440. For example, 22.3 minutes gives 23 + 15 = 38.
/// </summary>
void ApplyQuote(){var preview=routePreview??throw new InvalidOperationException("Calculate and review a road route first.");if(preview.BookingId!=SelectedId||preview.Revision!=Engine.State.Revision)throw new InvalidOperationException("Route quote is stale. Calculate again.");if(Selected().Status is not "Requested" and not "Confirmed")throw new InvalidOperationException("Apply a quote before assigning the driver.");Engine.Commit("Apply road-distance fare",p=>{var b=p.Bookings.Single(x=>x.Id==preview.BookingId);b.Fare=preview.Fare;b.DurationMinutes=Math.Clamp((int)Math.Ceiling(preview.Leg.Minutes)+15,5,24*60);},preview.Revision);Notify("Reviewed fare applied, with driving time plus 15 minutes as the allocation block. Check repositioning and turnaround separately.");}
/// <summary>
/// Selected throws when SelectedId matches no booking. DayJobs keeps bookings whose pickup date
/// equals selectedDay and orders them by time, with id breaking ties.
/// </summary>
Booking Selected()=>Engine.State.Bookings.FirstOrDefault(x=>x.Id==SelectedId)??throw new InvalidOperationException("Select a booking first.");IEnumerable<Booking>DayJobs=>Engine.State.Bookings.Where(x=>x.PickupAt.Date==selectedDay.Date).OrderBy(x=>x.PickupAt).ThenBy(x=>x.Id);
/// <summary>
/// The page is rebuilt from current state each time. Clearing the date picker falls back to today
/// before Refresh. The eight metric cards fill two rows of the four-column grid. Booked fares leave
/// out Cancelled jobs, and Recorded paid needs both Completed and Paid. Next journeys shows the
/// first six unfinished jobs in DayJobs order. Each foreach pass has its own b, so every Open
/// button selects its own booking. The guide card sits in the narrower 2-star column.
/// </summary>
UIElement Overview(){Heading("Overview","A clear view of today's work, incoming requests and your fleet.",out var page,out var header);header.Children.Add(B("New booking",delegate{Navigate("Bookings");} ,"Enter a telephone booking and retain pickup, passengers, fare and notes."));header.Children.Add(B("Open passenger website",OpenWebsite));header.Children.Add(B("Dispatch & map",delegate{Navigate("Dispatch & map");})); header.Children.Add(B("Save backup…",SaveAs));var date=new DatePicker{SelectedDate=selectedDay,Width=145,Margin=new(0,0,0,8),ToolTip="Choose the date shown in the overview, bookings and map."};date.SelectedDateChanged+=delegate{selectedDay=date.SelectedDate??DateTime.Today;Refresh();};header.Children.Add(date);StackPanel left=new();page.Children.Add(new ScrollViewer{Content=left,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});StackPanel body=new();body.Children.Add(Text(Engine.State.Demonstration?"Your taxi business, ready to demonstrate":"Your local booking workspace",17));body.Children.Add(Text("Passenger requests, office bookings and driver allocation share one saved workspace. Driver locations and journey updates are entered manually in this first draft.",13));body.Children.Add(B("Customise company branding",delegate{Navigate("Passenger website");}));left.Children.Add(new Border{Background=Colour("#E1F1EE"),BorderBrush=Colour("#B8DDD5"),BorderThickness=new(1),CornerRadius=new(7),Padding=new(16),Margin=new(0,0,0,18),Child=body});var cards=new UniformGrid{Columns=4};void Metric(string title,string value,string note){StackPanel metric=new();metric.Children.Add(Text(title,13));metric.Children.Add(Text(value,24));metric.Children.Add(Text(note,12));cards.Children.Add(Card(metric));}var jobs=DayJobs.ToArray();Metric("Bookings",jobs.Length.ToString(),selectedDay.ToString("dddd, dd MMM yyyy"));Metric("Awaiting confirmation",jobs.Count(b=>b.Status=="Requested").ToString(),"Website and telephone requests");Metric("Need a driver",jobs.Count(b=>b.Status=="Confirmed").ToString(),"Confirmed, ready to allocate");Metric("Drivers on duty",Engine.State.Drivers.Count(d=>d.OnDuty).ToString(),"Manual duty status");Metric("Journeys completed",jobs.Count(b=>b.Status=="Completed").ToString(),"Completed through journey stages");Metric("Booked fares",Money(jobs.Where(b=>b.Status!="Cancelled").Sum(b=>b.Fare)),"Entered fares; includes uncompleted work");Metric("Completed fares",Money(jobs.Where(b=>b.Status=="Completed").Sum(b=>b.Fare)),"Completed journeys only");Metric("Recorded paid",Money(jobs.Where(b=>b.Status=="Completed"&&b.Paid).Sum(b=>b.Fare)),"Manual receipt record; no card processing");left.Children.Add(cards);Grid journeysAndGuide=new();journeysAndGuide.ColumnDefinitions.Add(new(){Width=new(3,GridUnitType.Star)});journeysAndGuide.ColumnDefinitions.Add(new(){Width=new(2,GridUnitType.Star)});StackPanel schedule=new();schedule.Children.Add(Text("Next journeys",20));foreach(var b in jobs.Where(x=>!Rules.Finished(x)).Take(6)){DockPanel row=new();row.Children.Add(Text($"{b.PickupAt:HH:mm}   {b.Customer}\n{b.Pickup} → {b.Destination}\n{b.Status}",13));Button edit=B("Open",delegate{SelectedId=b.Id;Navigate("Bookings");});DockPanel.SetDock(edit,Dock.Right);row.Children.Insert(0,edit);schedule.Children.Add(row);}journeysAndGuide.Children.Add(Card(schedule));StackPanel guide=new();guide.Children.Add(Text("Demonstrate a complete booking",20));guide.Children.Add(Text("1. Open the branded passenger website.\n2. Submit a sample journey request.\n3. Confirm it in Bookings.\n4. Allocate a suitable driver in Dispatch.\n5. Record the actual journey stages.",13));guide.Children.Add(B("Try passenger booking",OpenWebsite));guide.Children.Add(Text("Requests are not confirmed taxis. Public hosting, driver-phone GPS and app-store apps are later stages.",12));var guideCard=Card(guide);Grid.SetColumn(guideCard,1);journeysAndGuide.Children.Add(guideCard);left.Children.Add(journeysAndGuide);return page;}
/// <summary>
/// The en-GB culture is fixed so amounts read the same on any machine, for example 12.5 becomes
/// "£12.50".
/// </summary>
static string Money(decimal amount)=>amount.ToString("C",CultureInfo.GetCultureInfo("en-GB"));
}
