/*
 * Validates a taxi booking workspace and its bookings, and wraps the workspace in an engine that
 * saves each change, keeps bounded undo and redo, and checks revisions. Rules holds the allowed
 * statuses and payment methods, field and pin checks, whole-workspace validation, and the booking
 * operations: add, assign, status moves and fare quotes. Engine.Commit clones State, runs the edit
 * on the clone, bumps Revision, logs the action, validates, writes to Path, and only then swaps
 * State and raises Changed, so a throw before the swap leaves State and both stacks as they were.
 * Receive is the idempotent entry for website requests.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace TaxiBooking;

public static class Rules
{
    /// <summary>
    /// ValidateBooking accepts only these exact, case-sensitive strings; the allowed moves between
    /// them are set in Status, not by this array's order.
    /// </summary>
    public static readonly string[] States = ["Requested","Confirmed","Assigned","On the way","Arrived","On board","Completed","Cancelled"];
    public static readonly string[] Payments = ["Cash","Card externally","Account"];
    /// <summary>
    /// Finished bookings are skipped by Validate's overlap check and cannot be cancelled again.
    /// </summary>
    public static bool Finished(Booking b) => b.Status is "Completed" or "Cancelled";

    public static double Distance(double lat1,double lon1,double lat2,double lon2) => RouteDispatch.Maps.Distance(lat1,lon1,lat2,lon2);

    /// <summary>
    /// Null always fails, even when the field is optional; optional only lets empty or whitespace
    /// pass. Tab, CR and LF are allowed so multi-line notes pass, and the length counts UTF-16
    /// chars.
    /// </summary>
    public static void Text(string value,string field,int max,bool required=true)
    {
        if (value is null || (required && string.IsNullOrWhiteSpace(value)) || value.Length > max ||
            value.Any(ch => char.IsControl(ch) && ch is not '\n' and not '\r' and not '\t'))
            throw new InvalidDataException($"{field}: {(required?"enter text, ":"")}maximum {max} characters; no control characters.");
    }

    /// <summary>
    /// Both blank passes, but one blank fails: latitude 51.5 with no longitude throws. NaN and
    /// infinity fail the IsFinite test.
    /// </summary>
    public static void Coordinate(double? lat,double? lon,string label)
    {
        if (lat.HasValue != lon.HasValue || (lat is {} enteredLat && (!double.IsFinite(enteredLat) || enteredLat is < -90 or > 90)) ||
            (lon is {} enteredLon && (!double.IsFinite(enteredLon) || enteredLon is < -180 or > 180)))
            throw new InvalidDataException(label + ": enter both valid latitude and longitude, or leave both blank.");
    }

    /// <summary>
    /// Checks one booking alone; driver existence, unique IDs and overlaps across bookings are
    /// checked in Validate.
    /// </summary>
    public static void ValidateBooking(Booking b)
    {
        Text(b.Id,"Booking ID",80); Text(b.Customer,"Passenger name",120); Text(b.Phone,"Telephone",80);
        Text(b.Pickup,"Pickup",300); Text(b.Destination,"Destination",300);
        Text(b.Notes,"Notes",2000,false); Text(b.Attention,"Attention",2000,false); Text(b.Account,"Account",120,false);
        Text(b.Source,"Source",40); Text(b.RequestKey,"Request identity",100,false);
        if (!States.Contains(b.Status)) throw new InvalidDataException("Unknown booking status.");
        if (!Payments.Contains(b.Payment)) throw new InvalidDataException("Unknown payment method.");
        if (b.Passengers is < 1 or > 16 || b.Fare is < 0 or > 100000m || b.DurationMinutes is < 5 or > 1440 ||
            b.PickupAt.Year is < 2020 or > 2100)
            throw new InvalidDataException("Check passenger count (1–16), fare (£0–100,000), duration (5–1,440 minutes) and pickup date.");
        if (b.Payment == "Account" && string.IsNullOrWhiteSpace(b.Account)) throw new InvalidDataException("Enter the account customer's name.");
        Coordinate(b.PickupLat,b.PickupLon,"Pickup pin"); Coordinate(b.DropLat,b.DropLon,"Destination pin");
        // Assigned through Completed need a driver; Requested, Confirmed and Cancelled may have
        // none.
        if (b.Status is "Assigned" or "On the way" or "Arrived" or "On board" or "Completed" && b.DriverId.Length == 0)
            throw new InvalidDataException("This status needs an assigned driver.");
    }

    public static void Validate(Workspace p)
    {
        // The format and product gate runs first, so a foreign file fails before any field check.
        if (p.Format != 2 || p.Product != "taxi-booking-studio")
            throw new InvalidDataException("Unsupported taxi project format/product. Current work has been retained.");
        Text(p.Id,"Project identity",80); Text(p.Name,"Project name",160);
        if (p.Revision < 0 || p.Bookings.Count>5000 || p.Drivers.Count>500 || p.Vehicles.Count>500 || p.Places.Count>1000 || p.History.Count>20000)
            throw new InvalidDataException("First-draft project capacity exceeded.");
        CompanyBrand b=p.Brand; Text(b.Name,"Company name",100); Text(b.Tagline,"Tagline",160,false);
        Text(b.Welcome,"Welcome text",1200,false); Text(b.Phone,"Company phone",80,false); Text(b.Email,"Company email",160,false);
        Text(b.Website,"Company website",200,false); Text(b.Area,"Service area",200);
        // The colour must be # plus exactly six hex digits, such as #1A2B3C.
        if (System.Text.RegularExpressions.Regex.IsMatch(b.Colour,"^#[0-9a-fA-F]{6}$") == false || b.BaseFare<0 || b.PerMile<0 || b.MinimumFare<0 || b.WaitingPerMinute<0 || new[]{b.BaseFare,b.PerMile,b.MinimumFare,b.WaitingPerMinute}.Any(x=>x>10000)) throw new InvalidDataException("Use a #RRGGBB brand colour and non-negative tariff amounts up to £10,000.");
        if (b.LogoBase64.Length>700_000 || b.LogoType is not ("image/png" or "image/jpeg")) throw new InvalidDataException("Logo must be a small PNG or JPEG.");
        // Unique ignores case, so "tx-00001" and "TX-00001" collide; blank request keys are
        // filtered out before the check, so any number of bookings may lack one.
        Unique(p.Bookings.Select(x=>x.Id),"booking"); Unique(p.Drivers.Select(x=>x.Id),"driver"); Unique(p.Vehicles.Select(x=>x.Id),"vehicle");
        Unique(p.Places.Select(x=>x.Id),"saved place"); Unique(p.Bookings.Where(x=>x.RequestKey.Length>0).Select(x=>x.RequestKey),"request"); Unique(p.Bookings.Select(x=>x.TrackingToken),"tracking token");
        foreach(var v in p.Vehicles)
        {
            Text(v.Id,"Vehicle ID",40); Text(v.Registration,"Registration",30); Text(v.Description,"Vehicle",120,false);
            if(v.Seats is <1 or >16) throw new InvalidDataException("Vehicle seats: 1–16.");
        }
        // Sets are built once so each driver's vehicle and each booking's driver are found by hash
        // lookup.
        var vehicleIds=p.Vehicles.Select(v=>v.Id).ToHashSet(); var driverIds=p.Drivers.Select(d=>d.Id).ToHashSet();
        foreach(var v in p.Vehicles) foreach(var window in v.Unavailable) DowntimeOperations.Validate(window);
        foreach(var d in p.Drivers)
        {
            foreach(var window in d.Unavailable) DowntimeOperations.Validate(window);
            Text(d.Id,"Driver ID",40); Text(d.Name,"Driver name",100);
            if (!vehicleIds.Contains(d.VehicleId)) throw new InvalidDataException("Choose an existing vehicle for "+d.Name);
            Coordinate(d.Latitude,d.Longitude,"Driver position");
        }
        // Several drivers may share a vehicle as long as at most one of them is on duty.
        if (p.Drivers.GroupBy(d=>d.VehicleId).Any(g=>g.Count(d=>d.OnDuty)>1)) throw new InvalidDataException("A vehicle cannot have two on-duty drivers.");
        foreach(var pl in p.Places) { Text(pl.Name,"Place name",150); Coordinate(pl.Latitude,pl.Longitude,"Saved place"); }
        foreach(var booking in p.Bookings){ ValidateBooking(booking); if(booking.DriverId.Length>0 && !driverIds.Contains(booking.DriverId)) throw new InvalidDataException("Unknown booking driver.");}
        // Bookings of each driver are sorted by pickup, and each is compared only with the one
        // before; a booking starting at 10:45 after one at 10:00 lasting 60 minutes throws, since
        // 10:45 is before 11:00.
        foreach(var g in p.Bookings.Where(x=>x.DriverId.Length>0 && !Finished(x)).GroupBy(x=>x.DriverId))
        {
            Booking? last=null;
            foreach(var booking in g.OrderBy(x=>x.PickupAt)) { if(last!=null && Overlap(last,booking)) throw new InvalidDataException("Overlapping bookings for "+g.Key+". Review the duration or allocation."); last=booking; }
        }
    }
    static void Unique(IEnumerable<string> items,string label) { var a=items.ToArray(); if(a.Any(string.IsNullOrWhiteSpace)||a.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=a.Length) throw new InvalidDataException("Missing or duplicate "+label+" identity."); }
    /// <summary>
    /// Intervals are half-open: a 30-minute job at 10:00 and one at 10:30 do not overlap, because
    /// 10:30 &lt; 10:30 is false.
    /// </summary>
    public static bool Overlap(Booking a,Booking b)=>a.PickupAt<b.PickupAt.AddMinutes(b.DurationMinutes) && b.PickupAt<a.PickupAt.AddMinutes(a.DurationMinutes);
    /// <summary>
    /// Null means the driver may take the booking; otherwise the string is the reason, which Assign
    /// throws as its message.
    /// </summary>
    public static string? CannotAssign(Workspace p,Booking b,Driver d) => new DispatchIndex(p,b.Id).Check(b,d.Id);

    public static Booking Add(Workspace p,Booking b)
    {
        // A known request key returns the stored booking unchanged; the incoming one is neither
        // validated nor added.
        if(b.RequestKey.Length>0){ var existing=p.Bookings.FirstOrDefault(x=>x.RequestKey==b.RequestKey); if(existing is not null) return existing; }
        b=Store.Clone(b);
        // Strips "TX-", counts non-numeric IDs as 0 and adds one to the maximum: TX-00007 and
        // TX-00012 give TX-00013, and no bookings give TX-00001.
        if(b.Id.Length==0) b.Id="TX-"+(p.Bookings.Select(x=>int.TryParse(x.Id.Replace("TX-",""),out var n)?n:0).DefaultIfEmpty(0).Max()+1).ToString("00000");
        // Created and TrackingToken are always overwritten, so caller values are ignored; the
        // token is 32 hex characters without dashes.
        b.Created=DateTimeOffset.UtcNow; b.TrackingToken=Guid.NewGuid().ToString("N"); ValidateBooking(b);
        // This match is exact; case-only variants are caught later by Validate's case-insensitive
        // Unique when the add runs inside Commit.
        if(p.Bookings.Any(x=>x.Id==b.Id)) throw new InvalidDataException("That booking ID already exists.");
        p.Bookings.Add(b); return b;
    }
    public static void Assign(Workspace p,string id,string driver)
    {
        // Single throws when the ID is missing; an Assigned booking can be moved to another driver
        // until it starts.
        var b=p.Bookings.Single(x=>x.Id==id); if(b.Status is not ("Confirmed" or "Assigned")) throw new InvalidOperationException("Confirm the booking before allocation; started jobs cannot be reassigned.");
        var d=p.Drivers.Single(x=>x.Id==driver);
        var dispatchIndex=new DispatchIndex(p,b.Id);
        if(dispatchIndex.Check(b,d.Id) is { } ruleViolation) throw new InvalidOperationException(ruleViolation);
        b.DriverId=d.Id; b.Status="Assigned";
    }
    public static void Status(Workspace p,string id,string target)
    {
        var b=p.Bookings.Single(x=>x.Id==id);
        // Cancelling works from any unfinished status except On board; otherwise only one step
        // forward is allowed: Requested to Confirmed, then Assigned, On the way, Arrived, On
        // board, Completed. Confirmed moves on only through Assign.
        bool ok=target=="Cancelled" && !Finished(b) && b.Status!="On board" || b.Status switch{"Requested"=>target=="Confirmed","Confirmed"=>false,
            "Assigned"=>target=="On the way","On the way"=>target=="Arrived","Arrived"=>target=="On board","On board"=>target=="Completed",_=>false};
        if(!ok) throw new InvalidOperationException("Cannot move "+b.Status+" to "+target+". Follow the journey stages; on-board cancellations require manual incident handling outside this draft.");
        // Dispatch rules are checked again for the three in-progress stages; Completed and
        // Cancelled skip the check.
        if(target is "On the way" or "Arrived" or "On board") { var violation=new DispatchIndex(p,b.Id).Check(b,b.DriverId); if(violation is not null) throw new InvalidOperationException("Journey cannot advance: "+violation); }
        b.Status=target;
    }
    /// <summary>
    /// Kilometres become miles by dividing by 1.609344: base 3, 2 per mile, 8.04672 km is 5 miles,
    /// giving 13.00; 4 waiting minutes at 0.50 give 15.00. The minimum fare wins when higher, and
    /// midpoints round away from zero.
    /// </summary>
    public static decimal Quote(CompanyBrand b,double roadKm,int waiting=0)=>Math.Round(Math.Max(b.MinimumFare,b.BaseFare+(decimal)(roadKm/1.609344)*b.PerMile+waiting*b.WaitingPerMinute),2,MidpointRounding.AwayFromZero);
}
/// <summary>Bounded undo, saving on every change, and optimistic concurrency gate.</summary>
public sealed class Engine
{
    public Workspace State { get; private set; }
    public string Path { get; }
    public event Action? Changed;
    public bool CanUndo => undo.Count>0; public bool CanRedo => redo.Count>0;
    /// <summary>Every accepted change is written before it shows, so nothing is ever left unsaved.</summary>
    public bool UnsavedChanges => false;
    public void Save() => Store.Write(Path,State);
    /// <summary>
    /// Read on each Commit, so it can change while running; the default equals Validate's
    /// 5,000-booking cap.
    /// </summary>
    public Func<int> BookingLimit { get; set; } = () => 5000;
    private readonly Stack<Workspace> undo=new(), redo=new();
    /// <summary>
    /// An invalid initial workspace throws here, so no Engine is created.
    /// </summary>
    public Engine(string path,Workspace initial){Path=path;State=Store.Clone(initial);Rules.Validate(State);}
    public void Commit(string action,Action<Workspace> edit,int? expected=null,bool external=false)
    {
        // Optimistic check: a caller who read revision 7 while State is at 8 is refused; null
        // skips it.
        if(expected is {} e && e!=State.Revision) throw new InvalidOperationException("Stale revision. Read the current project and review your edit again.");
        // The edit runs on a clone, so a throw inside it leaves State untouched.
        var next=Store.Clone(State); edit(next);
        // Only growth beyond the current limit is refused; existing bookings stay usable.
        if(next.Bookings.Count>State.Bookings.Count && next.Bookings.Count>BookingLimit()) throw new InvalidOperationException("Reduced mode allows 100 bookings per workspace. Existing work remains available; start a trial or check Registration & trials for higher capacity.");
        // Validation runs after the log entry and trim, so the 20,000-entry cap counts the new
        // entry; the file is written before State is swapped.
        next.Revision=State.Revision+1; next.History.Add(new(){Action=action,Detail="Revision "+next.Revision}); TrimLog(next); Rules.Validate(next); Store.Write(Path,next);
        // External commits clear both stacks, so undo cannot roll back past an incoming request.
        if(external) {undo.Clear();redo.Clear();} else {undo.Push(State);Trim(undo);redo.Clear();}
        State=next; Changed?.Invoke();
    }
    static void Trim(Stack<Workspace> history)
    {
        // A Stack enumerates newest first; Take keeps the newest 20 and Reverse restores push
        // order, leaving the newest on top.
        if(history.Count<=20) return;
        var kept=history.Take(20).Reverse().ToArray(); history.Clear();
        foreach(var item in kept) history.Push(item);
    }
    /// <summary>The log keeps its newest 20,000 entries, the most Rules.Validate accepts.</summary>
    static void TrimLog(Workspace p) { if(p.History.Count>20000) p.History.RemoveRange(0,p.History.Count-20000); }
    public void Undo(){ if(!CanUndo) throw new InvalidOperationException("Nothing to undo. Incoming website bookings and project changes establish a new history boundary."); Restore(undo,redo,"Undo"); }
    public void Redo(){ if(!CanRedo) throw new InvalidOperationException("Nothing to redo."); Restore(redo,undo,"Redo"); }
    void Restore(Stack<Workspace> source,Stack<Workspace> target,string action)
    {
        // Restores the snapshot's content, but Revision keeps rising and the log comes from the
        // current State, so undo itself is recorded and is never erased.
        var next=Store.Clone(source.Peek()); next.Revision=State.Revision+1; next.History=Store.Clone(State.History); next.History.Add(new(){Action=action,Detail="Revision "+next.Revision}); TrimLog(next);
        // The pop happens only after the write succeeds, so a failed write leaves both stacks as
        // they were.
        Store.Write(Path,next); source.Pop(); target.Push(State); Trim(target); State=next; Changed?.Invoke();
    }
    /// <summary>
    /// The revision keeps rising, so edits based on an earlier read fail their revision check; both
    /// stacks are cleared.
    /// </summary>
    public void Replace(Workspace p){var next=Store.Clone(p);next.Revision=State.Revision+1;Store.Write(Path,next);State=next;undo.Clear();redo.Clear();Changed?.Invoke();}
    public Booking Receive(Booking request)
    {
        if(string.IsNullOrWhiteSpace(request.RequestKey)) throw new InvalidDataException("Booking request identity is required.");
        // The request key defines idempotency; the fingerprint rejects a reused key with different details.
        string fingerprint=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new {request.Customer,request.Phone,request.Pickup,request.Destination,request.PickupAt,request.Passengers,request.Accessible,request.Notes,request.PickupLat,request.PickupLon,request.DropLat,request.DropLon}))));
        var existing=State.Bookings.FirstOrDefault(b=>b.RequestKey==request.RequestKey);
        if(existing is not null){
            if(existing.RequestFingerprint!=fingerprint) throw new InvalidOperationException("This request identity was already used for different details. Refresh the page before starting another booking.");
            return existing;
        }
        request.RequestFingerprint=fingerprint;
        // Commit returns nothing, so the lambda captures the new ID, which is then looked up in
        // the State that Commit swapped in.
        string id="";
        Commit("Website request received",p=>id=Rules.Add(p,request).Id,null,external:true);
        return State.Bookings.Single(b=>b.Id==id);
    }
}
