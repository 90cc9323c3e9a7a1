/*
 * Records a circle command with its source line, column and a single radius argument.
 */
namespace GScriptStudio.Language;

public sealed record CircleCommand(
    int Line,
    int Column,
    LaserLanguageNumberArgument Radius)
    : LaserLanguageCommand(Line, Column);
