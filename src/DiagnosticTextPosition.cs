/*
 * Immutable line and column pair, compared by value as a record struct.
 */
namespace GScriptStudio;

public readonly record struct DiagnosticTextPosition(int Line, int Column);
