/*
 * Simulates one taxi working day by day through randomly generated ride offers under a named
 * dispatch policy, then compares policies on training and holdout markets. Run builds each day's
 * market from seeded generators, picks a shift start from earlier days' demand, steps a minute
 * clock through the shift choosing offers, repositioning and returning home, and fills a SoloDay
 * with money, distance and time totals. The car's position and the hourly demand history carry
 * from one day into the next. Summarise totals day records, and Study ranks the policies on
 * training seeds and then replays each holdout seed against "First available".
 */
using System.IO;

namespace TaxiBooking;

public static class SoloSimulation
{
    private static DispatchPoint Home => new(53.5, -1.35);
    /// <summary>
    /// Every distance, cost and travel time here goes through this 1.3 scaling of Rules.Distance.
    /// </summary>
    private static double Km(DispatchPoint a, DispatchPoint b) => Rules.Distance(a.Latitude, a.Longitude, b.Latitude, b.Longitude) * 1.3;
    /// <summary>
    /// Two decimals with midpoints away from zero, e.g. 2.345 becomes 2.35.
    /// </summary>
    private static decimal Round(decimal d) => decimal.Round(d, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Assumes 50 per hour, so 25 km scores as 30 minutes; used only for offer scoring.
    /// </summary>
    private static double ReturnMinutesForScore(DispatchPoint point) => Km(point, Home) / 50 * 60;
    /// <summary>
    /// Cancels and ActualFactor come from the hidden generator and are never read while scoring, so
    /// choices are made without knowing them.
    /// </summary>
    private sealed record Offer(int Id, int Released, int Pickup, DispatchPoint From, DispatchPoint To, int Duration, double Km, decimal Fare, bool Cancels, double ActualFactor);

    /// <summary>
    /// The policy string is read by substring: "12" or "8" sets the score threshold, anything other
    /// than "First available" enables contribution scoring, and a "Flexible" prefix shortens the
    /// idle cut-offs. hiddenSalt shifts only the hidden stream, so offers stay the same while
    /// cancellations and duration factors change.
    /// </summary>
    public static List<SoloDay> Run(int seed, int days, string policy, SoloEconomics costs, int hiddenSalt = 0)
    {
        costs.Validate();
        // point is declared outside the day loop, so a day starts wherever the previous one ended
        // if the return home did not fit.
        var result = new List<SoloDay>(); var prior = new List<int[]>(); var point = Home;
        var threshold = policy.Contains("12") ? 12 : policy.Contains("8") ? 8 : 0;
        var contribution = policy != "First available";
        var flexible = policy.StartsWith("Flexible");
        for (var day = 0; day < days; day++)
        {
            // rng drives the visible market and hidden drives outcomes; both are fixed by seed and
            // day, so equal arguments reproduce a run. Regime 0 gives 1–8 offers, regime 4 gives
            // 65–99, the rest 25–64.
            var rng = new Random(seed * 7919 + day * 104729); var hidden = new Random(seed * 3571 + day * 524287 + hiddenSalt); var regime = rng.Next(5);
            var count = regime == 4 ? rng.Next(65, 100) : regime == 0 ? rng.Next(1, 9) : rng.Next(25, 65);var offers = new List<Offer>(count); var byHour = new int[24];
            for (var id = 0; id < count; id++)
            {
                // Regime 1 puts 70% of pickups in hours 6–10, regime 2 puts 70% in 16–21, regime 4
                // uses 12–21 and the others spread over 6–21.
                var hour = regime switch { 1 => rng.NextDouble() < .7 ? rng.Next(6, 11) : rng.Next(11, 22), 2 => rng.NextDouble() < .7 ? rng.Next(16, 22) : rng.Next(6, 16), 4 => rng.Next(12, 22), _ => rng.Next(6, 22) };
                // byHour counts offers by pickup hour and feeds Forecast on later days.
                var release = hour * 60 + rng.Next(60); byHour[hour]++; var longJob = rng.NextDouble() < .09;
                var from = new DispatchPoint(Home.Latitude + (rng.NextDouble() - .5) * .12, Home.Longitude + (rng.NextDouble() - .5) * .16);
                var to = longJob ? new DispatchPoint(53.36, -2.27) : new DispatchPoint(Home.Latitude + (rng.NextDouble() - .5) * .12, Home.Longitude + (rng.NextDouble() - .5) * .16);
                // Minutes at 32 per hour (70 for long jobs) plus 5, at least 10; e.g. a local 8 km
                // job gives ceil(15) + 5 = 20.
                var km = Km(from, to); var duration = Math.Max(10, (int)Math.Ceiling(km / (longJob ? 70 : 32) * 60) + 5);
                // E.g. 8 km local: 8 / 1.609344 ≈ 4.97, × 1.9 ≈ 9.45, + 4 = 13.45, then scaled by
                // a random factor between .7 and 1.4.
                var fare = Round((decimal)Math.Max(6, 4 + km / 1.609344 * (longJob ? 1.25 : 1.9)) * (decimal)(.7 + rng.NextDouble() * .7));
                // 15% of offers become visible an hour before pickup (never before minute 0); the
                // rest appear at the pickup minute.
                offers.Add(new Offer(id, rng.NextDouble() < .15 ? Math.Max(0, release - 60) : release, release, from, to, duration, km, fare, hidden.NextDouble() < .10, .85 + hidden.NextDouble() * .8));
            }

            // "First available" chooses the earliest Released, and on ties the first in this order
            // wins because the comparison is strict.
            offers.Sort((a, b) => a.Released.CompareTo(b.Released));
            var driverOut = day % 13 == 4 || rng.NextDouble() < .035;
            var serviceDue = day % 10 == 2;
            var breakdown = day % 11 == 7;
            // The surprise breakdown starts between 11:00 and 15:59 and lasts 120–269 minutes, cut
            // at 22:00.
            var breakStart = 660 + rng.Next(300);
            var breakEnd = Math.Min(22 * 60, breakStart + 120 + rng.Next(150));
            var planned = 6 * 60;
            // Compares summed demand of the last five days for the 10 hours from 06:00 and from
            // 12:00; 12:00 wins only if strictly higher. A service day with a 06:00 start moves to
            // 11:00, after the service block. Day one and "First available" always start at 06:00.
            if (contribution && prior.Count > 0) { planned = Forecast(12 * 60) > Forecast(6 * 60) ? 12 * 60 : 6 * 60; if (serviceDue && planned == 6 * 60) planned = 11 * 60; }
            // A 12:00 start closes at 22:00, a 06:00 start at 16:00.
            var close = Math.Min(22 * 60, planned + 10 * 60);
            var record = new SoloDay { Seed = seed, Day = day + 1, Policy = policy, Offers = offers.Count, FixedCosts = costs.FixedPerDay, Repair = breakdown ? costs.RepairCost : 0, Events = (driverOut ? "Driver unavailable; " : "") + (serviceDue ? "Known vehicle service 08:00–11:00; " : "") + (breakdown ? $"Surprise breakdown {breakStart / 60:00}:{breakStart % 60:00}–{breakEnd / 60:00}:{breakEnd % 60:00}; " : "") + (regime == 4 ? "Demand spike" : regime == 0 ? "Quiet market" : "Variable demand") };
            // The history is still recorded so later days can forecast.
            if (driverOut) { record.Unserved = offers.Count; result.Add(record); prior.Add(byHour); continue; }
            var calendar = new ResourceCalendar { DriverId = "SOLO", VehicleId = "CAR", Seats = 4, Position = point, Travel = (a, b) => Km(a, b) / 32 * 60 };
            if (serviceDue) calendar.Blocks.Add((8 * 60, 11 * 60, "Vehicle service"));
            var driverBreakStart = planned + 4 * 60;
            var driverBreakEnd = driverBreakStart + 30;
            calendar.Blocks.Add((driverBreakStart, driverBreakEnd, "Planned driver break"));
            // started stops an offer being taken twice; lastUseful is the end of the last job and
            // drives the idle cut-off.
            var started = new HashSet<int>(); var time = (double)planned; var lastUseful = (double)planned; var breakdownApplied = false;
            while (time < close)
            {
                // The breakdown enters the calendar only once the clock reaches it, so earlier
                // choices cannot plan around it.
                if (breakdown && !breakdownApplied && time >= breakStart) { calendar.Blocks.Add((breakStart, breakEnd, "Vehicle breakdown")); breakdownApplied = true; }
                // A default tuple has Start equal to End, which is how "no current block" is
                // detected.
                var busy = calendar.Blocks.FirstOrDefault(b => time >= b.Start && time < b.End);
                if (busy.End > busy.Start) { time = Math.Min(close, busy.End); continue; }
                Offer? chosen = null; double chosenEmpty = 0, chosenPickup = 0; var bestScore = double.NegativeInfinity;
                foreach (var offer in offers)
                {
                    // An offer is eligible once released and until 15 minutes past its pickup.
                    if (started.Contains(offer.Id) || offer.Released > time || offer.Pickup + 15 < time) continue;
                    var empty = Km(point, offer.From); var travel = empty / 32 * 60; var pickup = Math.Max(time + travel, offer.Pickup);
                    // E.g. now 600, requested 605, 8 km away: travel 15, pickup 615, within both
                    // the 620 limits.
                    if (pickup > offer.Pickup + 15 || pickup > time + 20) continue;
                    // Contribution policies pad the duration by 20% before checking that the job
                    // and a return home fit before close.
                    var duration = offer.Duration * (contribution ? 1.2 : 1); var back = Km(offer.To, Home) / 50 * 60; if (pickup + duration + back > close) continue;
                    var slot = new DispatchSlot(offer.Id.ToString(), time, pickup + duration, point, offer.To);
                    if (calendar.Check(slot) != null) continue;
                    // A return leg is charged only when the drop-off is over 25 km from home.
                    var estimatedReturn = Km(offer.To, Home) > 25 ? Km(offer.To, Home) : 0; var expected = offer.Fare * (1 - costs.CommissionRate) - (decimal)(empty + offer.Km + estimatedReturn) * (costs.FuelPerKm + costs.MaintenancePerKm);
                    var expectedMinutes = pickup + duration - time + (Km(offer.To, Home) > 25 ? ReturnMinutesForScore(offer.To) : 0);
                    // Net money per hour, with the time floored at 6 minutes; e.g. 12 over 45
                    // minutes scores 16 and passes a threshold of 12.
                    var score = (double)expected / Math.Max(.1, expectedMinutes / 60);
                    if (contribution && score < threshold) continue;
                    // Negating Released makes "First available" pick the earliest released offer.
                    var candidateScore = contribution ? score : -offer.Released;
                    if (candidateScore > bestScore) { bestScore = candidateScore; chosen = offer; chosenEmpty = empty; chosenPickup = pickup; }
                }
                if (chosen == null)
                {
                    var distance = Km(point, Home); var back = distance / 50 * 60;
                    // Repositions home only when more than 25 km away and the trip fits before
                    // close.
                    if (distance > 25 && time + back <= close)
                    {
                        var returnSlot = new DispatchSlot("reposition-" + time, time, time + back, point, Home);
                        if (calendar.Check(returnSlot) == null)
                        {
                            // If the breakdown would start during the trip, the car stops at that
                            // minute partway along the line, by the fraction moved.
                            var end = breakdown && !breakdownApplied && breakStart >= time && breakStart < time + back ? breakStart : time + back;
                            var moved = Math.Clamp((end - time) / Math.Max(.001, back), 0, 1); var landed = new DispatchPoint(point.Latitude + (Home.Latitude - point.Latitude) * moved, point.Longitude + (Home.Longitude - point.Longitude) * moved);
                            calendar.Reserve(new DispatchSlot(returnSlot.Id, time, end, point, landed), 1);
                            record.EmptyKm += distance * moved; record.VariableCosts += (decimal)(distance * moved) * (costs.FuelPerKm + costs.MaintenancePerKm); record.BusyMinutes += end - time; time = end; point = landed; continue;
                        }
                    }
                    // Contribution policies end the day once enough time has passed since the
                    // start and since the last job (120 and 45 minutes when flexible, else 240 and
                    // 90); otherwise the clock advances one minute.
                    if (contribution && (time - planned >= (flexible ? 120 : 240) && time - lastUseful >= (flexible ? 45 : 90))) break; time += 1; continue;
                }
                // Assigned only while negative, so it keeps the day's first pick.
                if (record.FirstDecisionId < 0) record.FirstDecisionId = chosen.Id; started.Add(chosen.Id);
                // The real end uses the hidden duration factor; a cancellation holds the car 5
                // minutes after pickup.
                var naturalEnd = chosenPickup + (chosen.Cancels ? 5 : chosen.Duration * chosen.ActualFactor);
                var blockers = calendar.Blocks.Where(b => b.Start >= time && b.Start < naturalEnd).Select(b => b.Start).ToList();
                if (breakdown && !breakdownApplied && breakStart >= time && breakStart < naturalEnd) blockers.Add(breakStart);
                // Any block, or a pending breakdown, starting inside the job cuts it short; e.g.
                // natural end 700 and a block at 690 ends the job at 690 as interrupted.
                var limit = blockers.Count == 0 ? close : Math.Min(close, blockers.Min());
                var interrupted = naturalEnd > limit; var actualEnd = Math.Min(naturalEnd, limit);
                var progress = Math.Clamp((actualEnd - chosenPickup) / Math.Max(1, naturalEnd - chosenPickup), 0, 1);
                // Empty distance scales by how much of the approach was driven, reaching 1 at
                // pickup.
                var paidKm = chosen.Cancels ? 0 : chosen.Km * progress; var emptyKm = chosenEmpty * Math.Clamp((actualEnd - time) / Math.Max(1, chosenPickup - time), 0, 1);
                // Cut before pickup, the car lies along the approach; a cancellation leaves it at
                // pickup; otherwise it lies along the ride by progress.
                var endPoint = actualEnd < chosenPickup ? new DispatchPoint(point.Latitude + (chosen.From.Latitude - point.Latitude) * Math.Clamp((actualEnd - time) / Math.Max(1, chosenPickup - time), 0, 1), point.Longitude + (chosen.From.Longitude - point.Longitude) * Math.Clamp((actualEnd - time) / Math.Max(1, chosenPickup - time), 0, 1)) : chosen.Cancels ? chosen.From : new DispatchPoint(chosen.From.Latitude + (chosen.To.Latitude - chosen.From.Latitude) * progress, chosen.From.Longitude + (chosen.To.Longitude - chosen.From.Longitude) * progress);
                calendar.Reserve(new DispatchSlot(chosen.Id.ToString(), time, actualEnd, point, endPoint), 1);
                record.BusyMinutes += actualEnd - time; record.EmptyKm += emptyKm; record.PaidKm += paidKm;
                // Interrupted and cancelled jobs earn nothing but still pay for the distance
                // driven.
                decimal commission = 0; if (interrupted) record.Interrupted++; else if (chosen.Cancels) record.Cancelled++; else { record.Completed++; record.GrossFares += chosen.Fare; commission = chosen.Fare * costs.CommissionRate; }
                record.VariableCosts += commission + (decimal)(emptyKm + paidKm) * (costs.FuelPerKm + costs.MaintenancePerKm);
                // The .001 minimum keeps the clock moving when a job ends at once.
                point = endPoint; time = Math.Max(time + .001, actualEnd); lastUseful = time;
            }
            var returnDistance = Km(point, Home);
            var returnTravel = returnDistance / 50 * 60;
            // When the return does not fit before close, the car stays put and the next day starts
            // there.
            if (time + returnTravel <= close)
            {
                var returnSlot = new DispatchSlot("return", time, time + returnTravel, point, Home);
                if (calendar.Check(returnSlot) == null)
                {
                    var end = breakdown && !breakdownApplied && breakStart >= time && breakStart < time + returnTravel ? breakStart : time + returnTravel;
                    // A zero-length return counts as fully done.
                    var progress = returnTravel > 0 ? Math.Clamp((end - time) / returnTravel, 0, 1) : 1;
                    record.EmptyKm += returnDistance * progress; record.VariableCosts += (decimal)(returnDistance * progress) * (costs.FuelPerKm + costs.MaintenancePerKm); record.BusyMinutes += returnTravel * progress; time = end;
                    point = new DispatchPoint(point.Latitude + (Home.Latitude - point.Latitude) * progress, point.Longitude + (Home.Longitude - point.Longitude) * progress);
                }
            }
            // Duty ends at the clock, clamped between the start and close.
            var dutyEnd = Math.Min(close, Math.Max((double)planned, time));
            record.DutyHours = (dutyEnd - planned) / 60;
            // The breakdown period is added even if already in the calendar; the union counts
            // overlaps once.
            var unavailable = UnionMinutes(calendar.Blocks.Select(x => (x.Start, x.End)).Concat(breakdown ? new[] { ((double)breakStart, (double)breakEnd) } : Array.Empty<(double, double)>()), planned, dutyEnd);
            record.AvailableMinutes = Math.Max(0, dutyEnd - planned - unavailable);
            record.Labour = Round((decimal)record.DutyHours * costs.DriverPerHour); record.VariableCosts = Round(record.VariableCosts); record.GrossFares = Round(record.GrossFares); record.Unserved = offers.Count - record.Completed - record.Cancelled - record.Interrupted;
            // Study aborts if any day has a violation.
            if (record.Unserved < 0 || record.BusyMinutes > record.AvailableMinutes + .01) record.ConstraintViolations++;
            result.Add(record);prior.Add(byHour);
        }
        return result;
        // Sums up to five past days over hours start to start + 9, capped at hour 23; 06:00 covers
        // hours 6–15.
        double Forecast(int start) { double sum = 0; foreach (var h in prior.TakeLast(5)) for (var i = start / 60; i < Math.Min(24, start / 60 + 10); i++) sum += h[i]; return sum; }
    }
    /// <summary>
    /// Clips each period to the window and adds only the part beyond the furthest end so far; e.g.
    /// [60,120] and [100,150] within [0,200] give 60 + 30 = 90.
    /// </summary>
    private static double UnionMinutes(IEnumerable<(double Start, double End)> periods, double begin, double end)
    {
        double total = 0, frontier = begin;
        foreach (var (start, finish) in periods.OrderBy(x => x.Start))
        {
            var a = Math.Max(begin, start); var b = Math.Min(end, finish);
            if (b > a) { total += Math.Max(0, b - Math.Max(frontier, a)); frontier = Math.Max(frontier, b); }
        }
        return total;
    }

    /// <summary>
    /// Utilisation is busy over available minutes as a percentage, with available floored at 1.
    /// </summary>
    public static SoloSummary Summarise(IEnumerable<SoloDay> records, string policy)
    {var rows=records.ToArray();return new SoloSummary{Policy=policy,Days=rows.Length,Offers=rows.Sum(x=>x.Offers),Completed=rows.Sum(x=>x.Completed),Interrupted=rows.Sum(x=>x.Interrupted),GrossFares=rows.Sum(x=>x.GrossFares),CashSurplus=rows.Sum(x=>x.CashSurplus),EconomicProfit=rows.Sum(x=>x.EconomicProfit),DutyHours=rows.Sum(x=>x.DutyHours),Utilisation=rows.Sum(x=>x.BusyMinutes)/Math.Max(1,rows.Sum(x=>x.AvailableMinutes))*100,EmptyKm=rows.Sum(x=>x.EmptyKm),LossDays=rows.Count(x=>x.EconomicProfit<0)};}
    public static SoloStudy Study(int seed, SoloEconomics costs, int validationSeeds = 100, int days = 30, CancellationToken token = default, IProgress<string>? progress = null)
    {
        var report = new SoloStudy { ValidationSeeds = validationSeeds };
        foreach (var policy in new[] { "First available", "Contribution 0", "Contribution 8", "Contribution 12", "Flexible 8" })
        {
            token.ThrowIfCancellationRequested();
            // Each policy trains on seeds seed to seed + 11, 14 days each.
            var training=Enumerable.Range(0,12).SelectMany(i=>Run(seed+i,14,policy,costs)).ToArray();
            report.Training.Add(Summarise(training,policy));
        }
        // "First available" is the baseline and cannot be the profit pick; the cash pick may be
        // any policy, and ties go to the earlier one in the list.
        report.SelectedPolicy=report.Training.Where(x=>x.Policy!="First available").OrderByDescending(x=>x.EconomicProfit).First().Policy;
        report.SelectedCashPolicy=report.Training.OrderByDescending(x=>x.CashSurplus).First().Policy;
        var changes = new List<decimal>();var cashChanges=new List<decimal>();
        List<SoloDay> comparisonSelected = new(), comparisonFirst = new(), comparisonCash = new();
        for (var i = 0; i < validationSeeds; i++)
        {
            token.ThrowIfCancellationRequested();
            int holdoutSeed = seed + 10_000 + i;
            var first = Run(holdoutSeed, days, "First available", costs);
            var selected = Run(holdoutSeed, days, report.SelectedPolicy, costs);
            // Runs are reused when the cash policy matches one already run, since equal seed and
            // policy reproduce the same days.
            var cash = report.SelectedCashPolicy == "First available" ? first : report.SelectedCashPolicy == report.SelectedPolicy ? selected : Run(holdoutSeed, days, report.SelectedCashPolicy, costs);
            comparisonCash.AddRange(cash);
            cashChanges.Add(cash.Sum(x => x.CashSurplus) - first.Sum(x => x.CashSurplus));
            if (first.Concat(selected).Concat(cash).Any(x => x.ConstraintViolations > 0)) throw new InvalidDataException("Solo physical availability audit failed.");
            comparisonFirst.AddRange(first); comparisonSelected.AddRange(selected);
            changes.Add(selected.Sum(x => x.EconomicProfit) - first.Sum(x => x.EconomicProfit));
            // Reports on every tenth seed, from the first.
            if (i % 10 == 0) progress?.Report($"Single car: {i + 1}/{validationSeeds} independent holdout markets");
        }
        report.Holdout.Add(Summarise(comparisonFirst, "First available")); report.Holdout.Add(Summarise(comparisonSelected, report.SelectedPolicy));
        if(report.SelectedCashPolicy!="First available"&&report.SelectedCashPolicy!=report.SelectedPolicy) report.Holdout.Add(Summarise(comparisonCash, report.SelectedCashPolicy));
        // With an even count the upper middle is taken, e.g. index 50 of 100; zero validation
        // seeds makes this index fail.
        cashChanges.Sort();report.MedianCashChange=cashChanges[cashChanges.Count/2];report.CashImprovedSeedsPercent=100.0*cashChanges.Count(x=>x>0)/cashChanges.Count;
        // The factor fares must scale by to cover all costs when commission scales too: costs
        // without commission divided by fares after commission. It is 0 when there are no fares or
        // commission is 100% or more.
        foreach(var row in report.Holdout){var source=row.Policy=="First available"?comparisonFirst:row.Policy==report.SelectedPolicy?comparisonSelected:comparisonCash;row.ScheduleBreakEvenFareMultiplier=row.GrossFares>0&&costs.CommissionRate<1?(source.Sum(x=>x.VariableCosts+x.FixedCosts+x.Repair+x.Labour)-row.GrossFares*costs.CommissionRate)/(row.GrossFares*(1-costs.CommissionRate)):0;}
        // Daily keeps only the first holdout seed's days under the selected policy.
        report.Daily=comparisonSelected.Where(x=>x.Seed==seed+10_000).ToList();
        changes.Sort(); report.MedianProfitChange = changes[changes.Count / 2]; report.ImprovedSeedsPercent = 100.0 * changes.Count(x => x > 0) / changes.Count;
        return report;
    }
}
