namespace GScriptStudio.Language;

/// <summary>
/// Each command hands Line and Column to LaserLanguageCommand, and record equality includes them,
/// so the same command written at two source positions compares unequal.
/// </summary>
public sealed record MoveCommand(int Line, int Column, LaserLanguageNumberArgument Distance) : LaserLanguageCommand(Line, Column);
public sealed record TurnCommand(int Line, int Column, LaserLanguageNumberArgument Degrees) : LaserLanguageCommand(Line, Column);
public sealed record HeadingCommand(int Line, int Column, LaserLanguageNumberArgument Degrees) : LaserLanguageCommand(Line, Column);
public sealed record HomeCommand(int Line, int Column) : LaserLanguageCommand(Line, Column);
public sealed record ExitCommand(int Line, int Column) : LaserLanguageCommand(Line, Column);
public sealed record GotoCommand(int Line, int Column, LaserLanguageNumberArgument X, LaserLanguageNumberArgument Y) : LaserLanguageCommand(Line, Column);
/// <summary>
/// Its fields match GotoCommand's exactly; only the record type tells them apart, so code must
/// match on type, not shape.
/// </summary>
public sealed record RapidCommand(int Line, int Column, LaserLanguageNumberArgument X, LaserLanguageNumberArgument Y) : LaserLanguageCommand(Line, Column);
public sealed record RectangleCommand(int Line, int Column, LaserLanguageNumberArgument Width, LaserLanguageNumberArgument Height) : LaserLanguageCommand(Line, Column);
public sealed record PolygonCommand(int Line, int Column, LaserLanguageNumberArgument Sides, LaserLanguageNumberArgument SideLength) : LaserLanguageCommand(Line, Column);
