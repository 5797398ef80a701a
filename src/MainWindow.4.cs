using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SharedRegistration;

namespace TaxiBooking;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Pairs a booking with scope so Open can select that booking and switch to the Bookings page.
    /// </summary>
    sealed class BookingLink
    {
        public Booking booking; public cl scope;
        internal void Open() { scope.uc.SelectedId = booking.Id; scope.uc.Navigate("Bookings"); }
    }
    sealed class BookingsPage
    {
        public MainWindow owner; public DataGrid grid; public DatePicker date; public TextBox query; public ComboBox states;
        public Action newAction, editAction, confirmAction, printAction;
        internal void AddBooking() => owner.EditBooking(null);
        internal void EditSelected() => owner.EditBooking(owner.Selected());
        internal void ConfirmSelected() => owner.ChangeStatus("Confirmed");
        internal void PrintSelected() => owner.PrintJobs([owner.Selected()]);
        /// <summary>
        /// Uses the same filter as Matches, so change both together. Fields are joined with spaces,
        /// so "B12 Smith" can match the id and customer at once, and empty search text matches
        /// every booking. After the rows are replaced, the row with SelectedId is reselected, or
        /// none if the filter hides it.
        /// </summary>
        internal void Refresh() { grid.ItemsSource = owner.DayJobs.Where(booking => (owner.statusFilter == "All statuses" || booking.Status == owner.statusFilter) && (booking.Id + " " + booking.Customer + " " + booking.Phone + " " + booking.Pickup + " " + booking.Destination + " " + booking.Account).Contains(owner.searchText, StringComparison.OrdinalIgnoreCase)).ToArray(); grid.SelectedItem = grid.Items.OfType<Booking>().FirstOrDefault(booking => booking.Id == owner.SelectedId); }
        internal bool Matches(Booking booking) => (owner.statusFilter == "All statuses" || booking.Status == owner.statusFilter) && (booking.Id + " " + booking.Customer + " " + booking.Phone + " " + booking.Pickup + " " + booking.Destination + " " + booking.Account).Contains(owner.searchText, StringComparison.OrdinalIgnoreCase);
        internal bool IsSelected(Booking booking) => booking.Id == owner.SelectedId;
        /// <summary>
        /// A cleared date falls back to today.
        /// </summary>
        internal void DayChanged(object sender, SelectionChangedEventArgs e) { owner.selectedDay = date.SelectedDate ?? DateTime.Today; Refresh(); }
        internal void SearchChanged(object sender, TextChangedEventArgs e) { owner.searchText = query.Text; Refresh(); }
        internal void StatusChanged(object sender, SelectionChangedEventArgs e) { owner.statusFilter = states.SelectedItem?.ToString() ?? "All statuses"; Refresh(); }
        /// <summary>
        /// Only a booking row updates SelectedId. A cleared selection keeps the last id, so that
        /// booking is reselected once the filters show it again.
        /// </summary>
        internal void SelectionChanged(object sender, SelectionChangedEventArgs e) { if (grid.SelectedItem is Booking check) owner.SelectedId = check.Id; }
        internal void RowDoubleClicked(object sender, MouseButtonEventArgs e) => owner.Run(EditFromRow);
        internal void EditFromRow() => owner.EditBooking(owner.Selected());
        internal void EditFromMenu() => owner.EditBooking(owner.Selected());
        internal void ConfirmFromMenu() => owner.ChangeStatus("Confirmed");
        internal void ShowDispatch() => owner.Navigate("Dispatch & map");
    }
    sealed class ToolbarButton
    {
        public (string, Action) pair; public BookingsPage page;
        internal void Click(object sender, RoutedEventArgs e) => page.owner.Run(pair.Item2);
    }
    sealed class StatusEditor
    {
        public MainWindow owner; public Booking booking; public ComboBox select; public CheckBox paid; public Func<Booking, bool>? matchesBooking;
        /// <summary>
        /// The status change runs before the payment check, so completing and marking paid can
        /// happen in one save. Single throws if the id is missing or duplicated. The throw skips
        /// setting Paid.
        /// </summary>
        internal void Save() { var next = select.Text; owner.Engine.Commit("Journey status / receipt", p => { var check = p.Bookings.Single(matchesBooking ??= x => x.Id == booking.Id); if (next != check.Status) { Rules.Status(p, booking.Id, next); } if (paid.IsChecked == true && check.Status != "Completed") { throw new InvalidOperationException("Record payment received after completing the journey."); } check.Paid = paid.IsChecked == true; }); }
    }
    [StructLayout(LayoutKind.Auto)]
    struct CheckList
    {
        public List<string> checks;
    }
}
