/*
 * Pairs generated G-code with its diagnostics; any diagnostic at all means failure.
 */
using System.Collections.Generic;

namespace GScriptStudio.Language;

public sealed record LaserLanguageCompilationResult(
    string GCode,
    IReadOnlyList<LaserLanguageDiagnostic> Diagnostics)
{
    public bool IsSuccess => Diagnostics.Count == 0;
}
