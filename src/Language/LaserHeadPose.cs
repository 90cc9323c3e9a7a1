/*
 * Captures a laser head state: X/Y position, heading in degrees and whether the laser is on.
 */
namespace GScriptStudio.Language;

public sealed record LaserHeadPose(
    double X,
    double Y,
    double HeadingDegrees,
    bool IsLaserOn);
