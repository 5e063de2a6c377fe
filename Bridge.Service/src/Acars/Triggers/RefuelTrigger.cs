using Bridge.Contracts.Ipc.Messages;
using Bridge.Service.SimConnect;
using Microsoft.Extensions.Logging;

namespace Bridge.Service.Acars.Triggers;

/// <summary>
/// Refuel detector. Reads the total fuel quantity in pounds from telemetry.
///
/// We track baseline at the start of a stopped ground session, then watch
/// the peak fuel quantity while parked. Once uplift has risen past 30 lb and the fuel
/// quantity has stopped rising for the settle window with the aircraft stopped, that is a refuel.
///
/// We deliberately require ground + near-zero velocity, plus a settle window after the
/// last meaningful rise, before firing. That keeps taxi/pushback fuel burn from being
/// mistaken for an uplift event.
/// </summary>
public class RefuelTrigger : AcarsTrigger
{
    private const double MinUpliftLbs = 30.0;       // at least ~30 lb uplift
    private const double SettleSeconds = 8.0;       // fuel must plateau this long
    private const double StoppedGsKt = 3.0;         // must be effectively stopped
    private const double RiseEpsilonLbs = 1.0;      // treat sim jitter separately from uplift

    private bool _tracking;
    private double _baselineLbs;
    private double _peakLbs;
    private DateTime _lastRiseAt = DateTime.MinValue;

    public RefuelTrigger(ILogger<RefuelTrigger> logger, TimeSpan cooldown)
        : base(logger, cooldown) { }

    public override string Name => "Refuel";
    public override bool EmitsRawEvent => false;

    protected override (bool Matched, string? ReportType, Dictionary<string, string>? Data) EvaluateCondition(
        SimConnectService.TelemetryState telemetry,
        SimConnectService.RadioState radio,
        FlightPhase phase)
    {
        var parkedOnGround = telemetry.OnGround && telemetry.GsKt < StoppedGsKt;
        if (telemetry.FuelCapacityGal <= 0 || !parkedOnGround)
        {
            // Leaving the ground, moving at 3 kt or more, or a zero capacity ends the session, so
            // the next parked sample takes a fresh baseline.
            _tracking = false;
            return (false, null, null);
        }

        var totalFuel = telemetry.FuelTotalLbs;

        // The first parked sample only sets the baseline and peak; comparison starts on the next
        // sample.
        if (!_tracking)
        {
            _tracking = true;
            _baselineLbs = totalFuel;
            _peakLbs = totalFuel;
            _lastRiseAt = DateTime.MinValue;
            return (false, null, null);
        }

        // Rises within 1 lb of the peak are ignored, so jitter neither grows the uplift nor
        // restarts the settle window.
        if (totalFuel > _peakLbs + RiseEpsilonLbs)
        {
            _peakLbs = totalFuel;
            _lastRiseAt = DateTime.UtcNow;
        }

        // Uplift is measured from the peak, so fuel burned after the uplift does not shrink it.
        var uplift = _peakLbs - _baselineLbs;
        // The settle window only starts after a rise, so a parked aircraft whose fuel never rises
        // never fires, however long it sits.
        var settled = _lastRiseAt != DateTime.MinValue
            && (DateTime.UtcNow - _lastRiseAt).TotalSeconds >= SettleSeconds;

        if (uplift >= MinUpliftLbs && settled)
        {
            // Converts at 6 lb per gallon, e.g. 300 lb uplift reports as ~50 gal.
            var upliftGal = uplift / 6.0;
            var data = new Dictionary<string, string>
            {
                ["Position"] = FormatPosition(telemetry.Lat, telemetry.Lon),
                ["FuelUplift"] = $"{(int)uplift}LBS (~{(int)upliftGal}GAL)",
                ["FuelOnBoard"] = $"{(int)telemetry.FuelTotalLbs}LBS ({telemetry.FuelPercent:F0}%)",
                ["Timestamp"] = FormatTimestamp()
            };
            // Nothing here clears the session, so repeat firing is left to the base cooldown.
            return (true, "FUEL_UPLIFT", data);
        }

        return (false, null, null);
    }

    public override void Reset()
    {
        base.Reset();
        _tracking = false;
        _baselineLbs = 0;
        _peakLbs = 0;
        _lastRiseAt = DateTime.MinValue;
    }
}
