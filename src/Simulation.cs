/*
 * Runs the synthetic taxi benchmark and saves its evidence. SimulationSuite.Run validates the
 * options, runs five fleet scenarios through FleetSimulation, then the turnover ledger checks,
 * then the single-car study. It rewrites a run-state.json marker before each phase and again on
 * completion, cancellation or failure. SimulationStore is an SQLite sink for event and resource
 * rows. Its rows build up in one open transaction that commits every 4096 calls or whenever Flush,
 * Audit or Finish runs. Write turns a finished SimulationReport into a JSON file, a daily CSV and
 * an HTML page in one folder.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TaxiBooking;

/// <summary>
/// Owns one SQLite connection, one prepared event insert and at most one open transaction, all
/// released by Dispose; a constructor that throws disposes the connection itself.
/// </summary>
public sealed class SimulationStore : IDisposable
{
    readonly SqliteConnection db;
    /// <summary>
    /// Current batch transaction, null between batches. Add and Resource open it when first needed
    /// and Flush commits it, so rows written since the last Flush are not yet committed.
    /// </summary>
    SqliteTransaction? tx;
    readonly SqliteCommand insert;
    /// <summary>
    /// Counts Add and Resource calls since the last commit, not rows: a Resource call that writes
    /// many blocks still counts once.
    /// </summary>
    int batch;
    /// <summary>
    /// Keys the runs row and every resource row; Add takes its run key as an argument instead, so
    /// its events can be stored under a different run.
    /// </summary>
    readonly string runId;
    public string Path { get; }
    /// <summary>
    /// Duplicates counts Add calls whose insert was ignored because (run, seq) already existed, and
    /// Written counts those that added a row.
    /// </summary>
    public long Duplicates { get; private set; }
    public long Written { get; private set; }
    public SimulationStore(string path, string runId)
    {
        // Creates the parent folder so SQLite can create the database file inside it.
        Path = path; this.runId = runId; Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // The try block disposes the connection if schema setup or statement preparation throws,
        // because no caller ever gets an object it could dispose.
        db = new("Data Source=" + path); db.Open(); try {
        // WAL journaling with synchronous=FULL makes each commit durable. Tables are created only
        // if absent, so one file can hold many runs. The plain insert into runs hits the primary
        // key if this run id is already present, and the constructor then throws.
        using var c = db.CreateCommand(); c.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; CREATE TABLE IF NOT EXISTS runs(id TEXT PRIMARY KEY,state TEXT,expected INTEGER,processed INTEGER); CREATE TABLE IF NOT EXISTS events(run TEXT NOT NULL,seq INTEGER NOT NULL,driver TEXT NOT NULL,start REAL,end REAL,fromLat REAL,fromLon REAL,toLat REAL,toLon REAL,result TEXT NOT NULL,reason TEXT NOT NULL,fare INTEGER NOT NULL,cost INTEGER NOT NULL,people INTEGER NOT NULL,accessible INTEGER NOT NULL,PRIMARY KEY(run,seq)); CREATE TABLE IF NOT EXISTS resources(run TEXT NOT NULL,driver TEXT NOT NULL,vehicle TEXT,seats INTEGER,accessible INTEGER,onDuty INTEGER,available INTEGER,lat REAL,lon REAL,PRIMARY KEY(run,driver)); CREATE TABLE IF NOT EXISTS blocks(run TEXT,driver TEXT,start REAL,end REAL,reason TEXT); INSERT INTO runs VALUES($id,'Running',0,0);"; c.Parameters.AddWithValue("$id", runId); c.ExecuteNonQuery();
        // Prepared once with every parameter declared up front as null; Add only overwrites the
        // values, so one statement serves every event. OR IGNORE turns a repeated (run, seq) into
        // zero affected rows instead of an error.
        insert = db.CreateCommand(); insert.CommandText = "INSERT OR IGNORE INTO events VALUES($run,$seq,$driver,$start,$end,$fromLat,$fromLon,$toLat,$toLon,$result,$reason,$fare,$cost,$people,$accessible)"; foreach (string p in new[] { "run", "seq", "driver", "start", "end", "fromLat", "fromLon", "toLat", "toLon", "result", "reason", "fare", "cost", "people", "accessible" }) insert.Parameters.Add(new SqliteParameter("$" + p, null)); insert.Prepare();
        } catch { db.Dispose(); throw; }
    }
    /// <summary>
    /// Binds one event and runs the prepared insert inside the current batch; a missing pickup or
    /// drop location is stored as 0,0. It returns true for a new row and false for a repeated (run,
    /// seq). For example, two calls with seq 7 store one row, raise Written by 1 and raise
    /// Duplicates by 1.
    /// </summary>
    public bool Add(string run, int seq, string driver, DispatchSlot slot, string result, string reason, long fare, long cost, int people = 0, bool accessible = false)
    {
        // The transaction is set again on each call because Flush clears it from the command.
        tx ??= db.BeginTransaction(); insert.Transaction = tx;
        var p = insert.Parameters; p["$run"].Value = run; p["$seq"].Value = seq; p["$driver"].Value = driver; p["$start"].Value = slot.Start;
        p["$end"].Value = slot.End; p["$fromLat"].Value = slot.Pickup?.Latitude ?? 0; p["$fromLon"].Value = slot.Pickup?.Longitude ?? 0;
        p["$toLat"].Value = slot.Drop?.Latitude ?? 0; p["$toLon"].Value = slot.Drop?.Longitude ?? 0; p["$result"].Value = result; p["$reason"].Value = reason;
        p["$fare"].Value = fare; p["$cost"].Value = cost; p["$people"].Value = people; p["$accessible"].Value = accessible ? 1 : 0;
        bool ok = insert.ExecuteNonQuery() == 1; if (ok) Written++; else Duplicates++;
        // The 4096th call since the last commit commits the batch, which limits how many rows a
        // rollback in Dispose can drop.
        if (++batch >= 4096) Flush(); return ok;
    }
    /// <summary>
    /// Writes one driver's resource row and each of its blocks in the current batch. The resources
    /// insert has no OR IGNORE, so a second call for the same driver in this run throws on the
    /// (run, driver) key.
    /// </summary>
    public void Resource(ResourceCalendar r)
    {
        // Also attaches the batch to the event insert, so a later Add joins the same transaction.
        tx ??= db.BeginTransaction(); insert.Transaction = tx;
        using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = "INSERT INTO resources VALUES($run,$d,$v,$s,$a,$o,$r,$lat,$lon)"; c.Parameters.AddWithValue("$run", runId); c.Parameters.AddWithValue("$d", r.DriverId); c.Parameters.AddWithValue("$v", r.VehicleId); c.Parameters.AddWithValue("$s", r.Seats); c.Parameters.AddWithValue("$a", r.Accessible ? 1 : 0); c.Parameters.AddWithValue("$o", r.OnDuty ? 1 : 0); c.Parameters.AddWithValue("$r", r.VehicleAvailable ? 1 : 0); c.Parameters.AddWithValue("$lat", r.Position.Latitude); c.Parameters.AddWithValue("$lon", r.Position.Longitude); c.ExecuteNonQuery();
        // The block parameters are removed after each row, so the next AddWithValue does not add a
        // second parameter with the same name. $run and $d stay bound for every block row.
        foreach (var b in r.Blocks) { c.CommandText="INSERT INTO blocks VALUES($run,$d,$start,$end,$reason)"; c.Parameters.AddWithValue("$start",b.Start); c.Parameters.AddWithValue("$end",b.End); c.Parameters.AddWithValue("$reason",b.Reason); c.ExecuteNonQuery(); c.Parameters.RemoveAt("$start"); c.Parameters.RemoveAt("$end"); c.Parameters.RemoveAt("$reason"); }
        // Counts as one batch step however many blocks were written.
        if (++batch >= 4096) Flush();
    }
    /// <summary>
    /// With no open batch it only resets the counter and clears the command's transaction.
    /// </summary>
    public void Flush() { tx?.Commit(); tx?.Dispose(); tx = null; insert.Transaction = null; batch = 0; }
    /// <summary>
    /// Commits pending rows, then returns totals for one run. Quotes is every event row, Assigned
    /// counts rows whose result is Assigned, Turnover and VariableCost sum fare and cost, and
    /// Overlaps comes from the schedule check below.
    /// </summary>
    public (long Quotes,long Assigned,long Turnover,long VariableCost,long Overlaps) Audit(string run)
    {
        // SUM of the comparison adds 1 for each Assigned row; COALESCE turns the NULL of a run
        // with no rows into 0, so GetInt64 succeeds.
        Flush(); using var c = db.CreateCommand(); c.CommandText = "SELECT COUNT(*),COALESCE(SUM(result='Assigned'),0),COALESCE(SUM(fare),0),COALESCE(SUM(cost),0) FROM events WHERE run=$run"; c.Parameters.AddWithValue("$run", run); (long,long,long,long) a; using (var r = c.ExecuteReader()) { r.Read(); a=(r.GetInt64(0),r.GetInt64(1),r.GetInt64(2),r.GetInt64(3)); }
        // For each driver's Assigned events ordered by start, each start is compared with the
        // previous event's end, and a start more than 0.00001 before that end is counted. Example:
        // previous end 10.50 and next start 10.20 counts; a start of 10.50 does not. Only
        // neighbours in start order are compared.
        c.CommandText="WITH timeline AS (SELECT start,LAG(end) OVER(PARTITION BY driver ORDER BY start) AS previousEnd FROM events WHERE run=$run AND result='Assigned') SELECT COUNT(*) FROM timeline WHERE previousEnd>start+0.00001"; long overlaps=(long)c.ExecuteScalar()!;
        return (a.Item1,a.Item2,a.Item3,a.Item4,overlaps);
    }
    /// <summary>
    /// Commits pending rows, then records the final state and counts on the runs row for the given
    /// id; an id with no row updates nothing.
    /// </summary>
    public void Finish(string run, int expected, int processed, string status)
    {
        Flush(); using var c=db.CreateCommand(); c.CommandText="UPDATE runs SET state=$state,expected=$expected,processed=$processed WHERE id=$id"; c.Parameters.AddWithValue("$state",status); c.Parameters.AddWithValue("$expected",expected); c.Parameters.AddWithValue("$processed",processed); c.Parameters.AddWithValue("$id",run); c.ExecuteNonQuery();
    }
    /// <summary>
    /// Rolls back any batch not yet committed, so rows added after the last Flush, Audit or Finish
    /// are lost; call one of those before disposing to keep them.
    /// </summary>
    public void Dispose() { tx?.Rollback(); tx?.Dispose(); insert.Dispose(); db.Dispose(); }
}

public sealed class SimulationOptions
{
    /// <summary>
    /// When true, SimulationSuite.Run uses a 43,000-car base fleet; when false it uses 500 cars.
    /// </summary>
    public bool FullScale { get; set; } = true;
    public int Seed { get; set; } = 51031;
    public int ValidationSeeds { get; set; } = 100;
    public int Days { get; set; } = 30;
    public SoloEconomics Costs { get; set; } = new();
    /// <summary>
    /// Ranges are inclusive: seed 1 to 10,000,000, validation markets 1 to 300 and days 7 to 90.
    /// The cost check runs only after these pass.
    /// </summary>
    public void Validate() { if (Seed < 1 || Seed > 10_000_000 || ValidationSeeds < 1 || ValidationSeeds > 300 || Days < 7 || Days > 90) throw new ArgumentException("Use seed 1–10,000,000, 1–300 validation markets and 7–90 days."); Costs.Validate(); }
}

/// <summary>
/// Holds everything Write renders. Run fills Fleets, then TurnoverLedgers, then Solo, and replaces
/// Completed at the end.
/// </summary>
public sealed class SimulationReport
{
    public string Version { get; set; } = App.Version;
    public string Status { get; set; } = "Completed";
    /// <summary>
    /// Set when the object is built, then replaced with the finish time by Run just before the
    /// files are written.
    /// </summary>
    public DateTimeOffset Completed { get; set; } = DateTimeOffset.UtcNow;
    public SimulationOptions Options { get; set; } = new();
    public List<FleetSimulationResult> Fleets { get; set; } = new();
    public SoloStudy Solo { get; set; } = new();
    /// <summary>
    /// Holds whatever FleetSimulation.FinancialStress returns; Write puts it into the HTML as
    /// serialised JSON.
    /// </summary>
    public List<object> TurnoverLedgers { get; set; } = new();
    /// <summary>
    /// Shown as the highlighted note near the top of the HTML page.
    /// </summary>
    public string Boundary { get; set; } = "Synthetic planning and local persistence benchmark. Shared resource-calendar constraints are also used by desktop allocation. This is not a full enterprise UI/network/road-engine or live Dravadex load qualification. Existing production booking/licence limits remain unchanged.";
    public string[] Sources { get; set; } =
    {
        "ComfortDelGro corporate taxi/PHV page: over 43,000 network vehicles (broader/older scope than FY2025 report's about 20,000 taxis): https://www.comfortdelgro.com/businesses/our-expertise/taxi-and-private-hire/",
        "FY2025 taxi/PHV segment revenue SGD 1,032.3 million, not group revenue or passenger fares: https://www.comfortdelgro.com/wp-content/uploads/2026/03/CDG-20260326-AR-2025-Circular-Released.pdf.pdf",
        "Uber FY2025 Mobility revenue USD 29,670 million: platform comparator, not a count of owned taxis: https://www.sec.gov/Archives/edgar/data/1543151/000154315126000015/uber-20251231.htm"
    };
}

public static class SimulationSuite
{
    /// <summary>
    /// Validation runs before the folder is created and outside the try, so bad options throw
    /// without creating files or a marker.
    /// </summary>
    public static SimulationReport Run(SimulationOptions options, string folder, IProgress<string>? progress, CancellationToken token)
    {
        options.Validate(); Directory.CreateDirectory(folder);
        var report = new SimulationReport { Options = Store.Clone(options) };
        string marker = Path.Combine(folder, "run-state.json");
        // Replaces the marker on each call with the state, phase, app version and UTC time, so the
        // last write shows how far the run got.
        void Mark(string state, string phase) => File.WriteAllText(marker, JsonSerializer.Serialize(new { state, phase, version = App.Version, utc = DateTimeOffset.UtcNow }, Store.Json));
        try
        {
            // Scenarios scale from this base. With 43,000 cars, the +50% case uses 43000*3/2 =
            // 64,500 cars and the +100% case uses 86,000; with 500 cars they use 750 and 1,000.
            // The demand cases keep the base fleet and scale demand by 1.5 or 2.
            int fleet = options.FullScale ? 43_000 : 500;
            var scenarios = new[]
            {
                new FleetSimulationConfig{Name="Baseline 100%",Cars=fleet,DemandFactor=1,Seed=options.Seed},
                new FleetSimulationConfig{Name="Fleet/data scale +50%",Cars=fleet*3/2,DemandFactor=1,Seed=options.Seed},
                new FleetSimulationConfig{Name="Fleet/data scale +100%",Cars=fleet*2,DemandFactor=1,Seed=options.Seed},
                new FleetSimulationConfig{Name="Demand overload +50%, fixed fleet",Cars=fleet,DemandFactor=1.5,Seed=options.Seed},
                new FleetSimulationConfig{Name="Demand overload +100%, fixed fleet and outages",Cars=fleet,DemandFactor=2,Seed=options.Seed,Disruptions=true}
            };
            // Scenarios run one after another with the same seed; the token is checked before each
            // one and also passed into it.
            foreach (var config in scenarios)
            {
                token.ThrowIfCancellationRequested(); Mark("Running", config.Name); progress?.Report("Starting " + config.Name);
                var result = FleetSimulation.Run(config, folder, progress, token);
                report.Fleets.Add(result);
                // fleet-results.json is rewritten after each scenario with every result so far, so
                // a later failure leaves the finished scenarios on disk.
                File.WriteAllText(Path.Combine(folder, "fleet-results.json"), JsonSerializer.Serialize(report.Fleets, Store.Json));
                progress?.Report(config.Name + ": durable money/count/overlap audits complete (100%)");
            }
            token.ThrowIfCancellationRequested(); Mark("Running", "Turnover ledger exactness");
            progress?.Report("Auditing 100%, 150%, 200% of published segment revenues; currencies remain separate…");
            report.TurnoverLedgers = FleetSimulation.FinancialStress(folder);
            token.ThrowIfCancellationRequested(); Mark("Running", "Single taxi training and holdout");
            report.Solo = SoloSimulation.Study(options.Seed, options.Costs, options.ValidationSeeds, options.Days, token, progress);
            // The report files are written before the marker says Completed, so a Completed marker
            // means all three outputs exist.
            report.Completed = DateTimeOffset.UtcNow; Write(folder, report); Mark("Completed", "All final files and audits complete"); progress?.Report("Completed — all results and audits saved (100%)"); return report;
        }
        catch (OperationCanceledException) { Mark("Cancelled", "Completed files and committed database prefixes retained; no completed-suite claim"); throw; }
        catch (Exception error) { Mark("Failed", error.Message); throw; }
    }
    /// <summary>
    /// Writes three files into the folder, replacing any with the same names: the full report as
    /// JSON, the per-day single-car rows as CSV, and a self-contained HTML page.
    /// </summary>
    public static void Write(string folder, SimulationReport report)
    {
        File.WriteAllText(Path.Combine(folder, "simulation-report.json"), JsonSerializer.Serialize(report, Store.Json));
        var csv = new StringBuilder("Seed,Day,Policy,Offers,Completed,Cancelled,Interrupted,Unserved,BusyMinutes,AvailableMinutes,DutyHours,PaidKm,EmptyKm,GrossFares,VariableCosts,FixedCosts,Labour,Repair,CashSurplus,EconomicProfit,Events\n");
        // Every field passes through Csv, so a comma or quote inside Events cannot split a row.
        foreach (var d in report.Solo.Daily) csv.AppendLine(string.Join(',', new object[]{d.Seed,d.Day,d.Policy,d.Offers,d.Completed,d.Cancelled,d.Interrupted,d.Unserved,d.BusyMinutes,d.AvailableMinutes,d.DutyHours,d.PaidKm,d.EmptyKm,d.GrossFares,d.VariableCosts,d.FixedCosts,d.Labour,d.Repair,d.CashSurplus,d.EconomicProfit,d.Events}.Select(Csv)));
        // UTF8Encoding(true) writes a byte order mark at the start of the CSV.
        File.WriteAllText(Path.Combine(folder, "single-car-daily.csv"), csv.ToString(), new UTF8Encoding(true));
        var html = new StringBuilder("<!doctype html><html lang=en><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>Taxi simulation report</title><style>body{font:15px Segoe UI,Arial;color:#173b4b;max-width:1400px;margin:35px auto;padding:0 24px;background:#f2f7f5}h1,h2{color:#173b4b}table{border-collapse:collapse;width:100%;background:white;margin:20px 0}td,th{border:1px solid #cfdddd;padding:10px;text-align:left}th{background:#dceee8}p,li{line-height:1.7}.bar{height:13px;background:#168b80;display:inline-block;min-width:1px}.negative{background:#bb5637}.note{padding:18px;background:#e0efeb}small{color:#60797d}</style><h1>Taxi Booking Studio — simulation evidence</h1>");
        // Text values from the report go through H before they are inserted; numbers are inserted
        // with format strings.
        html.Append($"<p>Version {H(report.Version)} · {H(report.Completed)} · deterministic seed {report.Options.Seed}</p><p class=note>{H(report.Boundary)}</p>");
        html.Append("<h2>Large fleet: software scale and physical overload</h2><table><tr><th>Scenario</th><th>Cars</th><th>Requests</th><th>Allocated</th><th>Held</th><th>Seconds including storage/audit</th><th>Requests/sec</th><th>Reconciled / overlaps</th></tr>");
        foreach (var f in report.Fleets) html.Append($"<tr><td>{H(f.Name)}</td><td>{f.Cars:N0}</td><td>{f.Requests:N0}</td><td>{f.Assigned:N0}</td><td>{f.Held:N0}</td><td>{f.Seconds:0.00}</td><td>{f.RequestsPerSecond:N0}</td><td>{f.Reconciled} / {f.ScheduleOverlaps}</td></tr>");
        html.Append("</table><p>16 offered jobs per car per synthetic 12-hour day before demand scaling. Resources are grouped in synthetic regions; timing uses geographic distance × 1.3 at 35 km/h, not millions of real road routes. Bounded candidate search can hold a request even if a wider search could find capacity. Held jobs remain recorded; no ghost confirmations or invented extra cars. Driver/vehicle outage assumptions are synthetic. Fare/contribution values are illustrative GBP, never the company's published turnover.</p>");
        html.Append("<h2>One car: training separate from unseen markets</h2><p>");
        // Percentages and money here use the invariant culture, so the decimal separator is always
        // a point.
        html.Append($"{H(report.Solo.InformationBoundary)}</p><p>Owner-time priority chosen on training markets: <b>{H(report.Solo.SelectedPolicy)}</b>. Holdout: {report.Solo.ValidationSeeds} independent markets × {report.Options.Days} days. Policy improved economic profit in {report.Solo.ImprovedSeedsPercent.ToString("0.0", CultureInfo.InvariantCulture)}% of seeds; median period improvement £{report.Solo.MedianProfitChange.ToString("0.00", CultureInfo.InvariantCulture)}.</p>");
        html.Append($"<p>Cash-priority choice from training only: <b>{H(report.Solo.SelectedCashPolicy)}</b>. Cash surplus improved in {report.Solo.CashImprovedSeedsPercent.ToString("0.0", CultureInfo.InvariantCulture)}% of holdout markets; median period cash change £{report.Solo.MedianCashChange.ToString("0.00", CultureInfo.InvariantCulture)}. Compare both cash and owner-time profit below; these objectives can conflict. Totals aggregate all holdout markets, each modelling a single car.</p>");
        html.Append("<table><tr><th>Policy</th><th>Days</th><th>Completed</th><th>Gross fares £</th><th>Cash surplus £</th><th>Owner labour allowance £</th><th>Economic profit £</th><th>Duty hours</th><th>Utilisation</th><th>Empty km</th><th>Loss days</th><th>Same-schedule break-even fare multiplier</th></tr>");
        // The owner labour column is derived as cash surplus minus economic profit, for example
        // 500.00 − 360.00 = 140.00.
        foreach (var s in report.Solo.Holdout) html.Append($"<tr><td>{H(s.Policy)}</td><td>{s.Days:N0}</td><td>{s.Completed:N0}</td><td>{s.GrossFares:N2}</td><td>{s.CashSurplus:N2}</td><td>{(s.CashSurplus-s.EconomicProfit):N2}</td><td>{s.EconomicProfit:N2}</td><td>{s.DutyHours:N1}</td><td>{s.Utilisation:0.0}%</td><td>{s.EmptyKm:N1}</td><td>{s.LossDays:N0}</td><td>{s.ScheduleBreakEvenFareMultiplier:0.00}×</td></tr>");
        html.Append($"</table><p>Illustrative inputs: fixed £{report.Options.Costs.FixedPerDay}/day, owner-driver time £{report.Options.Costs.DriverPerHour}/hour including idle duty time, fuel £{report.Options.Costs.FuelPerKm}/km, maintenance reserve £{report.Options.Costs.MaintenancePerKm}/km, commission {report.Options.Costs.CommissionRate*100m}%, outage repair £{report.Options.Costs.RepairCost}. Cash surplus and economic profit are separate; neither includes tax, financing or every possible business cost. Break-even is an accounting sensitivity on the same executed trips, not a prediction of customer demand at higher prices. Training selects economic profit after owner time; cash surplus can move differently. Failed trips earn no fare. Return/empty travel is costed. A driver break and maximum ten-hour duty window are model settings, not legal compliance certification.</p>");
        html.Append("<h2>Selected car — daily economic profit, including quiet/loss days</h2><table><tr><th>Day</th><th>Market / downtime</th><th>Completed</th><th>Cash £</th><th>Economic £</th><th>Relative daily result</th></tr>");
        // Largest absolute daily economic profit, floored at 1, so an empty list or all-zero days
        // never divide by zero.
        double max=Math.Max(1,report.Solo.Daily.Select(d=>(double)Math.Abs(d.EconomicProfit)).DefaultIfEmpty(1).Max());
        // Bar width scales to 180 px at that maximum. For example, with a maximum of 240, a −60
        // day gives a 45 px bar with the negative class.
        foreach(var d in report.Solo.Daily) html.Append($"<tr><td>{d.Day}</td><td>{H(d.Events)}</td><td>{d.Completed}</td><td>{d.CashSurplus:0.00}</td><td>{d.EconomicProfit:0.00}</td><td><span class='bar {(d.EconomicProfit<0?"negative":"")}' style='width:{(double)Math.Abs(d.EconomicProfit)/max*180:0}px'></span></td></tr>");
        html.Append($"</table><h2>Published financial sizes — exact numeric ledger tests</h2><pre>{H(JsonSerializer.Serialize(report.TurnoverLedgers,Store.Json))}</pre><p>These are synthetic accounting-capacity targets, not recreated company accounts or passenger fare forecasts. Segment revenue includes different activities; no currency conversion or mixed-currency total is used.</p><h2>Primary sources checked 31 October 2026</h2><ul>");
        foreach(var source in report.Sources) html.Append("<li>"+H(source)+"</li>");
        html.Append("</ul><p>Native report JSON, per-event SQLite, daily CSV, source assumptions and independent audits are retained beside this file.</p></html>");
        File.WriteAllText(Path.Combine(folder,"simulation-report.html"),html.ToString(),Encoding.UTF8);
    }
    /// <summary>
    /// Wraps every value in quotes and doubles any quote inside it, so a"b becomes "a""b".
    /// </summary>
    static string Csv(object x) => "\"" + Convert.ToString(x,CultureInfo.InvariantCulture)!.Replace("\"","\"\"") + "\"";
    /// <summary>
    /// HTML-encodes the invariant-culture text; a null value yields an empty string.
    /// </summary>
    static string H(object x) => System.Net.WebUtility.HtmlEncode(Convert.ToString(x,CultureInfo.InvariantCulture)) ?? "";
}
