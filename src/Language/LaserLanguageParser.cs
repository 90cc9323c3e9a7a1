/*
 * Turns a flat token list into a tree of laser-language commands by recursive descent, recording
 * problems as diagnostics instead of throwing. Parse first scans the tokens for top-level proc
 * names, so a procedure can be called before its declaration. It then runs ParseCommands, which
 * loops over lines and hands each one to ParseCommand to dispatch on the leading identifier.
 * Command parsers read their arguments through a layered expression grammar (additive,
 * multiplicative, unary, primary), and blocks recurse back into ParseCommands. All methods share
 * one position cursor, and on an error they advance no further than the next newline, closing
 * brace or end of file, so parsing resumes at the next command.
 */
using System.Globalization;

namespace GScriptStudio.Language;

public sealed class LaserLanguageParser
{
    /// <summary>
    /// Read through Current and Peek. The parser expects the list to end with an EndOfFile token,
    /// since its loops stop on that kind and Current indexes without a bounds check.
    /// </summary>
    private readonly IReadOnlyList<LaserLanguageToken> tokens;
    private readonly List<LaserLanguageDiagnostic> diagnostics = new();
    /// <summary>
    /// Filled by CollectTopLevelProcedureNames and checked in ParseCommand. It compares
    /// case-insensitively, so a call written 'Square' matches 'proc square'.
    /// </summary>
    private readonly HashSet<string> knownProcedureNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Index of the next unread token, shared by every parse method. Each method advances it past
    /// whatever it consumed.
    /// </summary>
    private int position;

    public LaserLanguageParser(IReadOnlyList<LaserLanguageToken> tokens)
    {
        this.tokens = tokens;
    }

    /// <summary>
    /// Exposes the live list, so once Parse has returned it holds every message recorded during
    /// parsing.
    /// </summary>
    public IReadOnlyList<LaserLanguageDiagnostic> Diagnostics => diagnostics;

    public IReadOnlyList<LaserLanguageCommand> Parse()
    {
        // The name scan must run first, because ParseCommand treats an unrecognised identifier as
        // a procedure call only when its name is already in knownProcedureNames.
        CollectTopLevelProcedureNames();
        return ParseCommands(isBlock: false, unterminatedBlockMessage: string.Empty);
    }

    /// <summary>
    /// Makes a quick pass over all tokens, tracking brace depth, and records the identifier that
    /// follows each 'proc' seen at depth zero. A proc nested inside braces is not recorded, so
    /// calls to it are reported as unknown commands. Stray closing braces never push the depth
    /// below zero.
    /// </summary>
    private void CollectTopLevelProcedureNames()
    {
        knownProcedureNames.Clear();

        var braceDepth = 0;
        // Stops one token short of the end so that tokens[i + 1] is always in range; a 'proc' as
        // the final token has no name to record anyway.
        for (var i = 0; i < tokens.Count - 1; i++)
        {
            switch (tokens[i].Kind)
            {
                case LaserLanguageTokenKind.OpenBrace:
                    braceDepth++;
                    break;
                case LaserLanguageTokenKind.CloseBrace:
                    if (braceDepth > 0)
                    {
                        braceDepth--;
                    }
                    break;
                case LaserLanguageTokenKind.Identifier:
                    if (braceDepth == 0 &&
                        tokens[i].Text.Equals("proc", StringComparison.OrdinalIgnoreCase) &&
                        tokens[i + 1].Kind == LaserLanguageTokenKind.Identifier)
                    {
                        knownProcedureNames.Add(tokens[i + 1].Text);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Reads commands until end of file or, for a block, until the '}' that closes it. Both callers
    /// have already consumed the opening brace. A block that reaches end of file gets
    /// unterminatedBlockMessage at the end-of-file position. At the top level that message is never
    /// used, so Parse passes an empty string.
    /// </summary>
    private IReadOnlyList<LaserLanguageCommand> ParseCommands(bool isBlock, string unterminatedBlockMessage)
    {
        var commands = new List<LaserLanguageCommand>();

        while (Current.Kind != LaserLanguageTokenKind.EndOfFile)
        {
            // Blank lines and the newline ending the previous command are skipped here, so command
            // parsers never need to consume their own trailing newline.
            SkipNewLines();
            if (Current.Kind == LaserLanguageTokenKind.EndOfFile)
            {
                break;
            }

            if (Current.Kind == LaserLanguageTokenKind.CloseBrace)
            {
                if (!isBlock)
                {
                    diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, "Unexpected closing brace."));
                }

                // The brace is consumed even when it is unexpected at the top level, where parsing
                // goes on after it. Without this the loop would see the same token forever.
                position++;
                if (isBlock)
                {
                    return commands;
                }

                continue;
            }

            // A null result means the command's errors are already recorded, and the loop carries
            // on from wherever ParseCommand left the cursor.
            var command = ParseCommand(isBlock);
            if (command is not null)
            {
                commands.Add(command);
            }
        }

        // Reaching this point inside a block means end of file came before the matching '}'.
        if (isBlock)
        {
            diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, unterminatedBlockMessage));
        }

        return commands;
    }

    /// <summary>
    /// Dispatches on the first token of a line. An identifier followed by '=' is taken as an
    /// assignment before the keyword switch is consulted, so 'move = 5' assigns to a name called
    /// move rather than running the move command. Keywords match case-insensitively through the
    /// lowered name, while procedure calls keep the original spelling.
    /// </summary>
    private LaserLanguageCommand? ParseCommand(bool isBlock)
    {
        if (Current.Kind != LaserLanguageTokenKind.Identifier)
        {
            // A non-identifier, such as a stray number, is reported and skipped one token at a
            // time; the ParseCommands loop then retries from the next token.
            diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, "Expected a command."));
            position++;
            return null;
        }

        var commandToken = Current;
        var commandName = commandToken.Text.ToLowerInvariant();
        if (Peek(1).Kind == LaserLanguageTokenKind.Equals)
        {
            return ParseAssignmentCommand(commandToken);
        }

        // Consumes the keyword here, so each Parse*Command method starts at its first argument.
        position++;

        return commandName switch
        {
            "const" => ParseConstantCommand(commandToken, isBlock),
            "let" => ParseLetCommand(commandToken),
            "proc" => ParseProcedureCommand(commandToken, isBlock),
            "func" => ParseFunctionCommand(commandToken, isBlock),
            "units" => ParseUnitsCommand(commandToken),
            "speed" => ParseSpeedCommand(commandToken),
            "travelspeed" => ParseTravelSpeedCommand(commandToken),
            "power" => ParsePowerCommand(commandToken),
            "laser" => ParseLaserCommand(commandToken),
            "move" => ParseMoveCommand(commandToken),
            "turn" => ParseTurnCommand(commandToken),
            "heading" => ParseHeadingCommand(commandToken),
            "home" => new HomeCommand(commandToken.Line, commandToken.Column),
            "exit" => new ExitCommand(commandToken.Line, commandToken.Column),
            "goto" => ParseGotoCommand(commandToken),
            "rapid" => ParseRapidCommand(commandToken),
            "rectangle" => ParseRectangleCommand(commandToken),
            "polygon" => ParsePolygonCommand(commandToken),
            "circle" => ParseCircleCommand(commandToken),
            "ellipse" => ParseEllipseCommand(commandToken),
            "repeat" => ParseRepeatCommand(commandToken),
            "if" => ParseIfCommand(commandToken),
            "else" => ParseUnexpectedElseCommand(commandToken),
            _ when knownProcedureNames.Contains(commandToken.Text) => ParseProcedureCallCommand(commandToken),
            _ => ParseUnknownCommand(commandToken)
        };
    }

    /// <summary>
    /// Constants are accepted only at the top level; inside a block the whole line is skipped. The
    /// value is a full expression, so 'const w 10 * 2' stores the expression 10 * 2 rather than a
    /// single number.
    /// </summary>
    private LaserLanguageCommand? ParseConstantCommand(LaserLanguageToken commandToken, bool isBlock)
    {
        if (isBlock)
        {
            diagnostics.Add(new LaserLanguageDiagnostic(commandToken.Line, commandToken.Column, "Constants must be declared at the top level."));
            SkipToCommandBoundary();
            return null;
        }

        var name = ReadIdentifier("const", "name");
        var value = ReadNumberExpression("const", "value");

        return name is null || value is null
            ? null
            : new ConstantCommand(commandToken.Line, commandToken.Column, name, value);
    }

    /// <summary>
    /// Expects 'let name = expression'. When the '=' is missing, only the offending token is
    /// consumed. ParseCommands then reads any tokens left on the line as commands, which may add
    /// further diagnostics.
    /// </summary>
    private LaserLanguageCommand? ParseLetCommand(LaserLanguageToken commandToken)
    {
        var name = ReadIdentifier("let", "name");
        if (name is null)
        {
            return null;
        }

        if (Current.Kind != LaserLanguageTokenKind.Equals)
        {
            diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, "Expected '=' after let variable name."));
            ConsumeUnexpectedArgumentToken();
            return null;
        }

        position++;
        var value = ReadNumberExpression("let", "value");

        return value is null
            ? null
            : new LetCommand(commandToken.Line, commandToken.Column, name, value);
    }

    /// <summary>
    /// Parses 'proc name p1 p2 { ... }'. The parameter names are every identifier up to the end of
    /// the line. Newlines may come before the '{' but not between parameters. Inside a block the
    /// declaration is reported but still parsed, so its body and braces are consumed.
    /// </summary>
    private LaserLanguageCommand? ParseProcedureCommand(LaserLanguageToken commandToken, bool isBlock)
    {
        if (isBlock)
        {
            diagnostics.Add(new LaserLanguageDiagnostic(commandToken.Line, commandToken.Column, "Procedures must be declared at the top level."));
        }

        var name = ReadIdentifier("proc", "name");
        if (name is null)
        {
            return null;
        }

        var arguments = new List<string>();
        while (Current.Kind == LaserLanguageTokenKind.Identifier)
        {
            arguments.Add(Current.Text);
            position++;
        }

        SkipNewLines();
        if (Current.Kind != LaserLanguageTokenKind.OpenBrace)
        {
            diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, "Expected '{' after procedure declaration."));
            // Nothing after the parameters is consumed here, so any lines that follow are parsed
            // as ordinary commands.
            return null;
        }

        position++;
        var body = ParseCommands(isBlock: true, unterminatedBlockMessage: "Unterminated procedure block.");

        return new ProcedureDeclarationCommand(commandToken.Line, commandToken.Column, name, arguments, body);
    }

    /// <summary>
    /// Parses 'func name p1 p2 = expression', a single-expression function with no block. The name
    /// is not added to knownProcedureNames, so writing it as a command line is reported as unknown;
    /// it is parsed as a call only in the name(...) form inside expressions.
    /// </summary>
    private LaserLanguageCommand? ParseFunctionCommand(LaserLanguageToken commandToken, bool isBlock)
    {
        if (isBlock)
        {
            diagnostics.Add(new LaserLanguageDiagnostic(commandToken.Line, commandToken.Column, "Functions must be declared at the top level."));
        }

        var name = ReadIdentifier("func", "name");
        if (name is null)
        {
            return null;
        }

        var arguments = new List<string>();
        while (Current.Kind == LaserLanguageTokenKind.Identifier)
        {
            arguments.Add(Current.Text);
            position++;
        }

        if (Current.Kind != LaserLanguageTokenKind.Equals)
        {
            diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, "Expected '=' after function declaration."));
            ConsumeUnexpectedArgumentToken();
            return null;
        }

        position++;
        var body = ReadNumberExpression("func", "value");

        return body is null
            ? null
            : new FunctionDeclarationCommand(commandToken.Line, commandToken.Column, name, arguments, body);
    }

    /// <summary>
    /// Called with the cursor still on the name. Adding 2 skips both the name and the '=' that
    /// ParseCommand already detected through Peek(1). The target name also serves as the command
    /// label in any diagnostic about the value.
    /// </summary>
    private LaserLanguageCommand? ParseAssignmentCommand(LaserLanguageToken nameToken)
    {
        position += 2;
        var value = ReadNumberExpression(nameToken.Text, "value");

        return value is null
            ? null
            : new AssignmentCommand(nameToken.Line, nameToken.Column, nameToken.Text, value);
    }

    /// <summary>
    /// Reads arguments until the end of the line. Each argument is a full expression read without
    /// remaining-argument lookahead, so 'p 1 -2' yields a single argument 1 - 2, while 'p 1 (-2)'
    /// yields two. A failed argument stops the loop, and the call is still returned with the
    /// arguments read so far.
    /// </summary>
    private LaserLanguageCommand? ParseProcedureCallCommand(LaserLanguageToken commandToken)
    {
        var arguments = new List<LaserLanguageNumberArgument>();

        while (Current.Kind is not LaserLanguageTokenKind.NewLine
            and not LaserLanguageTokenKind.CloseBrace
            and not LaserLanguageTokenKind.EndOfFile)
        {
            var argument = ReadNumberExpression(commandToken.Text, "argument");
            if (argument is null)
            {
                break;
            }

            arguments.Add(argument);
        }

        return new ProcedureCallCommand(commandToken.Line, commandToken.Column, commandToken.Text, arguments);
    }

    private LaserLanguageCommand? ParseUnitsCommand(LaserLanguageToken commandToken)
    {
        // The unit is kept as raw identifier text; no list of valid units is checked here.
        var unit = ReadIdentifier("units", "unit");
        return unit is null
            ? null
            : new UnitsCommand(commandToken.Line, commandToken.Column, unit);
    }

    private LaserLanguageCommand? ParseSpeedCommand(LaserLanguageToken commandToken)
    {
        // The argument names given to ReadNumberArgument appear only in diagnostics, for example
        // "Expected millimetersPerSecond for 'speed'.".
        var speed = ReadNumberArgument("speed", "millimetersPerSecond");
        return speed is null
            ? null
            : new SpeedCommand(commandToken.Line, commandToken.Column, speed);
    }

    private LaserLanguageCommand? ParseTravelSpeedCommand(LaserLanguageToken commandToken)
    {
        var speed = ReadNumberArgument("travelspeed", "millimetersPerSecond");
        return speed is null
            ? null
            : new TravelSpeedCommand(commandToken.Line, commandToken.Column, speed);
    }

    private LaserLanguageCommand? ParsePowerCommand(LaserLanguageToken commandToken)
    {
        var power = ReadNumberArgument("power", "percent");
        return power is null
            ? null
            : new PowerCommand(commandToken.Line, commandToken.Column, power);
    }

    private LaserLanguageCommand? ParseLaserCommand(LaserLanguageToken commandToken)
    {
        // As with units, the state word is any identifier and is not checked against a list here.
        var state = ReadIdentifier("laser", "state");
        return state is null
            ? null
            : new LaserStateCommand(commandToken.Line, commandToken.Column, state);
    }

    private LaserLanguageCommand? ParseMoveCommand(LaserLanguageToken commandToken)
    {
        var distance = ReadNumberArgument("move", "distance");
        return distance is null
            ? null
            : new MoveCommand(commandToken.Line, commandToken.Column, distance);
    }

    private LaserLanguageCommand? ParseTurnCommand(LaserLanguageToken commandToken)
    {
        var angle = ReadNumberArgument("turn", "degrees");
        return angle is null
            ? null
            : new TurnCommand(commandToken.Line, commandToken.Column, angle);
    }

    private LaserLanguageCommand? ParseHeadingCommand(LaserLanguageToken commandToken)
    {
        var heading = ReadNumberArgument("heading", "degrees");
        return heading is null
            ? null
            : new HeadingCommand(commandToken.Line, commandToken.Column, heading);
    }

    private LaserLanguageCommand? ParseGotoCommand(LaserLanguageToken commandToken)
    {
        // With remainingArguments set to 1, the x expression gives back a trailing '+' or '-' term
        // when it is needed as y. For example, 'goto 10 -5' gives x = 10 and y = -5.
        var x = ReadNumberArgument("goto", "x", remainingArguments: 1);
        if (x is null)
        {
            return null;
        }

        // An x that ends at the line boundary as a function call usually comes from 'goto a (b)',
        // which the grammar reads as the call a(b). This specific hint replaces the generic
        // missing-y message that reading y would otherwise add.
        if (IsLikelyFunctionCallFirstArgument(x) && IsAtCommandBoundary())
        {
            diagnostics.Add(new LaserLanguageDiagnostic(
                commandToken.Line,
                commandToken.Column,
                "Expected y for 'goto'. An identifier immediately followed by '(' is parsed as a function call, " +
                "so wrap the first argument in parentheses if you meant a grouped expression."));
            return null;
        }

        var y = ReadNumberArgument("goto", "y");

        return x is null || y is null
            ? null
            : new GotoCommand(commandToken.Line, commandToken.Column, x, y);
    }

    private LaserLanguageCommand? ParseRapidCommand(LaserLanguageToken commandToken)
    {
        // Uses the same two-coordinate lookahead and function-call hint as ParseGotoCommand.
        var x = ReadNumberArgument("rapid", "x", remainingArguments: 1);
        if (x is null)
        {
            return null;
        }

        if (IsLikelyFunctionCallFirstArgument(x) && IsAtCommandBoundary())
        {
            diagnostics.Add(new LaserLanguageDiagnostic(
                commandToken.Line,
                commandToken.Column,
                "Expected y for 'rapid'. An identifier immediately followed by '(' is parsed as a function call, " +
                "so wrap the first argument in parentheses if you meant a grouped expression."));
            return null;
        }

        var y = ReadNumberArgument("rapid", "y");

        return x is null || y is null
            ? null
            : new RapidCommand(commandToken.Line, commandToken.Column, x, y);
    }

    private LaserLanguageCommand? ParseRectangleCommand(LaserLanguageToken commandToken)
    {
        // Both sizes are read even when the first one fails, so errors in either are reported.
        // Only width uses lookahead: 'rectangle 10 - 5 3' gives width 10 - 5 and height 3.
        var width = ReadNumberArgument("rectangle", "width", remainingArguments: 1);
        var height = ReadNumberArgument("rectangle", "height");

        return width is null || height is null
            ? null
            : new RectangleCommand(commandToken.Line, commandToken.Column, width, height);
    }

    private LaserLanguageCommand? ParsePolygonCommand(LaserLanguageToken commandToken)
    {
        var sides = ReadNumberArgument("polygon", "sides", remainingArguments: 1);
        var sideLength = ReadNumberArgument("polygon", "sideLength");

        return sides is null || sideLength is null
            ? null
            : new PolygonCommand(commandToken.Line, commandToken.Column, sides, sideLength);
    }

    private LaserLanguageCommand? ParseCircleCommand(LaserLanguageToken commandToken)
    {
        var radius = ReadNumberArgument("circle", "radius");
        return radius is null
            ? null
            : new CircleCommand(commandToken.Line, commandToken.Column, radius);
    }

    private LaserLanguageCommand? ParseEllipseCommand(LaserLanguageToken commandToken)
    {
        var radiusX = ReadNumberArgument("ellipse", "radiusX", remainingArguments: 1);
        var radiusY = ReadNumberArgument("ellipse", "radiusY");

        return radiusX is null || radiusY is null
            ? null
            : new EllipseCommand(commandToken.Line, commandToken.Column, radiusX, radiusY);
    }

    private LaserLanguageCommand? ParseRepeatCommand(LaserLanguageToken commandToken)
    {
        // The count may be any expression, and newlines may separate it from the '{'.
        var count = ReadNumberArgument("repeat", "count");
        if (count is null)
        {
            return null;
        }

        SkipNewLines();
        var body = ParseRequiredBlock("Expected '{' after repeat count.", "Unterminated repeat block.");
        return body is null
            ? null
            : new RepeatCommand(commandToken.Line, commandToken.Column, count, body);
    }

    /// <summary>
    /// Parses 'if left op right { ... }' with an optional else block. The else may sit on a later
    /// line than the closing brace, because newlines are skipped before looking for it. A missing
    /// brace on either block discards the whole if, including a then-block that was already parsed.
    /// </summary>
    private LaserLanguageCommand? ParseIfCommand(LaserLanguageToken commandToken)
    {
        var condition = ReadCondition();
        if (condition is null)
        {
            return null;
        }

        SkipNewLines();
        var thenBody = ParseRequiredBlock("Expected '{' after if condition.", "Unterminated if block.");
        if (thenBody is null)
        {
            return null;
        }

        SkipNewLines();
        IReadOnlyList<LaserLanguageCommand>? elseBody = null;
        if (Current.Kind == LaserLanguageTokenKind.Identifier &&
            Current.Text.Equals("else", StringComparison.OrdinalIgnoreCase))
        {
            position++;
            SkipNewLines();
            elseBody = ParseRequiredBlock("Expected '{' after else.", "Unterminated else block.");
            if (elseBody is null)
            {
                return null;
            }
        }

        // A missing else becomes an empty list, so IfCommand never receives a null else body.
        return new IfCommand(commandToken.Line, commandToken.Column, condition, thenBody, elseBody ?? []);
    }

    /// <summary>
    /// An else reaches this method only when it does not directly follow an if's then-block. The
    /// rest of its line is skipped.
    /// </summary>
    private LaserLanguageCommand? ParseUnexpectedElseCommand(LaserLanguageToken commandToken)
    {
        diagnostics.Add(new LaserLanguageDiagnostic(commandToken.Line, commandToken.Column, "Unexpected 'else'."));
        SkipToCommandBoundary();
        return null;
    }

    /// <summary>
    /// Shared by repeat, if and else: it checks for '{', consumes it and parses the block body.
    /// Nothing is consumed when the brace is missing.
    /// </summary>
    private IReadOnlyList<LaserLanguageCommand>? ParseRequiredBlock(string missingOpenBraceMessage, string unterminatedBlockMessage)
    {
        if (Current.Kind != LaserLanguageTokenKind.OpenBrace)
        {
            diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, missingOpenBraceMessage));
            return null;
        }

        position++;
        return ParseCommands(isBlock: true, unterminatedBlockMessage: unterminatedBlockMessage);
    }

    /// <summary>
    /// Both sides are additive expressions, so comparison binds looser than arithmetic: 'x + 1 &lt;
    /// 10' compares x + 1 with 10. Only one comparison is read, with no chaining.
    /// </summary>
    private LaserLanguageCondition? ReadCondition()
    {
        var left = ParseAdditiveExpression("if", "condition");
        if (left is null)
        {
            return null;
        }

        if (!IsComparisonOperator(Current.Kind))
        {
            diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, "Expected comparison operator in if condition."));
            ConsumeUnexpectedArgumentToken();
            return null;
        }

        var operatorToken = Current;
        position++;
        var right = ParseAdditiveExpression("if", "condition");
        return right is null
            ? null
            : new LaserLanguageComparisonCondition(left, operatorToken.Text, right, operatorToken.Line, operatorToken.Column);
    }

    private LaserLanguageCommand? ParseUnknownCommand(LaserLanguageToken commandToken)
    {
        // The whole line is skipped after this, so the unknown command's arguments produce no
        // further diagnostics.
        diagnostics.Add(new LaserLanguageDiagnostic(commandToken.Line, commandToken.Column, $"Unknown command '{commandToken.Text}'."));
        SkipToCommandBoundary();
        return null;
    }

    /// <summary>
    /// On failure at most one token is consumed. For example, 'units 5' reports one error, skips
    /// the 5 and stops at the newline.
    /// </summary>
    private string? ReadIdentifier(string command, string argumentName)
    {
        if (Current.Kind == LaserLanguageTokenKind.Identifier)
        {
            var identifier = Current.Text;
            position++;
            return identifier;
        }

        diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, $"Expected {argumentName} for '{command}'."));
        ConsumeUnexpectedArgumentToken();
        return null;
    }

    /// <summary>
    /// Called only for the property name in state(...), the one place in this grammar where a
    /// string is valid.
    /// </summary>
    private string? ReadStringLiteral(string command, string argumentName)
    {
        if (Current.Kind == LaserLanguageTokenKind.String)
        {
            var value = Current.Text;
            position++;
            return value;
        }

        diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, $"Expected {argumentName} for '{command}'."));
        ConsumeUnexpectedArgumentToken();
        return null;
    }

    private LaserLanguageNumberArgument? ReadNumberArgument(string command, string argumentName, int remainingArguments = 0)
    {
        // The remainingArguments count affects only the outermost additive level; nested and
        // parenthesised expressions are read without it.
        return ReadNumberExpression(command, argumentName, remainingArguments);
    }

    private LaserLanguageNumberArgument? ReadNumberExpression(string command, string argumentName, int remainingArguments = 0)
    {
        var expression = ParseAdditiveExpression(command, argumentName, remainingArguments);
        return expression is null
            ? null
            : new LaserLanguageNumberArgument(expression);
    }

    /// <summary>
    /// Parses a left-associative chain of '+' and '-' over multiplicative terms, so '10 - 2 - 3'
    /// becomes (10 - 2) - 3. When remainingArguments is positive, each new term is kept only if
    /// another expression can start right after it. Otherwise the operator and term are left for
    /// the next argument.
    /// </summary>
    private LaserLanguageNumberExpression? ParseAdditiveExpression(string command, string argumentName, int remainingArguments = 0)
    {
        var expression = ParseMultiplicativeExpression(command, argumentName);

        while (expression is not null && Current.Kind is LaserLanguageTokenKind.Plus or LaserLanguageTokenKind.Minus)
        {
            var checkpoint = position;
            var diagnosticCheckpoint = diagnostics.Count;
            var operatorToken = Current;
            position++;
            var right = ParseMultiplicativeExpression(command, argumentName);
            if (right is null)
            {
                // A failed right operand leaves the expression read so far, and its diagnostic
                // stays recorded.
                return expression;
            }

            // For 'goto 10 -5', x reads 10 and then takes '-' and 5, but the next token is a
            // newline. The cursor returns to the '-', diagnostics from the trial are removed, and
            // y then reads -5 as a unary expression. With 'goto 10 - 5 3', the token 3 can start
            // y, so x keeps 10 - 5.
            if (remainingArguments > 0 && !CanStartNumberExpression(position))
            {
                position = checkpoint;
                diagnostics.RemoveRange(diagnosticCheckpoint, diagnostics.Count - diagnosticCheckpoint);
                return expression;
            }

            expression = new LaserLanguageBinaryExpression(expression, operatorToken.Text, right, operatorToken.Line, operatorToken.Column);
        }

        return expression;
    }

    /// <summary>
    /// '*' and '/' bind tighter than '+' and '-' because this level sits below the additive one, so
    /// '1 + 2 * 3' groups as 1 + (2 * 3). No rollback happens here, so 'goto 4 *2' reads x as 4 * 2
    /// and then reports y as missing.
    /// </summary>
    private LaserLanguageNumberExpression? ParseMultiplicativeExpression(string command, string argumentName)
    {
        var expression = ParseUnaryExpression(command, argumentName);

        while (expression is not null && Current.Kind is LaserLanguageTokenKind.Star or LaserLanguageTokenKind.Slash)
        {
            var operatorToken = Current;
            position++;
            var right = ParseUnaryExpression(command, argumentName);
            if (right is null)
            {
                return expression;
            }

            expression = new LaserLanguageBinaryExpression(expression, operatorToken.Text, right, operatorToken.Line, operatorToken.Column);
        }

        return expression;
    }

    /// <summary>
    /// The recursion lets signs stack: '--5' becomes two nested unary nodes around 5.
    /// </summary>
    private LaserLanguageNumberExpression? ParseUnaryExpression(string command, string argumentName)
    {
        if (Current.Kind is LaserLanguageTokenKind.Plus or LaserLanguageTokenKind.Minus)
        {
            var operatorToken = Current;
            position++;
            var operand = ParseUnaryExpression(command, argumentName);
            return operand is null
                ? null
                : new LaserLanguageUnaryExpression(operatorToken.Text, operand, operatorToken.Line, operatorToken.Column);
        }

        return ParsePrimaryExpression(command, argumentName);
    }

    /// <summary>
    /// Handles the leaf forms: state("name"), name(args) calls, bare names, parenthesised
    /// expressions and number literals. An identifier whose next token is '(' is always read as a
    /// call, and the goto and rapid hint depends on this.
    /// </summary>
    private LaserLanguageNumberExpression? ParsePrimaryExpression(string command, string argumentName)
    {
        if (Current.Kind == LaserLanguageTokenKind.Identifier)
        {
            var nameToken = Current;
            position++;

            // The name 'state' is special only when followed by '('; a bare 'state' is read as an
            // ordinary name.
            if (nameToken.Text.Equals("state", StringComparison.OrdinalIgnoreCase) &&
                Current.Kind == LaserLanguageTokenKind.OpenParen)
            {
                position++;
                var propertyName = ReadStringLiteral("state", "property name");
                if (propertyName is null)
                {
                    return null;
                }

                if (Current.Kind != LaserLanguageTokenKind.CloseParen)
                {
                    diagnostics.Add(new LaserLanguageDiagnostic(nameToken.Line, nameToken.Column, "Expected ')' to close state() call."));
                    return null;
                }

                position++;
                return new LaserLanguageStateExpression(propertyName, nameToken.Line, nameToken.Column);
            }

            if (Current.Kind == LaserLanguageTokenKind.OpenParen)
            {
                position++;
                var arguments = new List<LaserLanguageNumberExpression>();
                if (Current.Kind != LaserLanguageTokenKind.CloseParen)
                {
                    // Arguments are comma-separated full expressions read without lookahead, so
                    // inside the parentheses only commas separate arguments.
                    while (true)
                    {
                        var expression = ParseAdditiveExpression(command, argumentName);
                        if (expression is null)
                        {
                            return null;
                        }

                        arguments.Add(expression);

                        if (Current.Kind != LaserLanguageTokenKind.Comma)
                        {
                            break;
                        }

                        position++;
                    }
                }

                if (Current.Kind != LaserLanguageTokenKind.CloseParen)
                {
                    diagnostics.Add(new LaserLanguageDiagnostic(nameToken.Line, nameToken.Column, $"Expected ')' to close function call '{nameToken.Text}'."));
                    // When ')' is missing, the last argument read is returned in place of the
                    // call, so 'f(1, 2' yields just 2. With no arguments the result is null.
                    return arguments.Count > 0 ? arguments[^1] : null;
                }

                position++;
                return new LaserLanguageFunctionExpression(nameToken.Text, arguments, nameToken.Line, nameToken.Column);
            }

            // A bare identifier becomes a named-value reference. The parser does not decide
            // whether it names a const, a let variable or a parameter.
            return new LaserLanguageConstantExpression(nameToken.Text, nameToken.Line, nameToken.Column);
        }

        if (Current.Kind == LaserLanguageTokenKind.String)
        {
            // Strings outside state(...) are reported and skipped one token at a time.
            diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, "String literals can only be used inside state(...)."));
            position++;
            return null;
        }

        if (Current.Kind == LaserLanguageTokenKind.OpenParen)
        {
            var openParen = Current;
            position++;
            var expression = ParseAdditiveExpression(command, argumentName);
            // A missing ')' is reported at the opening parenthesis, and the inner expression,
            // which may be null, is still returned.
            if (Current.Kind != LaserLanguageTokenKind.CloseParen)
            {
                diagnostics.Add(new LaserLanguageDiagnostic(openParen.Line, openParen.Column, "Expected ')' to close numeric expression."));
                return expression;
            }

            position++;
            return expression;
        }

        return ReadNumberLiteral(command, argumentName);
    }

    private LaserLanguageNumberExpression? ReadNumberLiteral(string command, string argumentName)
    {
        if (Current.Kind != LaserLanguageTokenKind.Number)
        {
            diagnostics.Add(new LaserLanguageDiagnostic(Current.Line, Current.Column, $"Expected {argumentName} for '{command}'."));
            ConsumeUnexpectedArgumentToken();
            return null;
        }

        var number = Current;
        position++;

        // Parsing uses the invariant culture, so '.' is the decimal point in every locale and a
        // comma is never taken as one. NumberStyles.Float also accepts exponent forms such as
        // '1e3'.
        if (!double.TryParse(number.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            diagnostics.Add(new LaserLanguageDiagnostic(number.Line, number.Column, $"Invalid number '{number.Text}'."));
            return null;
        }

        return new LaserLanguageLiteralExpression(value, number.Line, number.Column);
    }

    /// <summary>
    /// Skips at most one token and never a newline, '}' or end of file. This leaves the boundary
    /// for ParseCommands, so a block's closing brace is not lost.
    /// </summary>
    private void ConsumeUnexpectedArgumentToken()
    {
        if (Current.Kind is not LaserLanguageTokenKind.NewLine
            and not LaserLanguageTokenKind.CloseBrace
            and not LaserLanguageTokenKind.EndOfFile)
        {
            position++;
        }
    }

    /// <summary>
    /// Stops on the boundary token without consuming it, for the same reason as
    /// ConsumeUnexpectedArgumentToken.
    /// </summary>
    private void SkipToCommandBoundary()
    {
        while (Current.Kind is not LaserLanguageTokenKind.NewLine
            and not LaserLanguageTokenKind.CloseBrace
            and not LaserLanguageTokenKind.EndOfFile)
        {
            position++;
        }
    }

    private void SkipNewLines()
    {
        while (Current.Kind == LaserLanguageTokenKind.NewLine)
        {
            position++;
        }
    }

    /// <summary>
    /// Indexes with no bounds check, so the cursor must never move past the final token. The skip
    /// loops in this class stop on EndOfFile to keep it in range.
    /// </summary>
    private LaserLanguageToken Current => tokens[position];

    /// <summary>
    /// Past the end it returns the last token rather than throwing, so ParseCommand can look one
    /// token ahead even from the final token.
    /// </summary>
    private LaserLanguageToken Peek(int offset)
    {
        var peekPosition = position + offset;
        return peekPosition < tokens.Count
            ? tokens[peekPosition]
            : tokens[^1];
    }

    /// <summary>
    /// Covers the token kinds that can open an expression in ParseUnaryExpression or
    /// ParsePrimaryExpression. Strings are excluded because they are valid only inside state(...).
    /// </summary>
    private bool CanStartNumberExpression(int tokenPosition)
    {
        var tokenKind = tokens[tokenPosition].Kind;
        return tokenKind is LaserLanguageTokenKind.Identifier
            or LaserLanguageTokenKind.Number
            or LaserLanguageTokenKind.OpenParen
            or LaserLanguageTokenKind.Plus
            or LaserLanguageTokenKind.Minus;
    }

    private bool IsAtCommandBoundary()
    {
        // True at any token that ends a command line, including a block's closing brace.
        return Current.Kind is LaserLanguageTokenKind.NewLine
            or LaserLanguageTokenKind.CloseBrace
            or LaserLanguageTokenKind.EndOfFile;
    }

    /// <summary>
    /// Only the top node is checked: 'a(b) + 1' is a binary expression and does not match.
    /// </summary>
    private static bool IsLikelyFunctionCallFirstArgument(LaserLanguageNumberArgument argument)
    {
        return argument.Expression is LaserLanguageFunctionExpression;
    }

    /// <summary>
    /// The matched operator is stored as its token text in the comparison condition, not as its
    /// kind.
    /// </summary>
    private static bool IsComparisonOperator(LaserLanguageTokenKind kind)
    {
        return kind is LaserLanguageTokenKind.DoubleEquals
            or LaserLanguageTokenKind.NotEquals
            or LaserLanguageTokenKind.LessThan
            or LaserLanguageTokenKind.LessThanOrEqual
            or LaserLanguageTokenKind.GreaterThan
            or LaserLanguageTokenKind.GreaterThanOrEqual;
    }
}
