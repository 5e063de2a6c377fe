using Bridge.Contracts.Ipc.Messages;
using Bridge.Service.SimConnect;
using Microsoft.Extensions.Logging;

namespace Bridge.Service.Acars.Triggers;

/// <summary>
/// Detects TAXI_OUT transition: BoardingComplete/Boarding -> Departure.
/// This trigger fires when the aircraft begins taxi for departure.
/// </summary>
public class TaxiOutTrigger : AcarsTrigger
{
    private FlightPhase _lastPhase = FlightPhase.Unknown;
    /// <summary>
    /// This latch is set once and cleared only by Reset. Without a Reset, no TAXI_OUT fires after
    /// the first takeoff.
    /// </summary>
    private bool _hasBeenAirborne = false;

    public TaxiOutTrigger(
        ILogger<TaxiOutTrigger> logger,
        TimeSpan cooldown)
        : base(logger, cooldown)
    {
    }

    public override string Name => "TaxiOut";

    protected override (bool Matched, string? ReportType, Dictionary<string, string>? Data) EvaluateCondition(
        SimConnectService.TelemetryState telemetry,
        SimConnectService.RadioState radio,
        FlightPhase phase)
    {
        // Track if aircraft has ever been airborne
        if (!telemetry.OnGround)
        {
            // This is set before the match check, so a call that is already off the ground blocks
            // TAXI_OUT in that same call.
            _hasBeenAirborne = true;
        }

        // Detect transition from Boarding/BoardingComplete to Departure
        // Only fire if aircraft has never been airborne yet
        var wasInBoardingPhase = _lastPhase == FlightPhase.Boarding || _lastPhase == FlightPhase.BoardingComplete;
        var isDeparting = phase == FlightPhase.Departure;

        // Store the phase only after wasInBoardingPhase has read the previous one, so a held
        // Departure phase fires only once.
        _lastPhase = phase;

        // Only trigger on the ground (not after takeoff)
        if (wasInBoardingPhase && isDeparting && !_hasBeenAirborne)
        {
            var data = new Dictionary<string, string>
            {
                ["Position"] = FormatPosition(telemetry.Lat, telemetry.Lon),
                ["Timestamp"] = FormatTimestamp()
            };

            return (true, "TAXI_OUT", data);
        }

        return (false, null, null);
    }

    public override void Reset()
    {
        base.Reset();
        _lastPhase = FlightPhase.Unknown;
        // Leaving the latch set would suppress TAXI_OUT for every later flight.
        _hasBeenAirborne = false;
    }
}
