/*
 * Reports TAXI_IN, with position and timestamp, when the phase is Departure and the previous
 * evaluation's phase was Landing or RolloutComplete; that previous phase is the only state, and
 * Reset clears it.
 */
using Bridge.Contracts.Ipc.Messages;
using Bridge.Service.SimConnect;
using Microsoft.Extensions.Logging;

namespace Bridge.Service.Acars.Triggers;

/// <summary>
/// Detects TAXI_IN transition: Landing (or RolloutComplete) -> Departure.
/// This trigger fires when the aircraft leaves the landing rollout.
/// </summary>
public class TaxiInTrigger : AcarsTrigger
{
    /// <summary>
    /// Starting at Unknown means the first evaluation never matches.
    /// </summary>
    private FlightPhase _lastPhase = FlightPhase.Unknown;

    public TaxiInTrigger(
        ILogger<TaxiInTrigger> logger,
        TimeSpan cooldown)
        : base(logger, cooldown)
    {
    }

    public override string Name => "TaxiIn";

    protected override (bool Matched, string? ReportType, Dictionary<string, string>? Data) EvaluateCondition(
        SimConnectService.TelemetryState telemetry,
        SimConnectService.RadioState radio,
        FlightPhase phase)
    {
        // Detect transition from Landing (or RolloutComplete) to Departure
        var wasLanding = _lastPhase == FlightPhase.Landing || _lastPhase == FlightPhase.RolloutComplete;
        var isDeparting = phase == FlightPhase.Departure;

        // Stored before the test on every call, so only consecutive evaluations pair up: Landing,
        // RolloutComplete, Departure fires once, on the Departure step.
        _lastPhase = phase;

        if (wasLanding && isDeparting)
        {
            var data = new Dictionary<string, string>
            {
                ["Position"] = FormatPosition(telemetry.Lat, telemetry.Lon),
                ["Timestamp"] = FormatTimestamp()
            };

            return (true, "TAXI_IN", data);
        }

        return (false, null, null);
    }

    public override void Reset()
    {
        base.Reset();
        // Without this, a Landing seen before a reset could pair with the next Departure.
        _lastPhase = FlightPhase.Unknown;
    }
}
