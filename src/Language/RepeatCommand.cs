/*
 * Represents a repeat command holding a count argument and the nested command list it applies to.
 */
namespace GScriptStudio.Language;

public sealed record RepeatCommand(
    int Line,
    int Column,
    LaserLanguageNumberArgument Count,
    IReadOnlyList<LaserLanguageCommand> Commands)
    : LaserLanguageCommand(Line, Column);
