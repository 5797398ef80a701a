using System.IO;
using System.Text.Json;

namespace TaxiBooking;

/// <summary>
/// The booking workflow self-check that SchedulingChecks leaves out. Writes its files into folder and
/// throws at the first failed check, so verification.json only ever lists passes.
/// </summary>
public static class Verification
{
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var checks = new List<string>();
        void ok(bool b, string text) { if (!b) throw new Exception(text); checks.Add("PASS " + text); }
        // Only the two rejection types count; any other exception escapes and fails the run.
        void Rejects(Action a, string text) { try { a(); } catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) { checks.Add("PASS reject " + text); return; } throw new Exception("Expected rejection: " + text); }

        var path = Path.Combine(folder, "verify.taxibook"); var example = Examples.Create(false);
        foreach (var stale in new[] { path, path + ".previous" }) File.Delete(stale);
        Store.Write(path, example);
        ok(JsonSerializer.Serialize(Store.Read(path), Store.Json) == JsonSerializer.Serialize(example, Store.Json), "Store write reads back the same workspace");
        example.Name = "Second save"; Store.Write(path, example);
        ok(Store.Read(path).Name == "Second save" && Store.Read(path + ".previous").Name == "Dearne Valley daily dispatch", "Second write keeps the earlier file as .previous");

        var engine = new Engine(Path.Combine(folder, "engine.taxibook"), Examples.Create(false)); var start = engine.State.Revision;
        engine.Commit("Verify tagline", p => p.Brand.Tagline = "Verified", start);
        ok(engine.State.Revision == start + 1 && Store.Read(engine.Path).Brand.Tagline == "Verified", "Commit raises the revision and saves");
        Rejects(() => engine.Commit("Stale edit", p => p.Brand.Tagline = "Stale", start), "stale revision");
        engine.Undo(); ok(engine.State.Brand.Tagline != "Verified" && engine.CanRedo, "Undo restores the earlier content");
        engine.Redo(); ok(engine.State.Brand.Tagline == "Verified" && !engine.CanRedo, "Redo reapplies the change");

        var request = new Booking { Customer = "Verification passenger", Phone = "07000 999999", Pickup = "Wath town centre", Destination = "Doncaster station", PickupAt = DateTime.Today.AddDays(1).AddHours(9), RequestKey = "verify-request", Source = "Website" };
        var first = engine.Receive(request); var again = engine.Receive(Store.Clone(request));
        ok(again.Id == first.Id && engine.State.Bookings.Count(b => b.RequestKey == "verify-request") == 1, "Repeated request identity returns the same booking");
        var changed = Store.Clone(request); changed.Passengers = 3;
        Rejects(() => engine.Receive(changed), "request identity reused with other details");

        var p = Examples.Create(false); var (wath, doncaster) = (p.Places[0], p.Places[4]);
        var id = Rules.Add(p, new Booking { Customer = "Stage passenger", Phone = "07000 888888", Pickup = wath.Name, Destination = doncaster.Name, PickupAt = DateTime.Today.AddDays(1).AddHours(20), PickupLat = wath.Latitude, PickupLon = wath.Longitude, DropLat = doncaster.Latitude, DropLon = doncaster.Longitude }).Id;
        Rejects(() => Rules.Status(p, id, "On the way"), "skipped journey stage");
        Rules.Status(p, id, "Confirmed"); Rules.Assign(p, id, "D01");
        foreach (var stage in new[] { "On the way", "Arrived", "On board" }) Rules.Status(p, id, stage);
        Rejects(() => Rules.Status(p, id, "Cancelled"), "cancel on board");
        Rules.Status(p, id, "Completed"); Rules.Validate(p);
        ok(p.Bookings.Single(b => b.Id == id).Status == "Completed", "Journey stages from Requested to Completed");

        // 16.09344 km is 10 miles: 4 + 10 × 2 = £24 with the default tariff.
        ok(Rules.Quote(new CompanyBrand(), 16.09344) == 24m && Rules.Quote(new CompanyBrand(), 0) == 7m, "Quote on a known distance, raised to the minimum fare");

        var bookings = Examples.Create(true).Bookings;
        foreach (var file in new[] { "bookings.csv", "bookings.xlsx" })
        {
            var target = Path.Combine(folder, file); var table = BookingTable.Export(bookings);
            if (file.EndsWith(".csv")) DesktopInterchange.Tabular.WriteCsv(target, table, false); else DesktopInterchange.Tabular.WriteXlsx(target, table);
            var back = BookingTable.Import(file.EndsWith(".csv") ? DesktopInterchange.Tabular.ReadCsv(target) : DesktopInterchange.Tabular.ReadXlsx(target, DesktopInterchange.Tabular.ListSheets(target)[0].Name));
            ok(back.Count == bookings.Count && back.Zip(bookings).All(x => x.First.Id == x.Second.Id && x.First.PickupAt == x.Second.PickupAt && x.First.Customer == x.Second.Customer && x.First.Fare == x.Second.Fare && x.First.Account == x.Second.Account && x.First.DropLat == x.Second.DropLat && x.First.Status == "Requested"), "Booking export and import through " + Path.GetExtension(file));
        }

        var day = Examples.Create(false); var confirmed = day.Bookings.Count(b => b.Status == "Confirmed"); var proposal = AllocationPlanning.Propose(day, DateTime.Today);
        foreach (var a in proposal.Allocations) Rules.Assign(day, a.BookingId, a.DriverId);
        Rules.Validate(day);
        ok(proposal.Allocations.Count > 0 && proposal.Allocations.Count + proposal.Held.Count == confirmed, "Allocation planning covers the example day and its proposal applies");

        File.WriteAllText(Path.Combine(folder, "verification.json"), JsonSerializer.Serialize(new { checks = checks.Count, results = checks }, Store.Json));
    }
}
