/*
 * Window position, size, preview height and three option flags, each nullable, so any may be
 * absent.
 */
namespace GScriptStudio;

public sealed record WindowLayoutSettings(
    double? Left,
    double? Top,
    double? Width,
    double? Height,
    double? PreviewHeight,
    bool? ShowHeadPose,
    bool? ShowDashedLines,
    bool? OptimizeGCode);
