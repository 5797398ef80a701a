/*
 * Runs a seeded, single-threaded dispatch simulation over a generated fleet and writes every
 * decision to a .sqlite file through SimulationStore. Run builds one ResourceCalendar per car and
 * puts the usable ones into priority queues keyed by city and seat class, ordered by the minute
 * each car becomes free. It then generates sixteen waves of trip offers, sorts each wave by start
 * time and gives each offer to the nearest feasible car among a few of the earliest-free
 * candidates. The money and counts kept in memory must match the store's audit before the run is
 * marked completed; cancellation marks the run differently and rethrows. FinancialStress splits
 * large amounts across fixed postings and checks that the stored sum matches exactly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TaxiBooking;

/// <summary>
/// Run rejects Cars outside 1 to 100,000 and DemandFactor outside 0.1 to 3; the same Seed always
/// reproduces the same offers.
/// </summary>
public sealed class FleetSimulationConfig
{
    public string Name { get; set; } = "Large fleet";

    public int Cars { get; set; } = 43_000;

    public double DemandFactor { get; set; } = 1.0;

    public int Seed { get; set; } = 51_031;

    public bool Disruptions { get; set; }
}

/// <summary>
/// Money fields are decimals taken from long minor-unit totals divided by 100; Reconciled requires
/// Assigned + Held to equal Requests.
/// </summary>
public sealed class FleetSimulationResult
{
    public string Name { get; set; } = "";

    public int Cars { get; set; }

    public int Requests { get; set; }

    public long Assigned { get; set; }

    public long Held { get; set; }

    public Dictionary<string, long> HeldReasons { get; set; } = new();

    public long RetryReceipts { get; set; }

    /// <summary>Customer fare turnover accepted by the dispatcher.</summary>
    public decimal FareRevenue { get; set; }

    /// <summary>Simple variable-cost model; it is not a P&L or cash-flow forecast.</summary>
    public decimal VariableContribution { get; set; }

    public double Seconds { get; set; }

    public double RequestsPerSecond { get; set; }

    public double WorkingSetMb { get; set; }

    public long ScheduleOverlaps { get; set; }

    public bool Reconciled { get; set; }

    public string Database { get; set; } = "";
}

/// <summary>
/// A deterministic single-threaded discrete-event test. It deliberately keeps dispatching
/// sequential even when 43,000 cars are loaded so host-machine core count does not alter
/// the rejection and profit result being measured.
/// </summary>
public static class FleetSimulation
{
    /// <summary>
    /// Start and Duration are in minutes after midnight, and Fare is in minor units; Id is wave ×
    /// total + n, so it is unique across waves.
    /// </summary>
    private readonly record struct Offer(
        int Id, double Start, DispatchPoint From, DispatchPoint To,
        int People, bool Accessible, int City, int Duration, long Fare);

    public static FleetSimulationResult Run(FleetSimulationConfig config, string folder, IProgress<string>? progress, CancellationToken cancel)
    {
        // Cancellation is polled once per 2048 processed offers, plus once at the start of each
        // wave.
        const int Every = 2048;
        if (config.Cars is < 1 or > 100_000 || config.DemandFactor is < 0.1 or > 3)
            throw new ArgumentOutOfRangeException(nameof(config));
        Directory.CreateDirectory(folder);
        var id = "fleet-" + Guid.NewGuid().ToString("N");
        var path = Path.Combine(folder, id + ".sqlite");
        // The default of 43,000 cars gives 215, which is clamped to 128 cities of about 336 cars
        // each.
        var cities = Math.Clamp(config.Cars / 200, 1, 128);
        var random = new Random(config.Seed);
        var pools = new Dictionary<(int City, int Class), PriorityQueue<ResourceCalendar, double>>();
        using var store = new SimulationStore(path, id);
        // Lays cities on a grid sixteen columns wide: city 17 sits at latitude 51.5 + 0.23 = 51.73
        // and longitude -2.40 + 0.20 = -2.20.
        DispatchPoint Centre(int city) => new(51.5 + city / 16 * 0.23, -2.40 + city % 16 * 0.20);
        for (var i = 0; i < config.Cars; i++)
        {
            // Cars are dealt round-robin across cities, so row is the car's index within its city.
            var city = i % cities;
            var row = i / cities;
            // A row that is a multiple of 25 gives class 2 (eight seats); otherwise a multiple of
            // 10 gives class 1 (six seats, accessible); anything else gives class 0 (four seats).
            // Row 50 is therefore class 2.
            var k = row % 25 == 0 ? 2 : row % 10 == 0 ? 1 : 0;
            var centre = Centre(city);
            var resource = new ResourceCalendar {
                DriverId = "D" + i, VehicleId = "V" + i,
                Seats = k switch { 2 => 8, 1 => 6, _ => 4 }, Accessible = k == 1,
                Position = new DispatchPoint(centre.Latitude + (i % 7 - 3) * .004, centre.Longitude + (i % 11 - 5) * .004),
                OnDuty = !config.Disruptions || i % 20 != 0,
                VehicleAvailable = !config.Disruptions || i % 23 != 0
            };
            // Block bounds are in minutes after midnight, and a car can carry both blocks.
            if (config.Disruptions)
            {
                if (i % 7 == 0)
                    resource.Blocks.Add((540, 720, "Driver absence")); // 09:00–12:00
                if (i % 10 == 0)
                    resource.Blocks.Add((780, 1020, "Vehicle repair")); // 13:00–17:00
            }
            store.Resource(resource);
            // Off-duty cars and cars whose vehicle is unavailable are stored but never join a
            // pool, so they are never dispatched; priority 0 means free from the start of the day.
            if (resource.OnDuty && resource.VehicleAvailable)
            {
                if (!pools.TryGetValue((city, k), out var q))
                    pools[(city, k)] = q = new PriorityQueue<ResourceCalendar, double>();
                q.Enqueue(resource, 0);
            }
        }

        // The checked conversions throw OverflowException rather than wrapping. total is the
        // number of offers per wave, so the default is 16 × 43,000 = 688,000 requests.
        var total = checked((int)Math.Round(config.Cars * config.DemandFactor));
        var requests = checked(total * 16);
        var result = new FleetSimulationResult { Name = config.Name, Cars = config.Cars, Requests = requests, Database = path };
        var clock = Stopwatch.StartNew();
        store.Flush();
        var processed = 0;
        long revenue = 0, cost = 0;
        // Holds every car taken from a queue for the current offer, so that all of them can be put
        // back once the decision is made.
        var changed = new List<(PriorityQueue<ResourceCalendar, double> Queue, ResourceCalendar Resource, double AvailableAt)>(24);
        try
        {
            // A finite repeating schedule models 16 waves across the day.
            for (var wave = 0; wave < 16; wave++)
            {
                cancel.ThrowIfCancellationRequested();
                var waveOffers = new Offer[total];
                for (var n = 0; n < total; n++)
                {
                    // Build a city and trip independently of dispatch order, then process them
                    // in simulated pickup-time order.
                    var city = n % cities;
                    var centre = Centre(city);
                    var from = new DispatchPoint(centre.Latitude + (random.NextDouble() - .5) * .07, centre.Longitude + (random.NextDouble() - .5) * .09);
                    var to = new DispatchPoint(centre.Latitude + (random.NextDouble() - .5) * .07, centre.Longitude + (random.NextDouble() - .5) * .09);
                    // Each draw is separate: 4% of offers want eight seats, then 3% of the rest
                    // want six, and all others want one to four.
                    var people = random.Next(100) < 4 ? 8 : random.Next(100) < 3 ? 6 : 1 + random.Next(4);
                    var accessible = people <= 6 && random.Next(100) < 3;
                    // Trip length is the straight-line distance times 1.30. Duration assumes 35
                    // km/h plus 5 minutes, with a minimum of 12: a 3 km trip gives ceil(5.14) + 5
                    // = 11, which is raised to 12.
                    var distanceKm = Rules.Distance(from.Latitude, from.Longitude, to.Latitude, to.Longitude) * 1.30;
                    var duration = Math.Max(12, (int)Math.Ceiling(distanceKm / 35.0 * 60) + 5);
                    // A 13 km trip gives 4 + 8.08 × 2 ≈ 20.16, stored as 2016 minor units; the
                    // fare never falls below 7.00.
                    var fare = (long)Math.Round(Math.Max(7, 4 + distanceKm / 1.609344 * 2) * 100);
                    // Start times fall in 06:00–06:20 for wave 0 and 17:15–17:35 for wave 15.
                    waveOffers[n] = new(wave * total + n, 360 + wave * 45 + random.NextDouble() * 20, from, to, people, accessible, city, duration, fare);
                }
                Array.Sort(waveOffers, static (a, b) => a.Start.CompareTo(b.Start));
                foreach (var offer in waveOffers)
                {
                if (processed % Every == 0)
                    cancel.ThrowIfCancellationRequested();
                var slot = new DispatchSlot(offer.Id.ToString(), offer.Start, offer.Start + offer.Duration, offer.From, offer.To);
                ResourceCalendar? chosen = null;
                var bestTravel = double.MaxValue;
                var reason = "No capacity before pickup";
                changed.Clear();
                // cityOffset is 0 in every pair, so only the offer's own city is searched, across
                // the three seat classes.
                foreach (var (cityOffset, k) in new[] { (0, 0), (0, 1), (0, 2) })
                {
                    // Skips pools that cannot serve the offer: accessible trips need class 1, more
                    // than four people rule out class 0, and more than six need class 2.
                    if (offer.Accessible && k != 1
                        || offer.People > 4 && k == 0
                        || offer.People > 6 && k != 2
                        || !pools.TryGetValue((offer.City + cityOffset, k), out var queue))
                        continue;
                    // Takes at most eight of the earliest-free cars from each pool. Dequeued cars
                    // stay out of the queue until they are put back below, so no car is examined
                    // twice for one offer.
                    for (var nearest = 0; nearest < 8 && queue.TryDequeue(out var r, out _); nearest++)
                    {
                        var why = r.Check(slot, offer.People, offer.Accessible);
                        // A car with no trips yet is treated as leaving at 06:00 (minute 360), so
                        // its travel estimate must arrive before the offer starts.
                        if (why is null && r.Slots.Count == 0 && 360 + DispatchIndex.EstimatedTravel(r.Position, offer.From) > offer.Start)
                            why = "Cannot reach first pickup before start";
                        // next becomes the car's new queue priority: the end of its last trip, or
                        // 0 if it has none.
                        var next = r.Slots.Count > 0 ? r.Slots[^1].End : 0;
                        if (why is null)
                        {
                            // Distance is measured from the last drop-off, or from the car's own
                            // position when that drop is null or the car has no trips.
                            var at = r.Slots.Count > 0 ? r.Slots[^1].Drop ?? r.Position : r.Position;
                            var travel = Rules.Distance(at.Latitude, at.Longitude, offer.From.Latitude, offer.From.Longitude) * 1.30;
                            // The strict comparison keeps the first-seen car when distances tie.
                            if (travel < bestTravel) { chosen = r; bestTravel = travel; }
                        }
                        else
                        {
                            // Only the last rejected car's reason survives; if no pool was
                            // examined, the default reason is kept.
                            reason = why.StartsWith("Downtime", StringComparison.Ordinal) ? "Driver/vehicle downtime"
                                : why.Contains("travel", StringComparison.Ordinal) ? "Travel gap / bounded candidate search"
                                : why;
                            // With disruptions on, a rejected car whose block overlaps this trip
                            // is pushed back to the block's end, so later offers do not dequeue it
                            // before then.
                            if (config.Disruptions)
                                foreach (var block in r.Blocks)
                                    if (offer.Start < block.End && block.Start < slot.End)
                                        next = Math.Max(next, block.End);
                        }
                        changed.Add((queue, r, next));
                    }
                }
                long fare = 0, variableCost = 0;
                if (chosen is not null)
                {
                    chosen.Reserve(slot, offer.People, offer.Accessible);
                    fare = offer.Fare;
                    // Cost is (trip km + empty km) × 0.28 plus trip and empty-travel minutes at 14
                    // per hour: 13 km trip, 2 km empty, 28 min gives 4.20 + 7.33 = 11.53, stored
                    // as 1153.
                    variableCost = (long)Math.Round((((Rules.Distance(offer.From.Latitude, offer.From.Longitude, offer.To.Latitude, offer.To.Longitude) * 1.30 + bestTravel) * .28) + ((offer.Duration + bestTravel / 35 * 60) / 60 * 14)) * 100);
                    result.Assigned++;
                    revenue += fare;
                    cost += variableCost;
                }
                else
                {
                    result.Held++;
                    result.HeldReasons[reason] = result.HeldReasons.GetValueOrDefault(reason) + 1;
                }
                // The chosen car is requeued at the end of its new trip and the others at next, so
                // each pool keeps the same size after every offer.
                foreach (var item in changed)
                    item.Queue.Enqueue(item.Resource, ReferenceEquals(item.Resource, chosen) ? slot.End : item.AvailableAt);
                // Writes every offer, whether held or assigned, with its driver, reason and money
                // in minor units.
                store.Add(id, offer.Id, chosen?.DriverId ?? "", slot, chosen is null ? "Held" : "Assigned", chosen is null ? reason : "", fare, variableCost, offer.People, offer.Accessible);
                // One idempotency receipt per 100 simulated requests gives a useful persisted
                // crash trail without running 688k SQLite writes through a fictitious network.
                if (offer.Id % 100 == 0)
                    store.Add(id, offer.Id, chosen?.DriverId ?? "", slot, chosen is null ? "Held" : "Assigned", chosen is null ? reason : "", fare, variableCost, offer.People, offer.Accessible);
                processed++;
                }
                // The percentage is capped at 99 so that progress never shows complete before the
                // audit has passed.
                progress?.Report($"{config.Name}: {processed:N0}/{requests:N0} requests ({Math.Min(99, 100.0 * processed / requests):0}%) · {result.Held:N0} held");
            }
            var audit = store.Audit(id);
            result.RetryReceipts = store.Duplicates;
            result.ScheduleOverlaps = audit.Overlaps;
            // The in-memory counts and minor-unit sums must equal the store's audit and show no
            // schedule overlaps; any mismatch throws before the run is marked completed.
            result.Reconciled = audit.Quotes == requests && audit.Assigned == result.Assigned
                && audit.Turnover == revenue && audit.VariableCost == cost && audit.Overlaps == 0
                && result.Assigned + result.Held == requests;
            if (!result.Reconciled)
                throw new InvalidDataException("Fleet persistence, money or schedule audit failed.");
            store.Finish(id, requests, processed, "Completed");
            result.FareRevenue = revenue / 100m;
            result.VariableContribution = (revenue - cost) / 100m;
            clock.Stop();
            result.Seconds = clock.Elapsed.TotalSeconds;
            // Math.Max prevents division by zero when the run is too fast for the clock to
            // measure.
            result.RequestsPerSecond = requests / Math.Max(.001, result.Seconds);
            // This is the peak working set of the whole process, not only of this run.
            result.WorkingSetMb = Process.GetCurrentProcess().PeakWorkingSet64 / 1048576.0;
            return result;
        }
        catch (OperationCanceledException)
        {
            // Offers already written stay in the store; the run is marked cancelled and the
            // exception is rethrown to the caller.
            store.Finish(id, requests, processed, "Cancelled — committed prefix retained");
            throw;
        }
    }

    /// <summary>
    /// Large customer-money ledger checks using two published customer-fare turnovers.
    /// The database stores integer minor units and every posted amount is reconciled.
    /// Turnover is scaled 1.0×, 1.5× and 2.0×.
    /// </summary>
    public static List<object> FinancialStress(string folder)
    {
        // Each scenario is split into exactly this many postings.
        const int postings = 10_000;
        var results = new List<object>();
        // SGD 1,032.3M FY25 taxi segment; USD 29.67B FY25 Uber Mobility segment.
        (string Name, string Currency, decimal Turnover)[] companies =
        [
            ("ComfortDelGro FY2025 taxi/PHV segment", "SGD", 1_032_300_000m),
            ("Uber FY2025 Mobility platform segment", "USD", 29_670_000_000m)
        ];
        foreach (var (name, currency, turnover) in companies)
        foreach (var scenario in new[] { 1m, 1.5m, 2m })
        {
            var id = Guid.NewGuid().ToString("N");
            using var store = new SimulationStore(Path.Combine(folder, "ledger-" + id + ".sqlite"), id);
            // Scales to minor units; the cast truncates any fraction, and the largest value, about
            // 5.9 × 10^12, fits in a long.
            var scaled = (long)(turnover * scenario * 100m);
            // Spreads the remainder one unit at a time over the first postings: 25,003 gives 2
            // each plus 1 for the first 5,003, which sums back to 25,003.
            var quotient = scaled / postings;
            var remainder = scaled % postings;
            for (var n = 0; n < postings; n++)
                store.Add(id, n, "", new DispatchSlot(n.ToString(), n, n, null, null), "Ledger", "Synthetic turnover capacity only",
                    quotient + (n < remainder ? 1 : 0), 0, 0, false);
            var audit = store.Audit(id);
            if (audit.Quotes != postings || audit.Turnover != scaled)
                throw new InvalidDataException("Large-money ledger reconciliation failed.");
            store.Finish(id, postings, postings, "Completed");
            // ExactReconciliation is always true here, because any mismatch has already thrown.
            results.Add(new { Name = name, Currency = currency, Scale = scenario, Turnover = scaled / 100m, Entries = postings, ExactReconciliation = true });
        }
        return results;
    }
}
