/*
 * Simplifies a laser path in one forward pass. Zero-length segments are dropped, and a segment
 * that continues the previous one in the same direction, with equal kind, group, feed rate and
 * power, is merged into it. When the settings allow, consecutive travel moves collapse into one
 * move to the final point. Merges only extend the last kept segment, so the output keeps the input
 * order.
 */
namespace GScriptStudio.Language;

public static class LaserToolpathOptimizer
{
    public static IReadOnlyList<LaserPathSegment> OptimizeSegments(
        IReadOnlyList<LaserPathSegment> segments,
        LaserOptimizationSettings? settings = null)
    {
        settings ??= LaserOptimizationSettings.Default;
        var result = new List<LaserPathSegment>();
        foreach (var segment in segments)
        {
            if (IsNoOp(segment))
            {
                continue;
            }

            if (result.Count > 0 && CanCoalesce(result[^1], segment))
            {
                // A merge keeps the previous start and takes the new end; for example (0,0)-(1,0)
                // followed by (1,0)-(3,0) becomes (0,0)-(3,0).
                result[^1] = result[^1] with { EndX = segment.EndX, EndY = segment.EndY };
                continue;
            }

            // Travel merging ignores direction, so (0,0)-(5,0) followed by (5,0)-(5,5) becomes
            // (0,0)-(5,5).
            if (settings.SkipIntermediateTravelMoves
                && result.Count > 0
                && CanSkipIntermediateTravelMove(result[^1], segment))
            {
                result[^1] = result[^1] with { EndX = segment.EndX, EndY = segment.EndY };
                continue;
            }

            result.Add(segment);
        }

        return result;
    }

    private static bool IsNoOp(LaserPathSegment segment)
    {
        return AreClose(segment.StartX, segment.EndX)
            && AreClose(segment.StartY, segment.EndY);
    }

    private static bool CanCoalesce(LaserPathSegment previous, LaserPathSegment next)
    {
        if (previous.Kind != next.Kind
            || previous.OptimizationGroup != next.OptimizationGroup
            || !AreClose(previous.EndX, next.StartX)
            || !AreClose(previous.EndY, next.StartY)
            || !NullableAreClose(previous.FeedRate, next.FeedRate)
            || previous.PowerSValue != next.PowerSValue)
        {
            return false;
        }

        var previousDeltaX = previous.EndX - previous.StartX;
        var previousDeltaY = previous.EndY - previous.StartY;
        var nextDeltaX = next.EndX - next.StartX;
        var nextDeltaY = next.EndY - next.StartY;
        var cross = previousDeltaX * nextDeltaY - previousDeltaY * nextDeltaX;
        var dot = previousDeltaX * nextDeltaX + previousDeltaY * nextDeltaY;

        // A near-zero cross product means the segments are parallel, and a positive dot product
        // rules out a reversal. For example (1,0) followed by (-1,0) has cross 0 but dot -1, so
        // the two are not merged. The cross product is not normalized, so the tolerance
        // effectively tightens for longer segments.
        return AreClose(cross, 0)
            && dot > 0;
    }

    private static bool CanSkipIntermediateTravelMove(LaserPathSegment previous, LaserPathSegment next)
    {
        return previous.Kind == LaserPathSegmentKind.Travel
            && next.Kind == LaserPathSegmentKind.Travel
            && previous.OptimizationGroup == next.OptimizationGroup
            && AreClose(previous.EndX, next.StartX)
            && AreClose(previous.EndY, next.StartY)
            && !(AreClose(previous.StartX, next.EndX) && AreClose(previous.StartY, next.EndY))
            && NullableAreClose(previous.FeedRate, next.FeedRate)
            && previous.PowerSValue == next.PowerSValue;
    }

    private static bool AreClose(double left, double right)
    {
        return Math.Abs(left - right) < 0.0005;
    }

    private static bool NullableAreClose(double? left, double? right)
    {
        if (!left.HasValue || !right.HasValue)
        {
            // Two nulls count as equal, but a null and a value never do.
            return left == right;
        }

        return AreClose(left.Value, right.Value);
    }
}
