/*
 * Schedules taxi jobs against per-driver calendars and exercises that scheduling end to end.
 * ResourceCalendar keeps one driver's jobs sorted by start minute and admits a new job only if it
 * passes duty, seat, accessibility and downtime tests, clears its two neighbouring jobs and leaves
 * enough travel time between them. DispatchIndex builds one such calendar per driver from a
 * Workspace, turning bookings into minute-based slots. DowntimeOperations records a driver or
 * vehicle outage and releases or flags the bookings it touches, while SchedulingChecks.Run drives
 * these and other subsystems through pass/fail checks and writes the results as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TaxiBooking;

/// <summary>
/// One driver and vehicle pair with its committed jobs, kept sorted by Start so that only the jobs
/// just before and just after a new one need checking.
/// </summary>
public sealed class ResourceCalendar
{
    public string DriverId { get; init; } = "";
    public string VehicleId { get; init; } = "";
    public int Seats { get; init; } = 4;
    public bool Accessible { get; init; }
    public bool OnDuty { get; init; } = true;
    public bool VehicleAvailable { get; init; } = true;
    public DispatchPoint Position { get; init; }
    /// <summary>
    /// Gives the minutes needed to drive between two pins, and is used for both gap checks in
    /// Check.
    /// </summary>
    public Func<DispatchPoint, DispatchPoint, double> Travel { get; init; } = DispatchIndex.EstimatedTravel;
    /// <summary>
    /// Sorted ascending by Start. Reserve and Existing insert at the position found by Insertion,
    /// and nothing here re-sorts the list afterwards.
    /// </summary>
    public List<DispatchSlot> Slots { get; } = new();
    /// <summary>
    /// Downtime windows in the same minute scale as Slots. A job is refused if it overlaps any of
    /// them, checked one by one.
    /// </summary>
    public List<(double Start, double End, string Reason)> Blocks { get; } = new();
    /// <summary>
    /// Ids of the jobs in Slots, used so that Check can refuse a repeated id in constant time.
    /// Reserve, Existing and Remove keep it in step with Slots.
    /// </summary>
    private readonly HashSet<string> ids = new();

    /// <summary>
    /// Returns null when the job fits, otherwise the first failing reason. The tests run from cheap
    /// to costly: time validity, duplicate id, pins, duty, vehicle, seats, accessibility, downtime,
    /// neighbour overlap and then travel gaps.
    /// </summary>
    public string? Check(DispatchSlot job, int passengers = 1, bool accessible = false)
    {
        // The negated IsFinite tests catch NaN and infinities, and the End <= Start test refuses
        // zero-length jobs, so a 40–30 job fails here.
        if (!double.IsFinite(job.Start) || !double.IsFinite(job.End) || job.End <= job.Start) return "Invalid job time";
        if (ids.Contains(job.Id)) return "Booking already reserved";
        if (job.Pickup is null || job.Drop is null) return "Locate pickup and destination pins";
        if (!OnDuty) return "Driver off duty";
        if (!VehicleAvailable) return "Vehicle unavailable";
        if (passengers > Seats) return "Too few seats";
        if (accessible && !Accessible) return "Accessible vehicle required";
        // Uses a half-open overlap test, so a block ending at minute 300 does not clash with a job
        // starting at 300.
        foreach (var (start, end, reason) in Blocks) if (job.Start < end && start < job.End) return "Downtime: " + reason;
        // i is the slot where the job would go. Slots[i-1] is the latest job starting earlier and
        // Slots[i] the first starting at or after it, so they are the only possible clashes.
        int i = Insertion(job.Start);
        DispatchSlot? before = i > 0 ? Slots[i - 1] : null, after = i < Slots.Count ? Slots[i] : null;
        // Because && binds tighter than ||, this reads as a clash with the previous job or a clash
        // with the next one. Jobs that only touch, such as End 90 then Start 90, are allowed.
        if (before is not null && before.End > job.Start || after is not null && job.End > after.Start) return "Booking time overlaps";
        // The 1e-5 minute slack stops rounding from refusing an exact fit. For example, a drop at
        // 90 plus 25 minutes of travel allows a pickup from 115 onward. If either pin is missing,
        // this check is skipped.
        if (before?.Drop is DispatchPoint p && job.Pickup is DispatchPoint q && before.End + Travel(p, q) > job.Start + 1e-5) return "Insufficient travel time from previous drop-off";
        if (job.Drop is DispatchPoint r && after?.Pickup is DispatchPoint s && job.End + Travel(r, s) > after.Start + 1e-5) return "Insufficient travel time to next pickup";
        return null;
    }
    /// <summary>
    /// Runs Check and throws InvalidOperationException carrying its reason, so the calendar changes
    /// only when the job is admitted.
    /// </summary>
    public void Reserve(DispatchSlot job, int passengers, bool accessible = false)
    {
        string? reason = Check(job, passengers, accessible); if (reason is not null) throw new InvalidOperationException(reason);
        Slots.Insert(Insertion(job.Start), job); ids.Add(job.Id);
    }
    /// <summary>
    /// Inserts without running Check. DispatchIndex uses it to load bookings that are already
    /// committed exactly as they stand.
    /// </summary>
    internal void Existing(DispatchSlot job) { Slots.Insert(Insertion(job.Start), job); ids.Add(job.Id); }
    public bool Remove(string id)
    {
        // Linear search by id. A missing id returns false and leaves both Slots and ids untouched.
        int i = Slots.FindIndex(s => s.Id == id); if (i < 0) return false;
        Slots.RemoveAt(i); ids.Remove(id); return true;
    }
    /// <summary>
    /// Lower-bound binary search that returns the first index whose Start is not less than start.
    /// With starts 10, 20, 20, 30 and start 20 it returns 1, so a new job lands before existing
    /// jobs with the same start.
    /// </summary>
    private int Insertion(double start)
    {
        int low = 0, high = Slots.Count;
        while (low < high) { int mid = (low + high) / 2; if (Slots[mid].Start < start) low = mid + 1; else high = mid; }
        return low;
    }
}
/// <summary>
/// Builds every driver's calendar from a Workspace so that a booking can be checked or reserved
/// against one named driver.
/// </summary>
public sealed class DispatchIndex
{
    private readonly Dictionary<string, ResourceCalendar> resources;
    public IEnumerable<ResourceCalendar> Resources => resources.Values;
    /// <summary>
    /// excludeBooking leaves one booking out of the calendars, so that booking can be rechecked
    /// without clashing with its own current allocation.
    /// </summary>
    public DispatchIndex(Workspace p, string excludeBooking = "")
    {
        var vehicles = p.Vehicles.ToDictionary(v => v.Id);
        resources = p.Drivers.ToDictionary(d => d.Id, d =>
        {
            // Indexer lookup, so a driver whose VehicleId is not among the vehicles raises
            // KeyNotFoundException here.
            var v = vehicles[d.VehicleId];
            var r = new ResourceCalendar { DriverId = d.Id, VehicleId = v.Id, Seats = v.Seats, Accessible = v.Accessible,
                OnDuty = d.OnDuty, VehicleAvailable = v.Available, Position = new(d.Latitude, d.Longitude) };
            // Driver and vehicle downtime are merged into one block list, since either one stops
            // the pair from working.
            foreach (var block in d.Unavailable.Concat(v.Unavailable)) r.Blocks.Add((Minutes(block.Start), Minutes(block.End), block.Reason));
            return r;
        });
        // Loads only unfinished bookings that have a driver known to this index. Bookings without
        // a driver, finished ones and those naming an unknown driver are skipped.
        foreach (var b in p.Bookings.Where(b => b.Id != excludeBooking && b.DriverId.Length > 0 && !Rules.Finished(b))
            .Where(b => resources.TryGetValue(b.DriverId, out _))) resources[b.DriverId].Existing(Slot(b));
    }
    /// <summary>
    /// Throws for an unknown driver id instead of returning null.
    /// </summary>
    public ResourceCalendar For(string id) => resources.TryGetValue(id, out var r) ? r : throw new InvalidOperationException("Unknown driver.");
    public string? Check(Booking b, string driverId) => For(driverId).Check(Slot(b), b.Passengers, b.Accessible);
    public void Reserve(Booking b, string driverId) => For(driverId).Reserve(Slot(b), b.Passengers, b.Accessible);
    /// <summary>
    /// Ticks as fractional minutes; one hour of ticks gives 60.0.
    /// </summary>
    public static double Minutes(DateTime time) => time.Ticks / (double)TimeSpan.TicksPerMinute;
    /// <summary>
    /// End is Start plus DurationMinutes, so a 45-minute booking gives End = Start + 45. A pin is
    /// built only when its latitude is present, and its longitude is then required.
    /// </summary>
    public static DispatchSlot Slot(Booking b) => new(b.Id, Minutes(b.PickupAt), Minutes(b.PickupAt) + b.DurationMinutes,
        b.PickupLat is { } a ? new DispatchPoint(a, b.PickupLon!.Value) : null,
        b.DropLat is { } c ? new DispatchPoint(c, b.DropLon!.Value) : null);
    /// <summary>
    /// Scales straight-line distance by 1.3 and converts at 35 per hour into minutes, so a distance
    /// of 10 gives 10 × 1.3 / 35 × 60 ≈ 22.3 minutes.
    /// </summary>
    public static double EstimatedTravel(DispatchPoint a, DispatchPoint b) => Rules.Distance(a.Latitude, a.Longitude, b.Latitude, b.Longitude) * 1.3 / 35 * 60;
}

public static class DowntimeOperations
{
    /// <summary>
    /// Any kind other than "Driver" is treated as a vehicle id, covering every driver assigned to
    /// that vehicle. It picks unfinished bookings whose span [PickupAt, PickupAt + duration)
    /// overlaps the period.
    /// </summary>
    public static List<Booking> Affected(Workspace p, string kind, string id, UnavailablePeriod period)
    {
        var drivers = kind == "Driver" ? new HashSet<string> { id } :
            p.Drivers.Where(d => d.VehicleId == id).Select(d => d.Id).ToHashSet();
        return p.Bookings.Where(b => drivers.Contains(b.DriverId) && !Rules.Finished(b) && b.PickupAt < period.End && period.Start < b.PickupAt.AddMinutes(b.DurationMinutes)).ToList();
    }
    public static void Block(Workspace p, string kind, string id, UnavailablePeriod period)
    {
        Validate(period);
        // An unknown kind reaches the throw below before any booking is changed. An unknown id
        // makes Single throw in the same way.
        var affected = Affected(p, kind, id, period);
        if (kind == "Driver") p.Drivers.Single(d => d.Id == id).Unavailable.Add(Store.Clone(period));
        else if (kind == "Vehicle") p.Vehicles.Single(v => v.Id == id).Unavailable.Add(Store.Clone(period));
        else throw new InvalidOperationException("Choose Driver or Vehicle.");
        foreach (var b in affected)
        {
            // A merely assigned booking goes back to Confirmed with no driver. Any other
            // unfinished booking keeps its driver and only gets an Attention note.
            if (b.Status == "Assigned") { b.Status = "Confirmed"; b.DriverId = ""; b.Attention = "Allocation released: " + period.Reason; }
            else b.Attention = "Active journey disrupted: " + period.Reason + ". Operator intervention required; no automatic completion.";
        }
    }
    public static void Validate(UnavailablePeriod t)
    {
        // Refuses empty or reversed periods and years outside 2020–2100.
        if (t.End <= t.Start || t.Start.Year < 2020 || t.End.Year > 2100) throw new InvalidDataException("Downtime end must be after its start, within 2020–2100.");
        Rules.Text(t.Reason, "Downtime reason", 300, true);
    }
}

public static class SchedulingChecks
{
    /// <summary>
    /// Each check either throws on failure or appends a PASS line. The collected lines are written
    /// to scheduling-checks.json at the end.
    /// </summary>
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var checks = new List<string>();
        void ok(bool b, string text) { if (!b) throw new Exception(text); checks.Add("PASS " + text); }
        // Only InvalidOperationException or InvalidDataException count as a rejection. Any other
        // exception escapes, and a call that succeeds throws "Expected rejection".
        void Rejects(Action a, string text) { try { a(); } catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) { checks.Add("PASS reject " + text); return; } throw new Exception("Expected rejection: " + text); }
        var near = new DispatchPoint(53.5, -1.3);
        var r = new ResourceCalendar { Seats = 4, Position = near };
        // Job "first" runs from 60 to 90 and drops at a distant pin, so the checks that follow
        // meet travel gaps on both sides.
        r.Reserve(new("first", 60, 90, near, new DispatchPoint(53.36, -2.27)), 1, false);
        // Pickup at 91 is one minute after a drop at a distant pin, so the gap from the previous
        // drop-off fails.
        ok(r.Check(new("next", 91, 120, near, near), 1, false)?.Contains("travel") == true, "Previous drop-off repositioning gap enforced");
        // The job ends at 59 at the distant pin, one minute before first's pickup at near, so the
        // gap to the next pickup fails.
        ok(r.Check(new("before", 30, 59, near, new DispatchPoint(53.36, -2.27)), 1, false)?.Contains("next pickup") == true, "Travel to already committed next pickup enforced");
        // The time 200–230 is free, so only the duplicate id refuses this job.
        Rejects(() => r.Reserve(new("first", 200, 230, near, near), 1, false), "same booking reserved twice");
        Rejects(() => r.Reserve(new("invalid", 40, 30, near, near), 1, false), "negative duration");
        Rejects(() => r.Reserve(new("nan", double.NaN, 50, near, near), 1, false), "non-finite time");
        Rejects(() => r.Reserve(new("unknown", 200, 230, null, null), 1, false), "missing route pins");
        r.Blocks.Add((300, 400, "Vehicle repair"));
        ok(r.Check(new("down", 320, 350, near, near), 1, false)?.Contains("Downtime") == true, "Repair blocks new allocation");
        ok(new ResourceCalendar { OnDuty = false }.Check(new("j", 0, 10, near, near), 1, false) != null, "Off-duty resource rejected");
        ok(new ResourceCalendar { VehicleAvailable = false }.Check(new("j", 0, 10, near, near), 1, false) != null, "Unavailable car rejected");
        var format1Path = Path.Combine(folder, "format1.taxibook"); var format1 = Examples.Create(false); format1.Format = 1;
        string format1Json = System.Text.Json.JsonSerializer.Serialize(format1, Store.Json); File.WriteAllText(format1Path, format1Json);
        var upgraded = Store.Read(format1Path);
        ok(upgraded.Format == 2 && upgraded.Bookings.Count == format1.Bookings.Count && File.ReadAllText(format1Path) == format1Json, "Format 1 upgrades without rewriting the source");
        var solo = Examples.Single();
        Rules.Validate(solo);
        ok(solo.Vehicles.Count == 1 && solo.Drivers.Count == 1 && solo.Vehicles[0].Unavailable.Count > 0, "Single-car example preserves vehicle and driver downtime");
        var p = Examples.Create(false); var b = p.Bookings.Single(x => x.Id == "TX-00002");
        var all = new UnavailablePeriod { Start = b.PickupAt.AddMinutes(-1), End = b.PickupAt.AddHours(2), Reason = "Synthetic driver illness" };
        DowntimeOperations.Block(p, "Driver", "D01", all);
        ok(b.Status == "Confirmed" && b.DriverId == "" && b.Attention.Contains("released"), "Driver absence releases unstarted allocation");
        Rules.Validate(p);
        Rejects(() => Rules.Assign(p, b.Id, "D01"), "reallocation into driver absence");
        var active = p.Bookings.Single(x => x.Id == "TX-00003");
        DowntimeOperations.Block(p, "Vehicle", "V03", new UnavailablePeriod { Start = active.PickupAt, End = active.PickupAt.AddHours(2), Reason = "Synthetic breakdown" });
        ok(active.DriverId == "D03" && active.Status == "On the way" && active.Attention.Contains("intervention"), "Active journey retains responsibility and intervention flag");
        Rejects(() => Rules.Status(p, active.Id, "Arrived"), "progress while active car is unavailable");
        Rules.Status(p, active.Id, "Cancelled"); ok(active.Status == "Cancelled", "Actual pre-on-board cancellation remains possible during outage");
        Rules.Validate(p);

        // A fixed seed makes the 20 × 500 trials repeat exactly. decisions++ is outside the if and
        // counts every comparison, giving 10,000.
        var rng = new Random(331); int decisions = 0;
        for (int trial = 0; trial < 20; trial++)
        {
            var calendar = new ResourceCalendar { Seats = 4, Position = near };
            for (int k = 0; k < 500; k++)
            {
                double start = rng.Next(0, 1400);
                var pickup = new DispatchPoint(near.Latitude + rng.NextDouble() * .1, near.Longitude + rng.NextDouble() * .1);
                var drop = new DispatchPoint(near.Latitude + rng.NextDouble() * .1, near.Longitude + rng.NextDouble() * .1);
                var s = new DispatchSlot("R" + k, start, start + rng.Next(5, 60), pickup, drop);
                // This is an independent reference. It scans every slot for overlap and then finds
                // the nearest jobs by sorting, and the indexed Check must agree with it on every
                // job.
                bool feasible = !calendar.Slots.Any(x => s.Start < x.End && x.Start < s.End);
                if (feasible)
                {
                    var before = calendar.Slots.Where(x => x.End <= start).OrderByDescending(x => x.End).FirstOrDefault();
                    var after = calendar.Slots.Where(x => x.Start >= s.End).OrderBy(x => x.Start).FirstOrDefault();
                    if ((before != null && before.End + DispatchIndex.EstimatedTravel(before.Drop!.Value, s.Pickup!.Value) > start + 1e-5) ||
                        (after != null && s.End + DispatchIndex.EstimatedTravel(s.Drop!.Value, after.Pickup!.Value) > after.Start + 1e-5)) feasible = false;
                }
                bool admitted = calendar.Check(s, 1, false) is null;
                if (feasible != admitted) throw new Exception("Indexed calendar differs from independent full-scan reference.");
                if (admitted) calendar.Reserve(s, 1, false); decisions++;
            }
        }
        ok(decisions == 10_000, "10,000 random calendar decisions agree with full-scan reference");
        // A fresh run id keeps these rows apart from earlier runs held in the same database file.
        var dbPath = Path.Combine(folder, "retry.sqlite"); string runId = Guid.NewGuid().ToString("N");
        using (var s = new SimulationStore(dbPath, runId))
        {
            var job = new DispatchSlot("receipt", 0, 10, near, near);
            // 3,000,000,000 is above Int32.MaxValue (2,147,483,647), so this money value needs
            // 64-bit storage.
            ok(s.Add(runId, 1, "d", job, "Assigned", "", 3_000_000_000, 1, 0, false), "64-bit money accepted above Int32");
            // Adding the same receipt a second time must return false.
            ok(!s.Add(runId, 1, "d", job, "Assigned", "", 3_000_000_000, 1, 0, false), "Persistent repeated receipt ignored");
            var audit = s.Audit(runId); ok(audit.Quotes == 1 && audit.Turnover == 3_000_000_000 && audit.Overlaps == 0, "Persistent retry/large money/count audit exact");
            s.Finish(runId, 1, 1, "Completed");
        }
        using (var con = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + dbPath)) { con.Open(); using var cmd = con.CreateCommand(); cmd.CommandText = "SELECT state FROM runs WHERE id=$id"; cmd.Parameters.AddWithValue("$id", runId); ok((string?)cmd.ExecuteScalar() == "Completed", "Completed state durable after reopen"); }

        var history = new Engine(Path.Combine(folder, "history.taxibook"), Examples.Create(false));
        // Twenty-five commits set the tagline to step 0 through step 24. Twenty undos return it to
        // step 4, after which no further undo may remain.
        for (int i = 0; i < 25; i++) history.Commit("history check", x => x.Brand.Tagline = "step " + i);
        for (int i = 0; i < 20; i++) history.Undo();
        ok(!history.CanUndo && history.State.Brand.Tagline == "step 4", "Undo bounded to latest 20 changes without corrupting earliest retained state");
        // The token is cancelled before Run starts, and the suite must still write a
        // run-state.json that says Cancelled.
        using (var cancel = new CancellationTokenSource()) { cancel.Cancel(); bool stopped = false; try { SimulationSuite.Run(new SimulationOptions { FullScale = false }, Path.Combine(folder, "cancelled"), null, cancel.Token); } catch (OperationCanceledException) { stopped = true; } ok(stopped && File.ReadAllText(Path.Combine(folder, "cancelled/run-state.json")).Contains("Cancelled"), "Cancelled suite is labelled incomplete, never completed"); }
        // Same seed with a different last argument. Both runs must make the same first decision.
        var v1 = SoloSimulation.Run(51_031, 1, "Contribution 8", new SoloEconomics(), 0).Single();
        var v2 = SoloSimulation.Run(51_031, 1, "Contribution 8", new SoloEconomics(), 999).Single();
        ok(v1.Offers == v2.Offers && v1.FirstDecisionId == v2.FirstDecisionId, "Changing hidden future cancellations/delays cannot change the first decision");
        var study = SoloSimulation.Study(51_031, new SoloEconomics(), 4, 10);
        ok(study.Daily.All(x => x.ConstraintViolations == 0 && x.Completed + x.Cancelled + x.Interrupted + x.Unserved == x.Offers), "Single-car all offers accounted; physical downtime audit passes");
        ok(study.Holdout.All(x => x.Days == 40) && study.Training.All(x => x.Days == 168), "Single-car training/holdout sizes separated");
        ok(study.Daily.Any(x => x.Events.Contains("unavailable")), "Single-car driver absence included");
        ok(study.Daily.Any(x => x.Events.Contains("service")) && study.Daily.Any(x => x.Events.Contains("breakdown")), "Single-car known service and surprise repair included");
        ok(study.Training.OrderByDescending(x => x.CashSurplus).First().Policy == study.SelectedCashPolicy, "Cash-priority policy selected only on training markets");
        ok(study.Daily.All(x => x.CashSurplus - x.EconomicProfit == x.Labour), "Owner labour separated from cash operating surplus");

        var large = new Workspace();
        for (int i = 0; i < 100; i++) { large.Vehicles.Add(new Cab { Id = "V" + i, Registration = "DEMO " + i }); large.Drivers.Add(new Driver { Id = "D" + i, Name = "Driver " + i, VehicleId = "V" + i, Latitude = 53.5, Longitude = -1.3 }); }
        // i / 100 * 30 uses integer division, giving 12 pickup times 30 minutes apart with 100
        // bookings each. A 20-minute job at a shared pin leaves room for each of the 100 cars to
        // take one job per time.
        for (int i = 0; i < 1200; i++) large.Bookings.Add(new Booking { Id = "B" + i, Customer = "Synthetic", Phone = "000", Pickup = "A", Destination = "B", PickupLat = 53.5, PickupLon = -1.3, DropLat = 53.5, DropLon = -1.3, PickupAt = DateTime.Today.AddHours(6).AddMinutes(i / 100 * 30), DurationMinutes = 20, Status = "Confirmed" });
        var sw = System.Diagnostics.Stopwatch.StartNew(); var proposal = AllocationPlanning.Propose(large, DateTime.Today); sw.Stop();
        ok(proposal.Allocations.Count == 1200, "Indexed allocator covers same 1200-job/100-car regression benchmark");
        var rates = new List<double>();
        // Three repeat runs are sorted so that rates[1] is their median time.
        for (int run = 0; run < 3; run++) { var t = System.Diagnostics.Stopwatch.StartNew(); var x = AllocationPlanning.Propose(large, DateTime.Today); t.Stop(); if (x.Allocations.Count != 1200) throw new Exception("Coverage changed"); rates.Add(t.Elapsed.TotalSeconds); }
        rates.Sort();
        File.WriteAllText(Path.Combine(folder, "indexed-allocation.json"), System.Text.Json.JsonSerializer.Serialize(new { cars = 100, bookings = 1200, assigned = proposal.Allocations.Count, seconds = sw.Elapsed.TotalSeconds, warmMedianSeconds = rates[1], warmRuns = rates }, Store.Json));
        File.WriteAllText(Path.Combine(folder, "scheduling-checks.json"), System.Text.Json.JsonSerializer.Serialize(new { checks = checks.Count, randomReferenceComparisons = decisions, results = checks }, Store.Json));
    }
}

/// <summary>A dated block when a driver or vehicle cannot work.</summary>
public sealed class UnavailablePeriod
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>
/// A latitude and longitude pair used as a pickup or drop pin.
/// </summary>
public readonly record struct DispatchPoint(double Latitude, double Longitude);

/// <summary>One job on a calendar: Start and End in minutes, with its pins where known.</summary>
public sealed record DispatchSlot(string Id, double Start, double End, DispatchPoint? Pickup, DispatchPoint? Drop);

/// <summary>A road route and its quote, valid only for the booking and revision it was calculated for.</summary>
public sealed record RoutePreview(string BookingId, int Revision, RouteDispatch.RouteLeg Leg, decimal Fare);
