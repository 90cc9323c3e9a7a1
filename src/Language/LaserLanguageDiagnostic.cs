/*
 * Holds one compiler message with its line and column, formatted for display.
 */
namespace GScriptStudio.Language;

public sealed record LaserLanguageDiagnostic(int Line, int Column, string Message)
{
    public override string ToString()
    {
        return $"Line {Line}, column {Column}: {Message}";
    }
}
