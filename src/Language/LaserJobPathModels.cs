/*
 * Defines immutable data shapes for laser jobs: a bounding box with derived size, path segments
 * tagged as travel or laser moves, source-positioned lexer tokens and optimization settings.
 */
using System;

namespace GScriptStudio.Language;

public sealed record LaserJobBounds(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// Width is derived on each read, so for MinX 2 and MaxX 10 it is 8.
    /// </summary>
    public double Width => MaxX - MinX;

    public double Height => MaxY - MinY;
}

public sealed record LaserPathSegment(double StartX, double StartY, double EndX, double EndY, LaserPathSegmentKind Kind)
{
    internal double? FeedRate { get; init; }

    internal int? PowerSValue { get; init; }

    internal int OptimizationGroup { get; init; }

    /// <summary>
    /// Only coordinates and Kind are compared, so segments differing just in FeedRate, PowerSValue
    /// or OptimizationGroup count as equal.
    /// </summary>
    public bool Equals(LaserPathSegment? other)
    {
        return other is not null
            && StartX.Equals(other.StartX)
            && StartY.Equals(other.StartY)
            && EndX.Equals(other.EndX)
            && EndY.Equals(other.EndY)
            && Kind == other.Kind;
    }

    /// <summary>
    /// Hashes exactly the five values Equals compares, so equal segments share a hash.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(StartX, StartY, EndX, EndY, Kind);
    }
}

public sealed record LaserLanguageToken(LaserLanguageTokenKind Kind, string Text, int Line, int Column);

public sealed record LaserOptimizationSettings(bool SkipIntermediateTravelMoves = true)
{
    /// <summary>
    /// Shared instance with SkipIntermediateTravelMoves set to true.
    /// </summary>
    public static LaserOptimizationSettings Default { get; } = new();
}

public enum LaserPathSegmentKind
{
    Travel,
    Laser
}

public enum LaserLanguageTokenKind
{
    Identifier,
    Number,
    String,
    OpenBrace,
    CloseBrace,
    OpenParen,
    CloseParen,
    Comma,
    Plus,
    Minus,
    Star,
    Slash,
    Equals,
    DoubleEquals,
    NotEquals,
    LessThan,
    LessThanOrEqual,
    GreaterThan,
    GreaterThanOrEqual,
    NewLine,
    EndOfFile
}
