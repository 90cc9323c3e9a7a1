using GScriptStudio.Language;

namespace GScriptStudio;

/// <summary>
/// Converts compiler diagnostic text into a deterministic editor source position.
/// </summary>
public static class DiagnosticNavigation
{
    /// <summary>
    /// Tries to extract a one-based source line and column from a compiler diagnostic.
    /// </summary>
    /// <param name="text">Diagnostic text displayed by the language services.</param>
    /// <param name="position">Receives the parsed one-based position when the diagnostic contains one.</param>
    /// <returns>True when a valid source line was found; otherwise, false.</returns>
    public static bool TryParsePosition(string text, out DiagnosticTextPosition position)
    {
        position = default;
        // Only the first "Line " match counts, and case is ignored. For example, "Line 12, column
        // 5" gives line 12 and column 5.
        int lineLabelIndex = text.IndexOf("Line ", StringComparison.OrdinalIgnoreCase);
        if (lineLabelIndex < 0)
        {
            return false;
        }

        int lineIndex = lineLabelIndex + "Line ".Length;
        // A "Line " label followed by no digits, or by zero, yields no position.
        if (!TryReadPositiveNumber(text, lineIndex, out int line, out int lineEndIndex))
        {
            return false;
        }

        // The column defaults to 1 when it is absent or unreadable. It is searched for only after
        // the line number, so an earlier "column" word is ignored.
        int column = 1;
        int columnLabelIndex = text.IndexOf("column ", lineEndIndex, StringComparison.OrdinalIgnoreCase);
        if (columnLabelIndex >= 0 &&
            TryReadPositiveNumber(text, columnLabelIndex + "column ".Length, out int parsedColumn, out _))
        {
            column = parsedColumn;
        }

        position = new DiagnosticTextPosition(line, column);
        return true;
    }

    private static bool TryReadPositiveNumber(string text, int startIndex, out int value, out int endIndex)
    {
        value = 0;
        endIndex = startIndex;
        while (endIndex < text.Length && char.IsDigit(text[endIndex]))
        {
            int digit = text[endIndex] - '0';
            value = (value * 10) + digit;
            endIndex++;
        }

        // The number needs at least one digit and must be greater than zero, so "0" is rejected as
        // a one-based position.
        return endIndex > startIndex && value > 0;
    }
}
