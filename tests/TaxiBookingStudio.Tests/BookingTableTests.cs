/*
 * Round-trips bookings through BookingTable.Export and BookingTable.Import, written and read back
 * by Tabular as CSV or as a single-sheet XLSX. The first test compares the listed fields and
 * expects the workflow fields to come back at fixed values. The second test expects a bad cell to
 * make Import throw InvalidDataException with the row number in its message.
 */
using System.IO;
using DesktopInterchange;
using TaxiBooking;
using Xunit;

namespace TaxiBookingStudio.Tests;

public class BookingTableTests
{
    /// <summary>
    /// Properties compared by reflection after the round trip; Status, DriverId, Paid, RequestKey
    /// and TrackingToken are left out here because the second assertion in the loop expects them to
    /// come back at fixed values.
    /// </summary>
    static readonly string[] Kept = ["Id", "PickupAt", "Customer", "Phone", "Pickup", "Destination", "PickupLat", "PickupLon", "DropLat", "DropLon", "Passengers", "Accessible", "DurationMinutes", "Fare", "Payment", "Account", "Notes"];

    /// <summary>The airport example (accounts, pins) plus text that CSV must quote: a comma, quotes and a line break.</summary>
    static List<Booking> Bookings()
    {
        var bookings = Examples.Create(true).Bookings;
        // Quotes, a comma and a newline in one cell exercise CSV quoting; indexing up to [2] needs
        // the example to hold at least three bookings.
        bookings[0].Notes = "Flight \"BA 123\", terminal 2\nMeet at arrivals";
        bookings[1].PickupLat = bookings[1].PickupLon = null;
        // Three decimal places check that the fare comes back exactly, not rounded.
        bookings[2].Fare = 12.345m;
        return bookings;
    }

    [Theory]
    [InlineData(".csv")]
    [InlineData(".xlsx")]
    public void ExportThenImportKeepsEveryImportedField(string extension)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("taxi-table-").FullName, "bookings" + extension);
        var bookings = Bookings();
        if (extension == ".csv") Tabular.WriteCsv(path, BookingTable.Export(bookings), false); else Tabular.WriteXlsx(path, BookingTable.Export(bookings));
        // Single() also checks that the XLSX export wrote exactly one sheet, whose name ReadXlsx
        // needs.
        var back = BookingTable.Import(extension == ".csv" ? Tabular.ReadCsv(path) : Tabular.ReadXlsx(path, Tabular.ListSheets(path).Single().Name));
        Assert.Equal(bookings.Count, back.Count);
        foreach (var (before, after) in bookings.Zip(back))
        {
            // Values are boxed, so Assert.Equal compares them with Equals; a null coordinate must
            // come back as null.
            foreach (var name in Kept) Assert.Equal(typeof(Booking).GetProperty(name)!.GetValue(before), typeof(Booking).GetProperty(name)!.GetValue(after));
            Assert.Equal(("Requested", "", false, "", ""), (after.Status, after.DriverId, after.Paid, after.RequestKey, after.TrackingToken));
        }
    }

    [Fact]
    public void RowThatCannotBeReadIsRefusedByNumber()
    {
        var table = BookingTable.Export(Examples.Create(false).Bookings.Take(3));
        // Replacing a cell in Rows[3] with text that cannot be read, the test expects the message
        // to call it "Row 4".
        table.Rows[3][10] = "three";
        var error = Assert.Throws<InvalidDataException>(() => BookingTable.Import(table));
        Assert.Contains("Row 4", error.Message);
    }
}
