/*
 * Reports a MAYDAY when the transponder code in the radio state is 7700, attaching position and
 * altitude from telemetry plus a timestamp. The flight phase is ignored, and no state is kept
 * between evaluations.
 */
using Bridge.Contracts.Ipc.Messages;
using Bridge.Service.SimConnect;
using Microsoft.Extensions.Logging;

namespace Bridge.Service.Acars.Triggers;

public class SquawkEmergencyTrigger : AcarsTrigger
{
    public SquawkEmergencyTrigger(
        ILogger<SquawkEmergencyTrigger> logger,
        TimeSpan cooldown)
        : base(logger, cooldown)
    {
    }

    public override string Name => "SquawkEmergency";

    protected override (bool Matched, string? ReportType, Dictionary<string, string>? Data) EvaluateCondition(
        SimConnectService.TelemetryState telemetry,
        SimConnectService.RadioState radio,
        FlightPhase phase)
    {
        // Check for emergency squawk 7700
        if (radio.XpdrCode == 7700)
        {
            var data = new Dictionary<string, string>
            {
                ["Position"] = FormatPosition(telemetry.Lat, telemetry.Lon),
                ["Altitude"] = FormatAltitude(telemetry.AltFt),
                ["Timestamp"] = FormatTimestamp()
            };

            // Only an exact 7700 matches; any other code, such as 7600, falls through to the empty
            // result below.
            return (true, "MAYDAY", data);
        }

        return (false, null, null);
    }
}
