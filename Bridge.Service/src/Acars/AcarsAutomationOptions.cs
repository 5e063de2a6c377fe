namespace Bridge.Service.Acars;

/// <summary>
/// Configuration options for ACARS automation.
/// Controls which events trigger automatic message generation and cooldown periods.
/// </summary>
public class AcarsAutomationOptions
{
    /// <summary>
    /// Enable or disable all ACARS automation.
    /// When false, no automatic messages are generated.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Interval in minutes between position reports during flight.
    /// </summary>
    public int PositionReportIntervalMinutes { get; set; } = 15;

    /// <summary>
    /// Fuel level percentage threshold that triggers FUEL_LOW ACARS.
    /// </summary>
    public double FuelLowPercent { get; set; } = 10.0;

    /// <summary>
    /// Grace period in seconds before auto-events can trigger.
    /// Prevents false triggers during initialization.
    /// </summary>
    public int GracePeriodSeconds { get; set; } = 15;

    /// <summary>
    /// Cooldown periods for event suppression.
    /// Prevents duplicate messages within short timeframes.
    /// </summary>
    public CooldownOptions Cooldowns { get; set; } = new();
}

/// <summary>
/// Cooldown configuration for ACARS automation.
/// </summary>
public class CooldownOptions
{
    /// <summary>
    /// Cooldowns are TimeSpan strings parsed on every Get call, not at binding, so a malformed
    /// value throws FormatException only when it is read.
    /// </summary>
    public string Mayday { get; set; } = "00:01:00";
    /// <summary>
    /// Separate from PositionReportIntervalMinutes, and nothing here keeps the two in step.
    /// </summary>
    public string PositionReport { get; set; } = "00:15:00";
    public string FuelLow { get; set; } = "00:05:00";
    public string EngineFailure { get; set; } = "00:01:00";
    public string EngineShutdown { get; set; } = "00:01:00";
    public string EngineRestart { get; set; } = "00:00:15";
    public string StallWarning { get; set; } = "00:00:30";
    public string TaxiOut { get; set; } = "00:05:00";
    public string TaxiIn { get; set; } = "00:05:00";
    public string Refuel { get; set; } = "00:02:00";

    /// <summary>
    /// TimeSpan.Parse reads a bare number as days: "1" is one day, while "00:01:00" is one minute.
    /// </summary>
    public TimeSpan GetMayday() => TimeSpan.Parse(Mayday);
    public TimeSpan GetPositionReport() => TimeSpan.Parse(PositionReport);
    public TimeSpan GetFuelLow() => TimeSpan.Parse(FuelLow);
    public TimeSpan GetEngineFailure() => TimeSpan.Parse(EngineFailure);
    public TimeSpan GetEngineShutdown() => TimeSpan.Parse(EngineShutdown);
    public TimeSpan GetEngineRestart() => TimeSpan.Parse(EngineRestart);
    public TimeSpan GetStallWarning() => TimeSpan.Parse(StallWarning);
    public TimeSpan GetTaxiOut() => TimeSpan.Parse(TaxiOut);
    public TimeSpan GetTaxiIn() => TimeSpan.Parse(TaxiIn);
    public TimeSpan GetRefuel() => TimeSpan.Parse(Refuel);
}
