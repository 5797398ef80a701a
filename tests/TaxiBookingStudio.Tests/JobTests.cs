/*
 * Runs the SchedulingChecks and Verification jobs straight into fresh folders and checks the files
 * they leave behind.
 */
using System.IO;
using System.Text.Json;
using TaxiBooking;
using Xunit;

namespace TaxiBookingStudio.Tests;

/// <summary>One test a command-line job, through the classes App.Main calls.</summary>
public class JobTests
{
    /// <summary>
    /// A new temporary folder per test keeps one job's output from satisfying another test's
    /// checks.
    /// </summary>
    static string Folder() => Directory.CreateTempSubdirectory("taxi-").FullName;

    [Fact]
    public void ScheduleCheckPassesAndWritesItsFiles()
    {
        var folder = Folder();
        SchedulingChecks.Run(folder);
        Assert.True(File.Exists(Path.Combine(folder, "scheduling-checks.json")));
        Assert.True(File.Exists(Path.Combine(folder, "indexed-allocation.json")));
    }

    [Fact]
    public void VerifyPassesAndWritesVerificationJson()
    {
        var folder = Folder();
        Verification.Run(folder);
        // A plain substring check on the JSON text; the file is not parsed.
        Assert.Contains("PASS", File.ReadAllText(Path.Combine(folder, "verification.json")));
    }
}
