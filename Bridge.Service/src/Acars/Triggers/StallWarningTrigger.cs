/*
 * Raises a stall_warning report on each evaluation where the telemetry stall flag is set, carrying
 * position, altitude, ground speed and a timestamp; radio and phase are ignored and no state is
 * kept.
 */
using Bridge.Contracts.Ipc.Messages;
using Bridge.Service.SimConnect;
using Microsoft.Extensions.Logging;

namespace Bridge.Service.Acars.Triggers;

public class StallWarningTrigger : AcarsTrigger
{
    public StallWarningTrigger(
        ILogger<StallWarningTrigger> logger,
        TimeSpan cooldown)
        : base(logger, cooldown)
    {
    }

    public override string Name => "StallWarning";
    /// <summary>
    /// Set to true here, while the other triggers shown keep the base class value.
    /// </summary>
    public override bool EmitsRawEvent => true;

    protected override (bool Matched, string? ReportType, Dictionary<string, string>? Data) EvaluateCondition(
        SimConnectService.TelemetryState telemetry,
        SimConnectService.RadioState radio,
        FlightPhase phase)
    {
        if (telemetry.StallWarning)
        {
            var data = new Dictionary<string, string>
            {
                ["Position"] = FormatPosition(telemetry.Lat, telemetry.Lon),
                ["Altitude"] = FormatAltitude(telemetry.AltFt),
                ["Speed"] = $"{(int)telemetry.GsKt}KT",
                ["Timestamp"] = FormatTimestamp()
            };
            return (true, "stall_warning", data);
        }
        return (false, null, null);
    }
}
