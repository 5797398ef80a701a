/*
 * Builds a draft plan that gives each confirmed booking on one day the closest driver a shared
 * DispatchIndex accepts, reserving every pick so later bookings see it. Bookings it cannot place
 * come back as held reason strings.
 */
namespace TaxiBooking;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Deterministic nearest available driver per booking (draft only — nothing committed).</summary>
public static class AllocationPlanning
{
    public static AllocationProposal Propose(Workspace source, DateTime date)
    {
        var index = new DispatchIndex(source, "");
        var allocations = new List<Allocation>();
        var held = new List<string>();
        // Earliest pickup first, with id breaking ties, so results repeat and earlier bookings
        // claim drivers first.
        foreach (var b in source.Bookings.Where(b => b.PickupAt.Date == date.Date && b.Status == "Confirmed").OrderBy(b => b.PickupAt).ThenBy(b => b.Id))
        {
            if (!b.PickupLat.HasValue) { held.Add(b.Id + ": locate pickup first"); continue; }
            // A driver qualifies only when Check returns null; equal distances fall to the lower
            // driver id.
            var candidate = source.Drivers.Where(d => index.Check(b, d.Id) == null).OrderBy(d => Rules.Distance(d.Latitude, d.Longitude, b.PickupLat!.Value, b.PickupLon!.Value)).ThenBy(d => d.Id).FirstOrDefault();
            if (candidate == null) { held.Add(b.Id + ": no eligible driver with a free time block, travel gap and available vehicle"); continue; }
            var km = Rules.Distance(candidate.Latitude, candidate.Longitude, b.PickupLat!.Value, b.PickupLon!.Value);
            // Reserve before the next booking is checked, so later Check calls see this
            // assignment.
            index.Reserve(b, candidate.Id);
            allocations.Add(new Allocation(b.Id, candidate.Id, candidate.Name, km));
        }
        return new AllocationProposal(source.Revision, allocations, held);
    }
}
public sealed record AllocationProposal(int Revision, List<Allocation> Allocations, List<string> Held);
public sealed record Allocation(string BookingId, string DriverId, string DriverName, double Km);
