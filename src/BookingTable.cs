/*
 * Converts bookings to and from a Table of string rows: Export writes the header and one row per
 * booking, and Import reads such rows back as new bookings. Both share Header and the When
 * pattern, so an exported file imports again. Import finds columns by trimmed header text, so
 * their order may differ, and it ignores Status and Driver.
 */
using System.Globalization;
using System.IO;
using DesktopInterchange;

namespace TaxiBooking;

/// <summary>
/// Bookings as an interchange table: one header row, then a row per booking. Values are written in
/// invariant culture so a file reads back the same on any machine.
/// </summary>
public static class BookingTable
{
    static readonly string[] Header = ["Id", "Pickup at", "Passenger", "Telephone", "Pickup", "Destination", "Pickup latitude", "Pickup longitude", "Destination latitude", "Destination longitude", "Passengers", "Accessible", "Duration minutes", "Fare", "Payment", "Account", "Notes", "Status", "Driver"];
    /// <summary>
    /// Minute precision: seconds are dropped on export, and ParseExact on import refuses any other
    /// layout.
    /// </summary>
    const string When = "yyyy-MM-dd HH:mm";

    public static Table Export(IEnumerable<Booking> bookings)
    {
        var table = new Table(); table.Rows.Add(Header);
        // The "R" format writes a double that parses back to the same value; a missing coordinate
        // becomes an empty cell, which Import reads back as null.
        static string Pin(double? value) => value?.ToString("R", CultureInfo.InvariantCulture) ?? "";
        foreach (var b in bookings)
            table.Rows.Add([b.Id, b.PickupAt.ToString(When, CultureInfo.InvariantCulture), b.Customer, b.Phone, b.Pickup, b.Destination, Pin(b.PickupLat), Pin(b.PickupLon), Pin(b.DropLat), Pin(b.DropLon),
                b.Passengers.ToString(CultureInfo.InvariantCulture), b.Accessible ? "Yes" : "No", b.DurationMinutes.ToString(CultureInfo.InvariantCulture), b.Fare.ToString(CultureInfo.InvariantCulture), b.Payment, b.Account, b.Notes, b.Status, b.DriverId]);
        return table;
    }

    /// <summary>
    /// Every imported booking is a new request: Requested, no driver, not paid, no request identity
    /// or tracking link. Columns are found by their header; a row that cannot be read is refused by
    /// its row number.
    /// </summary>
    public static List<Booking> Import(Table table)
    {
        if (table.Rows.Count == 0) throw new InvalidDataException("The file has no header row.");
        var columns = table.Rows[0].Select(h => h.Trim()).ToList();
        int Column(string name) => columns.IndexOf(name) is var i and >= 0 ? i : throw new InvalidDataException("Missing column: " + name);
        // Only the first 17 names, Id through Notes, are required, so a file without Status or
        // Driver still imports. Resolving every index before the loop makes a missing column fail
        // before any row is read.
        var index = Header.Take(17).ToDictionary(h => h, Column);
        var bookings = new List<Booking>();
        for (var r = 1; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            // Rows that are empty or only whitespace are skipped rather than refused.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            // A row shorter than the header reads its missing cells as empty, which then fail to
            // parse for the date and the numbers.
            string Cell(string name) => index[name] < row.Length ? row[index[name]] : "";
            double? Pin(string name) => Cell(name).Length == 0 ? null : double.Parse(Cell(name), NumberStyles.Float, CultureInfo.InvariantCulture);
            // Only format and overflow errors are rewrapped; the reported number counts the header
            // as row 1, so r = 1 is reported as Row 2.
            try
            {
                bookings.Add(new Booking
                {
                    Id = Cell("Id").Trim(), PickupAt = DateTime.ParseExact(Cell("Pickup at"), When, CultureInfo.InvariantCulture), Customer = Cell("Passenger"), Phone = Cell("Telephone"),
                    Pickup = Cell("Pickup"), Destination = Cell("Destination"), PickupLat = Pin("Pickup latitude"), PickupLon = Pin("Pickup longitude"), DropLat = Pin("Destination latitude"), DropLon = Pin("Destination longitude"),
                    Passengers = int.Parse(Cell("Passengers"), CultureInfo.InvariantCulture), Accessible = Cell("Accessible").Equals("Yes", StringComparison.OrdinalIgnoreCase),
                    DurationMinutes = int.Parse(Cell("Duration minutes"), CultureInfo.InvariantCulture), Fare = decimal.Parse(Cell("Fare"), NumberStyles.Number, CultureInfo.InvariantCulture),
                    Payment = Cell("Payment"), Account = Cell("Account"), Notes = Cell("Notes"),
                    Status = "Requested", DriverId = "", Paid = false, RequestKey = "", TrackingToken = ""
                });
            }
            catch (Exception error) when (error is FormatException or OverflowException) { throw new InvalidDataException($"Row {r + 1} cannot be read: {error.Message}"); }
        }
        return bookings;
    }
}
