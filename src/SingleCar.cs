/*
 * Data types for the single-car economics study: cost settings with their check, one row per
 * simulated day, totals per policy, and the study result that the report writer reads. Daily cash
 * surplus and economic profit are computed from stored amounts, not stored.
 */
namespace TaxiBooking;

public sealed class SoloEconomics
{
    /// <summary>
    /// Defaults: £35 fixed per day, £14 per driver hour, £0.18 fuel and £0.10 maintenance per km,
    /// 10% commission and £150 per repair.
    /// </summary>
    public decimal FixedPerDay { get; set; } = 35; public decimal DriverPerHour { get; set; } = 14; public decimal FuelPerKm { get; set; } = .18m; public decimal MaintenancePerKm { get; set; } = .10m; public decimal CommissionRate { get; set; } = .10m; public decimal RepairCost { get; set; } = 150;
    /// <summary>
    /// Rejects any negative amount and any commission rate outside 0 to 1 inclusive; zero values
    /// pass.
    /// </summary>
    public void Validate() { if (new[]{FixedPerDay,DriverPerHour,FuelPerKm,MaintenancePerKm,RepairCost}.Any(x=>x<0) || CommissionRate<0 || CommissionRate>1) throw new ArgumentException("Use non-negative costs and commission between zero and one."); }
}

public sealed class SoloDay
{
    public int Seed { get; set; } public int Day { get; set; } public string Policy { get; set; } = "";
    public int Offers { get; set; } public int Completed { get; set; } public int Cancelled { get; set; } public int Interrupted { get; set; } public int Unserved { get; set; }
    public double BusyMinutes { get; set; } public double AvailableMinutes { get; set; } public double DutyHours { get; set; } public double PaidKm { get; set; } public double EmptyKm { get; set; }
    public decimal GrossFares { get; set; } public decimal VariableCosts { get; set; } public decimal FixedCosts { get; set; } public decimal Labour { get; set; } public decimal Repair { get; set; }
    /// <summary>
    /// Example: fares 200, variable costs 30, fixed costs 35 and repair 0 give a cash surplus of
    /// 135; with labour of 140, economic profit is −5, a loss day.
    /// </summary>
    public decimal CashSurplus => GrossFares-VariableCosts-FixedCosts-Repair;
    public decimal EconomicProfit => CashSurplus-Labour;
    public int ConstraintViolations { get; set; }
    public int FirstDecisionId { get; set; } = -1;
    public string Events { get; set; } = "";
}

/// <summary>
/// Per-policy totals; the HTML report reads CashSurplus minus EconomicProfit as the owner labour
/// allowance.
/// </summary>
public sealed class SoloSummary
{
    public string Policy { get; set; } = ""; public int Days { get; set; } public int Offers { get; set; } public int Completed { get; set; } public int Interrupted { get; set; }
    public decimal GrossFares { get; set; } public decimal CashSurplus { get; set; } public decimal EconomicProfit { get; set; } public double DutyHours { get; set; } public double Utilisation { get; set; } public double EmptyKm { get; set; } public int LossDays { get; set; }
    public decimal ScheduleBreakEvenFareMultiplier { get; set; }
}

public sealed class SoloStudy
{
    public string SelectedPolicy { get; set; } = ""; public string SelectedCashPolicy { get; set; } = "";
    public List<SoloSummary> Training { get; set; } = new(); public List<SoloSummary> Holdout { get; set; } = new(); public List<SoloDay> Daily { get; set; } = new();
    public decimal MedianCashChange { get; set; }
    public double CashImprovedSeedsPercent { get; set; }
    public decimal MedianProfitChange { get; set; }
    public double ImprovedSeedsPercent { get; set; }
    public int ValidationSeeds { get; set; }
    /// <summary>
    /// Shown word for word in the HTML report above the policy results.
    /// </summary>
    public string InformationBoundary { get; set; } = "Only offers already released, known downtime and past-day hourly demand are available to the policy. Realised delays, cancellations and surprise outages are hidden until execution; training and holdout seeds are separate.";
}
