/*
 * Turns a successful laser preview into an SVG document string, sized in millimeters from the job
 * bounds or, when there are none, from the machine work area. Every segment is shifted so the
 * bounds' minimum corner sits at the origin. Laser segments are always drawn, while travel
 * segments and a dashed bounding rectangle appear only when showDashedLines is true.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace GScriptStudio.Language;

public static class LaserLanguageSvgExporter
{
    public static string Export(
        LaserLanguagePreviewResult preview,
        MachineProfile machineProfile,
        string? title = null,
        bool showDashedLines = false)
    {
        // A failed preview throws instead of producing an empty drawing, so callers must check
        // IsSuccess first.
        if (!preview.IsSuccess)
        {
            throw new ArgumentException("Cannot export SVG from an invalid preview.", nameof(preview));
        }

        var builder = new StringBuilder();
        var bounds = preview.JobBounds;
        var width = FormatNumber(bounds?.Width ?? machineProfile.WorkAreaWidthMillimeters);
        var height = FormatNumber(bounds?.Height ?? machineProfile.WorkAreaHeightMillimeters);
        // Negating the minimum corner moves the geometry into the viewBox; for example MinX 12.5
        // gives offsetX -12.5, so a segment starting at x 12.5 is written at x 0.
        var offsetX = bounds is null ? 0.0 : -bounds.MinX;
        var offsetY = bounds is null ? 0.0 : -bounds.MinY;

        builder.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // Using the same numbers for the mm width and height and for the viewBox makes one user
        // unit equal one millimeter.
        builder.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}mm\" height=\"{height}mm\" viewBox=\"0 0 {width} {height}\">");

        if (!string.IsNullOrWhiteSpace(title))
        {
            builder.AppendLine($"  <title>{WebUtility.HtmlEncode(title)}</title>");
        }

        foreach (var segment in preview.Segments)
        {
            if (segment.Kind == LaserPathSegmentKind.Travel && !showDashedLines)
            {
                continue;
            }

            var stroke = segment.Kind == LaserPathSegmentKind.Laser ? "#b22222" : "#696969";
            var strokeWidth = segment.Kind == LaserPathSegmentKind.Laser ? "0.6" : "0.35";
            var style = segment.Kind == LaserPathSegmentKind.Travel ? " stroke-dasharray=\"2 2\"" : string.Empty;

            builder.AppendLine(
                $"  <line x1=\"{FormatNumber(segment.StartX + offsetX)}\" y1=\"{FormatNumber(segment.StartY + offsetY)}\" " +
                $"x2=\"{FormatNumber(segment.EndX + offsetX)}\" y2=\"{FormatNumber(segment.EndY + offsetY)}\" " +
                $"stroke=\"{stroke}\" stroke-width=\"{strokeWidth}\" stroke-linecap=\"round\"{style}/>");
        }

        // The rectangle starts at 0,0 because the segments were already shifted by the offset.
        if (bounds is not null && showDashedLines)
        {
            builder.AppendLine(
                $"  <rect x=\"0\" y=\"0\" width=\"{FormatNumber(bounds.Width)}\" height=\"{FormatNumber(bounds.Height)}\" " +
                $"fill=\"none\" stroke=\"#4682b4\" stroke-width=\"0.3\" stroke-dasharray=\"2.5 1.5\"/>");
        }

        builder.AppendLine("</svg>");
        return builder.ToString();
    }

    private static string FormatNumber(double value)
    {
        // Invariant culture keeps a dot as the decimal separator. "0.###" keeps at most three
        // decimals and drops trailing zeros, so 3.14159 becomes "3.142" and 12.50 becomes "12.5".
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
