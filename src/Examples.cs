/*
 * Builds fictional demonstration workspaces for the taxi booking program. Create fills a Workspace
 * with branding, eight vehicle and driver pairs, and a day of generated bookings whose fields
 * cycle through modulo patterns of the loop index. It then moves three bookings into assigned or
 * in-progress states through Rules and validates the result. Single starts from Create's output,
 * cuts it down to one car and one driver, adds dated unavailability and replaces the bookings with
 * twelve irregularly spaced trips. Places returns a fixed list of twelve named coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaxiBooking
{
    public static class Examples
    {
        /// <summary>
        /// Reuses Create so that brand, places and fleet fields come from one source, then
        /// overwrites the parts that differ.
        /// </summary>
        public static Workspace Single()
        {
            var w = Create();
            w.Name = "Single taxi — uneven demand and downtime";
            w.Brand.Name = "One Car Demonstration";
            // Clearing first drops Create's bookings, including the ones it already assigned, so
            // only the twelve trips below remain.
            w.Bookings.Clear();
            // Take(1) keeps the first vehicle and driver Create added, V01 and D01, which Create
            // already pairs with each other.
            w.Vehicles = w.Vehicles.Take(1).ToList();
            w.Drivers = w.Drivers.Take(1).ToList();
            // Both blocks are relative to DateTime.Today: the driver is away 12:00–12:30 and the
            // vehicle 10:00–13:00, so the bookings at 10:05 and 10:45 fall inside the vehicle
            // block.
            w.Drivers[0].Unavailable.Add(new UnavailablePeriod { Start = DateTime.Today.AddHours(12), End = DateTime.Today.AddHours(12.5), Reason = "Driver break" });
            w.Vehicles[0].Unavailable.Add(new UnavailablePeriod { Start = DateTime.Today.AddHours(10), End = DateTime.Today.AddHours(13), Reason = "Planned vehicle service" });
            // Pickup times in minutes after midnight: 420 is 07:00 and 1170 is 19:30, with uneven
            // gaps between them.
            var times = new[] { 420, 450, 465, 555, 605, 645, 780, 810, 825, 990, 1080, 1170 };
            for (var i = 0; i < times.Length; i++)
            {
                // Uses only the first six places, and the destination is two places further on, so
                // pickup and drop always differ; for i = 4 the trip runs from place 4 to place 0.
                var from = w.Places[i % 6];
                var to = w.Places[(i + 2) % 6];
                // In the fare, i % 4 * 9m binds before the addition, giving 8, 17, 26 or 35;
                // durations cycle 30, 40, 50 minutes and passengers 1 to 3.
                w.Bookings.Add(new Booking
                {
                    Id = "SOLO-" + (i + 1).ToString("00"),
                    Customer = "Sample passenger " + (i + 1),
                    Phone = "07000 000000",
                    Pickup = from.Name,
                    Destination = to.Name,
                    PickupLat = from.Latitude,
                    PickupLon = from.Longitude,
                    DropLat = to.Latitude,
                    DropLon = to.Longitude,
                    PickupAt = DateTime.Today.AddMinutes(times[i]),
                    Passengers = 1 + i % 3,
                    Status = "Confirmed",
                    Fare = 8 + i % 4 * 9m,
                    DurationMinutes = 30 + i % 3 * 10,
                    Notes = "Synthetic erratic demand. See Simulation lab for cost/owner-time comparison."
                });
            }
            w.History.Add(new Journal { Action = "One-car example", Detail = "One driver/car; driver break and vehicle service are dated blocks" });
            // Validates only after every edit, so the blocks and the new bookings are checked
            // together.
            Rules.Validate(w);
            return w;
        }

        /// <summary>
        /// Builds a new list on each call, so callers may change it without affecting later calls.
        /// </summary>
        public static List<Place> Places()
        {
            return
            [
                new Place { Id = "wath", Name = "Wath town centre", Latitude = 53.5036, Longitude = -1.3452 },
                new Place { Id = "rotherham", Name = "Rotherham Central station", Latitude = 53.4324, Longitude = -1.3618 },
                new Place { Id = "sheffield", Name = "Sheffield station", Latitude = 53.3776, Longitude = -1.4621 },
                new Place { Id = "barnsley", Name = "Barnsley interchange", Latitude = 53.5541, Longitude = -1.4772 },
                new Place { Id = "doncaster", Name = "Doncaster station", Latitude = 53.5224, Longitude = -1.1396 },
                new Place { Id = "meadowhall", Name = "Meadowhall interchange", Latitude = 53.4160, Longitude = -1.4120 },
                new Place { Id = "manchester", Name = "Manchester Airport terminal approach", Latitude = 53.3650, Longitude = -2.2720 },
                new Place { Id = "leeds", Name = "Leeds Bradford Airport approach", Latitude = 53.8661, Longitude = -1.6602 },
                new Place { Id = "mexborough", Name = "Mexborough station", Latitude = 53.4909, Longitude = -1.2887 },
                new Place { Id = "swinton", Name = "Swinton station", Latitude = 53.4862, Longitude = -1.3054 },
                new Place { Id = "dearne", Name = "Bolton upon Dearne station", Latitude = 53.5189, Longitude = -1.3117 },
                new Place { Id = "elsecar", Name = "Elsecar station", Latitude = 53.4987, Longitude = -1.4274 }
            ];
        }

        /// <summary>
        /// The airport flag switches the name, brand, booking count, destinations, fare, duration
        /// and account fields.
        /// </summary>
        public static Workspace Create(bool airport = false)
        {
            var w = new Workspace
            {
                Name = airport ? "Airport & account bookings" : "Dearne Valley daily dispatch",
                Demonstration = true,
                Brand = new CompanyBrand
                {
                    Name = airport ? "Northbank Airport Cars" : "Dearne Valley Cars",
                    Tagline = airport ? "Your airport journey, carefully planned." : "Your local journey starts here.",
                    Phone = "01234 000000",
                    Email = "demo@example.invalid",
                    Area = "Dearne Valley, Rotherham, Sheffield & airports",
                    Colour = airport ? "#355BB7" : "#168B80"
                }
            };

            // Vehicle 6 is the eight-seat minibus and vehicle 3 the only accessible one, with six
            // seats; the rest are four-seat saloons.
            for (var i = 1; i <= 8; i++)
            {
                w.Vehicles.Add(new Cab
                {
                    Id = "V" + i.ToString("00"),
                    Registration = $"DEMO {i:00}",
                    Description = i == 6 ? "Eight-seat minibus" : i == 3 ? "Accessible people carrier" : "Comfort saloon",
                    Seats = i == 6 ? 8 : i == 3 ? 6 : 4,
                    Accessible = i == 3
                });
                // Driver i is linked to the vehicle with the same number and positioned at
                // w.Places[i % 6]; only D08 starts off duty.
                w.Drivers.Add(new Driver
                {
                    Id = "D" + i.ToString("00"),
                    Name = new[] { "Alex Morgan", "Sam Patel", "Jo Taylor", "Casey Wilson", "Jamie Clarke", "Robin Evans", "Chris Ali", "Charlie Reed" }[i - 1],
                    VehicleId = "V" + i.ToString("00"),
                    Latitude = w.Places[i % 6].Latitude,
                    Longitude = w.Places[i % 6].Longitude,
                    OnDuty = i != 8
                });
            }

            // 48 bookings produce pickups from 07:00 to 17:35; the airport's 24 bookings stop at
            // 13:35.
            var count = airport ? 24 : 48;
            for (var i = 0; i < count; i++)
            {
                var from = w.Places[i % 6];
                // Airport trips alternate between w.Places indexes 6 and 7, so the workspace must
                // hold at least eight places; local trips go two places on within the first six.
                var to = w.Places[airport ? 6 + i % 2 : (i + 2) % 6];
                // Bookings come in blocks of eight, two hours apart and five minutes apart within
                // a block; for i = 19 that is 07:00 + 4 h + 15 min = 11:15.
                var pickup = DateTime.Today.AddHours(7 + (i / 8) * 2).AddMinutes(i % 8 * 5);
                // Every seventh booking carries five passengers, every thirteenth needs access,
                // every sixth is still Requested, and every third comes from the website.
                w.Bookings.Add(new Booking
                {
                    Id = $"TX-{i + 1:00000}",
                    Customer = $"Sample passenger {i + 1:00}",
                    Phone = $"07000 {i + 1:000000}",
                    Pickup = from.Name,
                    Destination = to.Name,
                    PickupLat = from.Latitude,
                    PickupLon = from.Longitude,
                    DropLat = to.Latitude,
                    DropLon = to.Longitude,
                    PickupAt = pickup,
                    Passengers = i % 7 == 0 ? 5 : 1 + i % 3,
                    Accessible = i % 13 == 0,
                    Status = i % 6 == 0 ? "Requested" : "Confirmed",
                    Fare = airport ? 65m + i % 5 * 10 : 12m + i % 9 * 2,
                    DurationMinutes = airport ? 120 : 45,
                    Source = i % 3 == 0 ? "Website" : "Office",
                    Account = airport && i % 3 == 1 ? "Northbank Workshops" : "",
                    Payment = airport && i % 3 == 1 ? "Account" : "Cash",
                    Notes = i % 11 == 0 ? "Meet at the main entrance. Synthetic demonstration booking." : "Synthetic demonstration record."
                });
            }

            // Booking ids are one-based, so TX-00002 is loop index 1; TX-00004 is stepped through
            // On the way before Arrived rather than set straight to Arrived.
            Rules.Assign(w, "TX-00002", "D01");
            Rules.Assign(w, "TX-00003", "D03");
            Rules.Status(w, "TX-00003", "On the way");
            Rules.Assign(w, "TX-00004", "D04");
            Rules.Status(w, "TX-00004", "On the way");
            Rules.Status(w, "TX-00004", "Arrived");
            w.History.Add(new Journal { Action = "Example opened", Detail = w.Name + " · fictional passengers, drivers and vehicles" });
            // Validation runs after the assignments and status changes, so it sees the workspace
            // in its final state.
            Rules.Validate(w);
            return w;
        }
    }
}
