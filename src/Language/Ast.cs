/*
 * Defines immutable records for a syntax tree of the laser language. Each command record carries
 * its source Line and Column, and numeric operands are wrapped arguments around expression trees.
 * Expressions can nest through binary, unary and function nodes. Conditions compare two
 * expressions.
 */
namespace GScriptStudio.Language;

/// <summary>
/// Positional records give value equality, and Line and Column are passed through to the
/// LaserLanguageCommand base, so every command reports its source position the same way.
/// </summary>
public sealed record MoveCommand(int Line, int Column, LaserLanguageNumberArgument Distance) : LaserLanguageCommand(Line, Column);
public sealed record TurnCommand(int Line, int Column, LaserLanguageNumberArgument Degrees) : LaserLanguageCommand(Line, Column);
public sealed record HeadingCommand(int Line, int Column, LaserLanguageNumberArgument Degrees) : LaserLanguageCommand(Line, Column);
public sealed record HomeCommand(int Line, int Column) : LaserLanguageCommand(Line, Column);
public sealed record ExitCommand(int Line, int Column) : LaserLanguageCommand(Line, Column);
public sealed record GotoCommand(int Line, int Column, LaserLanguageNumberArgument X, LaserLanguageNumberArgument Y) : LaserLanguageCommand(Line, Column);
public sealed record RapidCommand(int Line, int Column, LaserLanguageNumberArgument X, LaserLanguageNumberArgument Y) : LaserLanguageCommand(Line, Column);
public sealed record RectangleCommand(int Line, int Column, LaserLanguageNumberArgument Width, LaserLanguageNumberArgument Height) : LaserLanguageCommand(Line, Column);
public sealed record PolygonCommand(int Line, int Column, LaserLanguageNumberArgument Sides, LaserLanguageNumberArgument SideLength) : LaserLanguageCommand(Line, Column);

/// <summary>
/// Declared after some derived records, which C# allows. Code can switch on the concrete command
/// type to handle each kind.
/// </summary>
public abstract record LaserLanguageCommand(int Line, int Column);
public sealed record ConstantCommand(int Line, int Column, string Name, LaserLanguageNumberArgument Value) : LaserLanguageCommand(Line, Column);
public sealed record LetCommand(int Line, int Column, string Name, LaserLanguageNumberArgument Value) : LaserLanguageCommand(Line, Column);
public sealed record AssignmentCommand(int Line, int Column, string Name, LaserLanguageNumberArgument Value) : LaserLanguageCommand(Line, Column);
/// <summary>
/// The body is a nested list of commands, so the tree is recursive. Record equality compares the
/// lists by reference, so two identical declarations built with separate lists are not equal.
/// </summary>
public sealed record ProcedureDeclarationCommand(int Line, int Column, string Name, IReadOnlyList<string> Parameters, IReadOnlyList<LaserLanguageCommand> Commands) : LaserLanguageCommand(Line, Column);
/// <summary>
/// Unlike a procedure, the body is a single numeric argument rather than a list of commands.
/// </summary>
public sealed record FunctionDeclarationCommand(int Line, int Column, string Name, IReadOnlyList<string> Parameters, LaserLanguageNumberArgument Body) : LaserLanguageCommand(Line, Column);
/// <summary>
/// Arguments are wrapped LaserLanguageNumberArgument values, while LaserLanguageFunctionExpression
/// holds bare expressions.
/// </summary>
public sealed record ProcedureCallCommand(int Line, int Column, string Name, IReadOnlyList<LaserLanguageNumberArgument> Arguments) : LaserLanguageCommand(Line, Column);
/// <summary>
/// Unit and, further down, State are kept as raw strings and are not checked in these records.
/// </summary>
public sealed record UnitsCommand(int Line, int Column, string Unit) : LaserLanguageCommand(Line, Column);
public sealed record SpeedCommand(int Line, int Column, LaserLanguageNumberArgument MillimetersPerSecond) : LaserLanguageCommand(Line, Column);
public sealed record TravelSpeedCommand(int Line, int Column, LaserLanguageNumberArgument MillimetersPerSecond) : LaserLanguageCommand(Line, Column);
public sealed record PowerCommand(int Line, int Column, LaserLanguageNumberArgument Percent) : LaserLanguageCommand(Line, Column);
public sealed record LaserStateCommand(int Line, int Column, string State) : LaserLanguageCommand(Line, Column);

/// <summary>
/// Has no position of its own; any position comes from the wrapped expression.
/// </summary>
public sealed record LaserLanguageNumberArgument(LaserLanguageNumberExpression Expression);

/// <summary>
/// In the derived expression records, Line and Column come last, whereas command records put them
/// first.
/// </summary>
public abstract record LaserLanguageNumberExpression(int Line, int Column);
/// <summary>
/// Operator is a string and both sides can be any expression, so nesting depth is unbounded.
/// </summary>
public sealed record LaserLanguageBinaryExpression(LaserLanguageNumberExpression Left, string Operator, LaserLanguageNumberExpression Right, int Line, int Column) : LaserLanguageNumberExpression(Line, Column);
public sealed record LaserLanguageUnaryExpression(string Operator, LaserLanguageNumberExpression Operand, int Line, int Column) : LaserLanguageNumberExpression(Line, Column);
public sealed record LaserLanguageStateExpression(string PropertyName, int Line, int Column) : LaserLanguageNumberExpression(Line, Column);
public sealed record LaserLanguageFunctionExpression(string Name, IReadOnlyList<LaserLanguageNumberExpression> Arguments, int Line, int Column) : LaserLanguageNumberExpression(Line, Column);
/// <summary>
/// Holds only a name; resolving it to a value happens outside these records.
/// </summary>
public sealed record LaserLanguageConstantExpression(string Name, int Line, int Column) : LaserLanguageNumberExpression(Line, Column);
public sealed record LaserLanguageLiteralExpression(double Value, int Line, int Column) : LaserLanguageNumberExpression(Line, Column);

public abstract record LaserLanguageCondition(int Line, int Column);
/// <summary>
/// Operator is a plain string, and neither side is evaluated here.
/// </summary>
public sealed record LaserLanguageComparisonCondition(LaserLanguageNumberExpression Left, string Operator, LaserLanguageNumberExpression Right, int Line, int Column) : LaserLanguageCondition(Line, Column);
