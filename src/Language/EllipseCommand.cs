/*
 * Records an ellipse command with its source position and separate horizontal and vertical radius
 * arguments.
 */
namespace GScriptStudio.Language;

public sealed record EllipseCommand(
    int Line,
    int Column,
    LaserLanguageNumberArgument RadiusX,
    LaserLanguageNumberArgument RadiusY)
    : LaserLanguageCommand(Line, Column);
