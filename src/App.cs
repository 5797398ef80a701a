/*
 * Runs either a headless command picked by a command-line flag or the WPF desktop app, and defines
 * the workspace model and its JSON store. Each headless mode returns before any window exists.
 * Otherwise a mutex named from the profile path allows one window per profile. Any exception is
 * written to a temp diagnostic file, then reported on stderr for headless flags or in a message
 * box. Store runs Rules.Validate on every workspace it writes and on every one it reads.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using SharedRegistration;

namespace TaxiBooking;

public static class App
{
    public const string Version = "0.2.0";
    /// <summary>
    /// Default profile folder under local application data, used when no --profile argument is
    /// given.
    /// </summary>
    public static string Profile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorvaRa", "DesktopPOCs", "TaxiBookingStudio");

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Flags are found anywhere in args and checked in this order, so --api wins over every
            // other flag. Its value is the next argument. If --api is last, the index is out of
            // range and the outer catch returns 1.
            if (args.Contains("--api"))
            {
                var request = args[Array.IndexOf(args, "--api") + 1];
                // The value is read as a file path when such a file exists, otherwise it is used
                // as the request text itself.
                if (File.Exists(request)) request = File.ReadAllText(request);
                var api = LiveBridge.Client(request).GetAwaiter().GetResult();
                if (args.Contains("--response")) File.WriteAllText(args[Array.IndexOf(args, "--response") + 1], api);
                else Console.WriteLine(api);
                return 0;
            }
            if (args.Contains("--refresh-study") || args.Contains("--render-simulation"))
            {
                // The report folder is always the last argument, whatever its position.
                var output = Path.GetFullPath(args.Last());
                var existing = JsonSerializer.Deserialize<SimulationReport>(File.ReadAllText(Path.Combine(output, "simulation-report.json")), Store.Json) ?? throw new InvalidDataException("Missing scale report");
                if (existing.Status != "Completed") throw new InvalidDataException("Scale run is incomplete");
                // The backup copy does not overwrite, so it throws if a backup already exists.
                // After the copy, only Solo and Completed are recomputed, from the options stored
                // in the report.
                if (args.Contains("--refresh-study")) { File.Copy(Path.Combine(output, "simulation-report.json"), Path.Combine(output, "simulation-report-before-cash-comparison.json"), false); existing.Solo = SoloSimulation.Study(existing.Options.Seed, existing.Options.Costs, existing.Options.ValidationSeeds, existing.Options.Days); existing.Completed = DateTimeOffset.UtcNow; }
                // Both flags rewrite the outputs. With --render-simulation alone, the loaded
                // report is written back unchanged.
                SimulationSuite.Write(output, existing);
                return 0;
            }
            if (args.Contains("--schedule-check"))
            {
                SchedulingChecks.Run(args.Last());
                return 0;
            }
            if (args.Contains("--simulate"))
            {
                var output = Path.GetFullPath(args[Array.IndexOf(args, "--simulate") + 1]);
                // --quick turns FullScale off. Progress lines go to the console and the run cannot
                // be cancelled.
                SimulationSuite.Run(new SimulationOptions { FullScale = !args.Contains("--quick") }, output, new Progress<string>(Console.WriteLine), CancellationToken.None);
                return 0;
            }
            if (args.Contains("--verify"))
            {
                Verification.Run(args.Last());
                return 0;
            }
            var profile = args.Contains("--profile") ? Path.GetFullPath(args[Array.IndexOf(args, "--profile") + 1]) : Profile;
            Directory.CreateDirectory(profile);
            // The mutex name is the first 16 hex characters of the SHA-256 of the full profile
            // path. "Local\\" scopes it to the session, so different profiles can be open at the
            // same time. first is false when another process already owns it.
            var guard = new Mutex(true, "Local\\TaxiBookingStudio-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profile)))[..16], out var first);
            try
            {
                // The early return still passes through the finally, so the mutex handle is
                // disposed.
                if (!first) { MessageBox.Show("Taxi Booking Studio is already open. Use Launchpad's Bring to front action.", "Taxi Booking Studio"); return 0; }
                // This is set before the Application is created and applies to the whole process.
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                Brand.Configure("taxi-booking-studio", "Taxi Booking Studio", Version);
                var app = new Application();
                // Setting Handled keeps the app running after a UI-thread exception. Only the
                // message is shown and no diagnostic file is written.
                app.DispatcherUnhandledException += (_, e) => { MessageBox.Show(e.Exception.Message, "Taxi Booking Studio — needs attention"); e.Handled = true; };
                var window = new MainWindow(profile, args);
                app.Run(window);
                // The process exit code reports whether the window flagged a failed check.
                return window.CheckFailed ? 1 : 0;
            }
            finally { guard?.Dispose(); }
        }
        catch (Exception e)
        {
            var diagnostic = Path.Combine(Path.GetTempPath(), "TaxiBookingStudio-error.txt");
            File.WriteAllText(diagnostic, e.ToString());
            // The flag list matches the headless modes above, so those print the full exception.
            // The desktop path shows the message and the diagnostic file path instead.
            if (args.Contains("--render-simulation") || args.Contains("--refresh-study") || args.Contains("--verify") || args.Contains("--api") || args.Contains("--simulate") || args.Contains("--schedule-check")) Console.Error.WriteLine(e);
            else MessageBox.Show(e.Message + "\n\nDiagnostic: " + diagnostic, "Taxi Booking Studio");
            return 1;
        }
    }
}

/// <summary>
/// ToString returns Name, so lists and combo boxes show the place name.
/// </summary>
public sealed class Place { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public double Latitude { get; set; } public double Longitude { get; set; } public override string ToString() => Name; }
public sealed class CompanyBrand
{
    public string Name { get; set; } = "Your Taxi Company"; public string Tagline { get; set; } = "Local journeys. A personal service."; public string Colour { get; set; } = "#168B80";
    public string Phone { get; set; } = ""; public string Email { get; set; } = ""; public string Website { get; set; } = ""; public string Area { get; set; } = "South Yorkshire & surrounding areas";
    public string Welcome { get; set; } = "Book a local journey or an airport transfer. Our team will review your request and confirm availability."; public string LogoBase64 { get; set; } = ""; public string LogoType { get; set; } = "image/png";
    public decimal BaseFare { get; set; } = 4m; public decimal PerMile { get; set; } = 2m; public decimal MinimumFare { get; set; } = 7m; public decimal WaitingPerMinute { get; set; } = .30m;
}
/// <summary>
/// ToString gives, for example, "V1 · REG · 4 seats · accessible". The accessible suffix appears
/// only when Accessible is true.
/// </summary>
public sealed class Cab { public string Id { get; set; } = ""; public string Registration { get; set; } = ""; public string Description { get; set; } = ""; public int Seats { get; set; } = 4; public bool Accessible { get; set; } public bool Available { get; set; } = true; public List<UnavailablePeriod> Unavailable { get; set; } = new(); public override string ToString() => $"{Id} · {Registration} · {Seats} seats{(Accessible ? " · accessible" : "")}"; }
public sealed class Driver
{
    public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string VehicleId { get; set; } = ""; public bool OnDuty { get; set; } = true; public List<UnavailablePeriod> Unavailable { get; set; } = new();
    /// <summary>
    /// PositionAt defaults to the moment the object is constructed.
    /// </summary>
    public double Latitude { get; set; } public double Longitude { get; set; } public DateTimeOffset PositionAt { get; set; } = DateTimeOffset.UtcNow;
    public override string ToString() => Name + " · " + VehicleId + (!OnDuty ? " · off duty" : "");
}
public sealed class Booking
{
    public string Id { get; set; } = ""; public string Customer { get; set; } = ""; public string Phone { get; set; } = ""; public string Pickup { get; set; } = ""; public string Destination { get; set; } = "";
    /// <summary>
    /// PickupAt defaults to noon today in local time, evaluated when each instance is created.
    /// Coordinates stay null until set.
    /// </summary>
    public DateTime PickupAt { get; set; } = DateTime.Today.AddHours(12); public int Passengers { get; set; } = 1; public string Notes { get; set; } = ""; public string Account { get; set; } = ""; public double? PickupLat { get; set; } public double? PickupLon { get; set; } public double? DropLat { get; set; } public double? DropLon { get; set; } public bool Accessible { get; set; } public string Payment { get; set; } = "Cash"; public decimal Fare { get; set; } public bool Paid { get; set; }
    public string Status { get; set; } = "Requested"; public string DriverId { get; set; } = ""; public string Source { get; set; } = "Office"; public string RequestKey { get; set; } = "";
    /// <summary>
    /// Each new Booking gets a fresh 32-character GUID token. Deserialising replaces it with the
    /// stored token when the JSON contains one.
    /// </summary>
    public string TrackingToken { get; set; } = Guid.NewGuid().ToString("N"); public string Attention { get; set; } = ""; public string RequestFingerprint { get; set; } = ""; public int DurationMinutes { get; set; } = 45;
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// FareText always uses en-GB currency, so 12.5 becomes "£12.50". When formats with the current
    /// culture.
    /// </summary>
    public string When => PickupAt.ToString("dd MMM HH:mm"); public string FareText => Fare.ToString("C", CultureInfo.GetCultureInfo("en-GB"));
    /// <summary>
    /// For example, 1 gives "1 passenger", and 3 with Accessible gives "3 passengers · accessible".
    /// </summary>
    public string Needs => $"{Passengers} passenger{(Passengers == 1 ? "" : "s")}{(Accessible ? " · accessible" : "")}";
}
public sealed class Journal { public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow; public string Action { get; set; } = ""; public string Detail { get; set; } = ""; }
public sealed class Workspace
{
    /// <summary>
    /// Format 2 is the current layout. Read upgrades Format 1 files in memory.
    /// </summary>
    public int Format { get; set; } = 2; public string Product { get; set; } = "taxi-booking-studio"; public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Name { get; set; } = "New taxi business"; public int Revision { get; set; } public bool Demonstration { get; set; }
    public CompanyBrand Brand { get; set; } = new(); public List<Place> Places { get; set; } = Examples.Places();
    public List<Cab> Vehicles { get; set; } = new(); public List<Driver> Drivers { get; set; } = new();
    public List<Booking> Bookings { get; set; } = new(); public List<Journal> History { get; set; } = new();
}
public static class Store
{
    /// <summary>
    /// Shared options: indented output and case-insensitive property names on read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Deep copy by serialising and deserialising, so only JSON-visible public properties are
    /// carried over.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json)!;
    public static void Write(string path, Workspace p)
    {
        // Validation runs before anything touches disk, so an invalid workspace throws and the
        // existing file is left as it is. The random temporary name plus CreateNew prevents
        // clashing with another writer's temp file.
        Rules.Validate(p); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Flush(true) pushes the data to disk before the swap. File.Replace keeps the old file as
        // ".previous". A first save simply moves the temp file into place.
        try { using (var s = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, p, Json); s.Flush(true); } if (File.Exists(path)) File.Replace(temporary, path, path + ".previous", true); else File.Move(temporary, path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public static Workspace Read(string path)
    {
        // The size check happens before the file is read. A file of exactly 12,000,000 bytes is
        // still accepted.
        if (new FileInfo(path).Length > 12_000_000L) throw new InvalidDataException("Project exceeds the 12 MB first-draft limit.");
        // A JSON document that is just null deserialises to null and is rejected here.
        var workspace = JsonSerializer.Deserialize<Workspace>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("Project is empty.");
        // The upgrade is recorded in History but not saved. The file on disk keeps Format 1 until
        // the next Write.
        if (workspace.Format == 1) { workspace.Format = 2; workspace.History.Add(new Journal { Action = "Format 1 → 2", Detail = "Added driver/vehicle downtime and attention defaults; original input file preserved" }); }
        // Validation runs after the upgrade, so the rules see the Format 2 workspace.
        Rules.Validate(workspace); return workspace;
    }
}
