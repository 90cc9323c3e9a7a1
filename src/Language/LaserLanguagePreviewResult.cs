/*
 * Bundles a preview's path segments, optional job bounds, head pose and diagnostics.
 */
namespace GScriptStudio.Language;

public sealed record LaserLanguagePreviewResult(
    IReadOnlyList<LaserPathSegment> Segments,
    LaserJobBounds? JobBounds,
    LaserHeadPose HeadPose,
    IReadOnlyList<LaserLanguageDiagnostic> Diagnostics)
{
    /// <summary>
    /// Success depends only on the diagnostics list being empty, whatever segments or bounds are
    /// present.
    /// </summary>
    public bool IsSuccess => Diagnostics.Count == 0;
}
