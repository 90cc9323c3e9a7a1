/*
 * Describes a laser machine's limits: work area in millimeters, maximum feed rate and S power.
 */
namespace GScriptStudio.Language;

public sealed record MachineProfile(
    double WorkAreaWidthMillimeters,
    double WorkAreaHeightMillimeters,
    double MaxFeedRate,
    int MaxLaserPowerSValue)
{
    public static MachineProfile XToolD1Pro { get; } = new(430.0, 400.0, 24000.0, 1000);
}
