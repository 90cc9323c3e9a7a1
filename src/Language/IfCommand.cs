/*
 * Represents a conditional command that holds a condition plus two nested command lists, one for
 * each branch, both kept in source order.
 */
namespace GScriptStudio.Language;

public sealed record IfCommand(
    int Line,
    int Column,
    LaserLanguageCondition Condition,
    IReadOnlyList<LaserLanguageCommand> ThenCommands,
    IReadOnlyList<LaserLanguageCommand> ElseCommands)
    : LaserLanguageCommand(Line, Column);
