/*
 * Fills a project's history to 20000 journal entries, then runs Commit and Undo through Engine and
 * checks that the count stays at 20000 with the two new actions last.
 */
using System.IO;
using TaxiBooking;
using Xunit;

namespace TaxiBookingStudio.Tests;

/// <summary>Every window edit goes through Engine.Commit, and Undo through Engine.Undo.</summary>
public class EngineTests
{
    [Fact]
    public void ProjectWithAFullLogStaysEditableAndKeepsTheNewestEntries()
    {
        var project = Examples.Create(false);
        while (project.History.Count < 20000) project.History.Insert(0, new Journal { Action = "Old entry" });
        var engine = new Engine(Path.Combine(Directory.CreateTempSubdirectory("taxi-engine-").FullName, "active.taxibook"), project);
        engine.Commit("Company website branding", p => p.Brand.Tagline = "Edited");
        engine.Undo();
        // Two entries were added to a full log, so the count staying at 20000 means two entries
        // were dropped.
        Assert.Equal(20000, engine.State.History.Count);
        Assert.Equal(["Company website branding", "Undo"], engine.State.History.TakeLast(2).Select(j => j.Action));
    }
}
