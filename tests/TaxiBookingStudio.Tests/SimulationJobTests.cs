/*
 * QuickRun is an xUnit class fixture, so the quick suite (FullScale false) runs once and its
 * folder and report are shared by every test in SimulationJobTests. The tests check the written
 * files, rewrite the report from its JSON, re-run the single-car study, and check that runs
 * sharing one SQLite file keep separate rows.
 */
using System.IO;
using System.Text.Json;
using TaxiBooking;
using Xunit;

namespace TaxiBookingStudio.Tests;

/// <summary>One quick suite run, shared by the simulation jobs' tests.</summary>
public sealed class QuickRun
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("taxi-sim-").FullName;
    public SimulationReport Report { get; }
    /// <summary>
    /// Running in the constructor means the suite runs once for the test class, not once per test.
    /// </summary>
    public QuickRun() => Report = SimulationSuite.Run(new SimulationOptions { FullScale = false }, Folder, null, CancellationToken.None);
}

public class SimulationJobTests(QuickRun run) : IClassFixture<QuickRun>
{
    /// <summary>
    /// Reads with the Store.Json options; the null-forgiving operator assumes the file holds a
    /// report.
    /// </summary>
    static SimulationReport Read(string folder) => JsonSerializer.Deserialize<SimulationReport>(File.ReadAllText(Path.Combine(folder, "simulation-report.json")), Store.Json)!;

    [Fact]
    public void SimulateQuickWritesCompletedReconciledReport()
    {
        foreach (var file in new[] { "simulation-report.json", "simulation-report.html", "single-car-daily.csv", "fleet-results.json" })
            Assert.True(File.Exists(Path.Combine(run.Folder, file)), file);
        Assert.Contains("\"Completed\"", File.ReadAllText(Path.Combine(run.Folder, "run-state.json")));
        Assert.Equal(5, run.Report.Fleets.Count);
        // Every fleet must be reconciled, have no schedule overlaps, and account for each request
        // as either assigned or held.
        Assert.All(run.Report.Fleets, f => Assert.True(f.Reconciled && f.ScheduleOverlaps == 0 && f.Assigned + f.Held == f.Requests));
    }

    [Fact]
    public void RenderSimulationWritesTheReportAgainFromACompletedOne()
    {
        var folder = Directory.CreateTempSubdirectory("taxi-render-").FullName;
        SimulationSuite.Write(folder, Read(run.Folder));
        Assert.Contains("simulation evidence", File.ReadAllText(Path.Combine(folder, "simulation-report.html")));
        // An identical CSV shows that writing from the deserialized report reproduces the file
        // from the original run.
        Assert.Equal(File.ReadAllText(Path.Combine(run.Folder, "single-car-daily.csv")), File.ReadAllText(Path.Combine(folder, "single-car-daily.csv")));
    }

    /// <summary>App.Main's --refresh-study lines: back up the report once, re-run the single-car study, write it again.</summary>
    [Fact]
    public void RefreshStudyKeepsTheBackupAndRerunsTheStudy()
    {
        var folder = Directory.CreateTempSubdirectory("taxi-refresh-").FullName;
        SimulationSuite.Write(folder, run.Report);
        var existing = Read(folder);
        // With overwrite false, File.Copy throws if the backup already exists, so the backup is
        // taken only once.
        File.Copy(Path.Combine(folder, "simulation-report.json"), Path.Combine(folder, "simulation-report-before-cash-comparison.json"), false);
        // The study is re-run from the stored seed, costs, validation seeds and days, so the test
        // expects the same selected cash policy as the original run.
        existing.Solo = SoloSimulation.Study(existing.Options.Seed, existing.Options.Costs, existing.Options.ValidationSeeds, existing.Options.Days);
        SimulationSuite.Write(folder, existing);
        Assert.Equal("Completed", Read(folder).Status);
        Assert.Equal(run.Report.Solo.SelectedCashPolicy, Read(folder).Solo.SelectedCashPolicy);
    }

    /// <summary>Runs that share one database file keep their own driver calendars and blocks.</summary>
    [Fact]
    public void SecondRunInTheSameFileStoresItsOwnCalendars()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("taxi-store-").FullName, "runs.sqlite");
        foreach (var id in new[] { "first", "second" })
        {
            // The using declaration disposes each store before the next run opens the same file.
            using var store = new SimulationStore(path, id);
            var calendar = new ResourceCalendar { DriverId = "D0", VehicleId = "V0" };
            calendar.Blocks.Add((540, 720, "Driver absence"));
            store.Resource(calendar);
            store.Finish(id, 0, 0, "Completed");
        }
        using var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path);
        db.Open();
        using var count = db.CreateCommand();
        // One resource under 'first' and one block under 'second' show that the second run neither
        // replaced nor duplicated the first run's rows.
        count.CommandText = "SELECT (SELECT COUNT(*) FROM resources WHERE run='first'), (SELECT COUNT(*) FROM blocks WHERE run='second')";
        using var row = count.ExecuteReader();
        row.Read();
        // SQLite COUNT results are read as 64-bit integers, hence the long literals.
        Assert.Equal((1L, 1L), (row.GetInt64(0), row.GetInt64(1)));
    }
}
