/*
 * Turns script text into G-code or a preview by running it once in a fresh ScriptRun. The
 * tokenizer and parser produce commands, and the run executes them, sending each move both to a
 * G-code writer and to a list of path segments. Compile reads the writer, shifted so that the cut
 * area's lower-left corner lands at the origin. Preview reads the segments after toolpath
 * optimisation and can drop the cut ones. Because both share Execute, the preview and the exported
 * G-code come from the same state changes.
 */
namespace GScriptStudio.Language;

/// <summary>
/// Runs a script's commands in order into G-code and a toolpath preview. Tokenizer and parser
/// diagnostics stop the run before it starts; an error found while running ends it with one
/// diagnostic at the command or expression at fault.
/// </summary>
public sealed class LaserLanguageCompiler
{
    /// <summary>
    /// In mm per minute, like every feed rate kept here; 3000 mm/min is 50 mm/s.
    /// </summary>
    private const double InitialTravelFeedRate = 3000;
    /// <summary>
    /// Curves are split into 72 points, one every 5 degrees, for the preview and for the ellipse's
    /// G-code moves.
    /// </summary>
    private const int CurveSegmentCount = 72;
    /// <summary>
    /// Each procedure or function call adds one level, so 100 nested calls run and the 101st fails.
    /// </summary>
    private const int MaxCallDepth = 100;

    public LaserLanguageCompilationResult Compile(string source, bool optimize = true)
    {
        var run = ScriptRun.Execute(source);
        // Any diagnostic at all yields empty G-code, so a run that stopped part way is never
        // exported.
        if (run.Diagnostics.Count > 0)
        {
            return new LaserLanguageCompilationResult(string.Empty, run.Diagnostics);
        }

        // The offset moves the job's lower-left corner to where the head stands when the job
        // starts, which the stream's G92 X0 Y0 and the frame job take as the origin.
        var gCode = run.Writer.ToString(
            -(run.JobBounds?.MinX ?? 0),
            -(run.JobBounds?.MinY ?? 0),
            InitialTravelFeedRate,
            optimize,
            LaserOptimizationSettings.Default);
        // With no cut segments JobBounds is null and there is no offset; a job spanning X 10..50
        // and Y -5..20 is shifted by -10 and +5 so that it starts at 0,0.
        return new LaserLanguageCompilationResult(gCode, run.Diagnostics);
    }

    public LaserLanguagePreviewResult Preview(string source, bool includeCut)
    {
        var run = ScriptRun.Execute(source);
        // The preview is built even when there are diagnostics, so it shows everything drawn
        // before a runtime error.
        var segments = LaserToolpathOptimizer.OptimizeSegments(run.Segments)
            .Where(segment => includeCut || segment.Kind != LaserPathSegmentKind.Laser)
            .ToList();
        return new LaserLanguagePreviewResult(segments, run.JobBounds, run.HeadPose, run.Diagnostics);
    }

    /// <summary>
    /// The state of one run: the head, the laser, the feeds, the variables and what was made.
    /// Positions are kept in millimetres; distance arguments are scaled by the current unit.
    /// </summary>
    private sealed class ScriptRun
    {
        /// <summary>
        /// Supplies the feed rate limit and the S value that 100 percent power maps to.
        /// </summary>
        private readonly MachineProfile machine = MachineProfile.XToolD1Pro;
        private readonly List<LaserLanguageDiagnostic> diagnostics = [];
        private readonly List<LaserPathSegment> segments = [];
        /// <summary>
        /// Every name table here ignores case, so Size and size are the same name.
        /// </summary>
        private readonly Dictionary<string, double> globals = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> constants = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ProcedureDeclarationCommand> procedures = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, FunctionDeclarationCommand> functions = new(StringComparer.OrdinalIgnoreCase);

        // Null at the top level; a call's own variables while a procedure or function runs.
        private Dictionary<string, double>? callScope;
        /// <summary>
        /// The current number of nested calls, checked against MaxCallDepth in Call.
        /// </summary>
        private int callDepth;
        /// <summary>
        /// Set by exit and checked before each command and each repeat pass, so it unwinds every
        /// loop and call; the footer is still written.
        /// </summary>
        private bool exitRequested;
        private double x;
        private double y;
        /// <summary>
        /// In degrees, 0 along +X and growing counterclockwise; it is never normalised, so it can
        /// pass 360.
        /// </summary>
        private double heading;
        private bool laserOn;
        private double powerPercent;
        /// <summary>
        /// Recomputed by SetPower; it starts at 0, so turning the laser on before any power command
        /// passes 0 to the writer.
        /// </summary>
        private int powerSValue;
        /// <summary>
        /// Feed rates are in mm/min; script speeds are in mm/s and are multiplied by 60.
        /// </summary>
        private double cutFeedRate = GCodeCommandSender.DefaultFeedRate;
        private double travelFeedRate = InitialTravelFeedRate;
        /// <summary>
        /// Millimetres per script unit: 1, 10 or 25.4.
        /// </summary>
        private double unitScale = 1;
        /// <summary>
        /// Raised by one before and after each shape, so a shape's segments share an odd number and
        /// the plain moves between shapes share an even one.
        /// </summary>
        private int optimizationGroup;

        public GCodeProgramWriter Writer { get; } = new();

        public IReadOnlyList<LaserLanguageDiagnostic> Diagnostics => diagnostics;

        public IReadOnlyList<LaserPathSegment> Segments => segments;

        public LaserJobBounds? JobBounds { get; private set; }

        /// <summary>
        /// Where the run stopped, in millimetres, with the heading, for the preview's head marker.
        /// </summary>
        public LaserHeadPose HeadPose => new(x, y, heading, laserOn);

        public static ScriptRun Execute(string source)
        {
            var run = new ScriptRun();
            var tokenizer = new LaserLanguageTokenizer(source);
            var parser = new LaserLanguageParser(tokenizer.Tokenize());
            var commands = parser.Parse();
            run.diagnostics.AddRange(tokenizer.Diagnostics);
            run.diagnostics.AddRange(parser.Diagnostics);
            // Commands run only when neither the tokenizer nor the parser reported anything;
            // otherwise the run holds only those diagnostics and no segments.
            if (run.diagnostics.Count == 0)
            {
                run.Run(commands);
            }

            return run;
        }

        private void Run(IReadOnlyList<LaserLanguageCommand> commands)
        {
            // Every top-level procedure and function is known before the run, so a call may stand
            // above its declaration.
            foreach (var command in commands)
            {
                if (command is ProcedureDeclarationCommand procedure)
                {
                    // Only top-level declarations are registered here, and a later declaration
                    // with the same name replaces the earlier one.
                    procedures[procedure.Name] = procedure;
                }
                else if (command is FunctionDeclarationCommand function)
                {
                    functions[function.Name] = function;
                }
            }

            // The header comes before every move; the footer is written only after a run that
            // ended without an error, which includes one ended by exit.
            Writer.WriteHeader();
            try
            {
                ExecuteCommands(commands);
            }
            catch (ScriptRunException exception)
            {
                // Only the first runtime error is reported, because the throw unwinds the whole
                // run.
                diagnostics.Add(new LaserLanguageDiagnostic(exception.Line, exception.Column, exception.Message));
                // Returning here skips the footer; Compile discards the G-code anyway because a
                // diagnostic now exists.
                return;
            }

            Writer.WriteFooter();
        }

        private void ExecuteCommands(IReadOnlyList<LaserLanguageCommand> commands)
        {
            foreach (var command in commands)
            {
                if (exitRequested)
                {
                    return;
                }

                Execute(command);
            }
        }

        private void Execute(LaserLanguageCommand command)
        {
            // Declarations and any kind not listed fall through and do nothing when reached, since
            // declarations were registered before the run.
            switch (command)
            {
                case ConstantCommand constant:
                    // Declaring a constant a second time fails, even with the same value.
                    if (constants.ContainsKey(constant.Name))
                    {
                        throw Error(constant, $"Constant '{constant.Name}' is already declared.");
                    }

                    // The value is evaluated once, when the declaration runs, not each time the
                    // name is read.
                    constants[constant.Name] = Evaluate(constant.Value.Expression);
                    break;
                // let creates or overwrites the name in the current call's scope, or in the
                // globals at the top level; inside a call it never touches a global of the same
                // name, unlike assignment.
                case LetCommand let:
                    if (constants.ContainsKey(let.Name))
                    {
                        throw Error(let, $"Cannot assign constant '{let.Name}'.");
                    }

                    (callScope ?? globals)[let.Name] = Evaluate(let.Value.Expression);
                    break;
                case AssignmentCommand assignment:
                    Assign(assignment);
                    break;
                case ProcedureCallCommand call:
                    var procedure = procedures[call.Name];
                    // Arguments are evaluated in the caller's scope, before Call switches scopes.
                    var arguments = call.Arguments.Select(argument => Evaluate(argument.Expression)).ToList();
                    Call(call.Line, call.Column, procedure.Name, procedure.Parameters, arguments, () => ExecuteCommands(procedure.Commands));
                    break;
                case UnitsCommand units:
                    // A unit change affects only later distances; positions already reached stay
                    // in millimetres.
                    unitScale = units.Unit.ToLowerInvariant() switch
                    {
                        "mm" => 1,
                        "cm" => 10,
                        "in" => 25.4,
                        _ => throw Error(units, $"Unknown unit '{units.Unit}'.")
                    };
                    break;
                case SpeedCommand speed:
                    cutFeedRate = EvaluateFeedRate(speed, speed.MillimetersPerSecond, "Speed");
                    break;
                case TravelSpeedCommand travelSpeed:
                    travelFeedRate = EvaluateFeedRate(travelSpeed, travelSpeed.MillimetersPerSecond, "Travel speed");
                    break;
                case PowerCommand power:
                    SetPower(power);
                    break;
                case LaserStateCommand laser:
                    SetLaserState(laser);
                    break;
                case MoveCommand move:
                    MoveForward(Distance(move.Distance));
                    break;
                case TurnCommand turn:
                    heading += Evaluate(turn.Degrees.Expression);
                    break;
                case HeadingCommand headingCommand:
                    heading = Evaluate(headingCommand.Degrees.Expression);
                    break;
                case GotoCommand gotoCommand:
                    MoveTo(Distance(gotoCommand.X), Distance(gotoCommand.Y), laserOn);
                    break;
                case RapidCommand rapid:
                    MoveTo(Distance(rapid.X), Distance(rapid.Y), cut: false);
                    break;
                case HomeCommand:
                    MoveTo(0, 0, cut: false);
                    heading = 0;
                    break;
                case ExitCommand:
                    exitRequested = true;
                    break;
                case RectangleCommand rectangle:
                    var width = Distance(rectangle.Width);
                    var height = Distance(rectangle.Height);
                    // Width, height, width, height with left turns of 90 degrees draws
                    // counterclockwise from the current point along the heading, and the heading
                    // is then restored.
                    DrawShape(() => DrawSides([width, height, width, height], 90));
                    break;
                case PolygonCommand polygon:
                    var sides = Evaluate(polygon.Sides.Expression);
                    // The negated test also rejects NaN, and a value such as 4.5 fails the
                    // whole-number test.
                    if (!(sides >= 3) || sides % 1 != 0)
                    {
                        throw Error(polygon, "Polygon sides must be a whole number of at least 3.");
                    }

                    var sideLength = Distance(polygon.SideLength);
                    // Each turn is the exterior angle; for example, 6 sides turn 60 degrees after
                    // each side and come back to the starting heading.
                    DrawShape(() => DrawSides(Enumerable.Repeat(sideLength, (int)sides), 360 / sides));
                    break;
                case CircleCommand circle:
                    var radius = PositiveDistance(circle, circle.Radius, "Circle radius");
                    DrawShape(() => DrawCircle(radius));
                    break;
                case EllipseCommand ellipse:
                    var radiusX = PositiveDistance(ellipse, ellipse.RadiusX, "Ellipse radius");
                    var radiusY = PositiveDistance(ellipse, ellipse.RadiusY, "Ellipse radius");
                    DrawShape(() => DrawEllipse(radiusX, radiusY));
                    break;
                case RepeatCommand repeat:
                    var count = Evaluate(repeat.Count.Expression);
                    if (!(count >= 0) || count % 1 != 0)
                    {
                        throw Error(repeat, "Repeat count must be a whole number of at least 0.");
                    }

                    // The exit check ends the remaining passes, not only the current one.
                    for (var index = 0; index < count && !exitRequested; index++)
                    {
                        ExecuteCommands(repeat.Commands);
                    }

                    break;
                case IfCommand ifCommand:
                    ExecuteCommands(IsTrue((LaserLanguageComparisonCondition)ifCommand.Condition)
                        ? ifCommand.ThenCommands
                        : ifCommand.ElseCommands);
                    break;
            }
        }

        private void Assign(AssignmentCommand assignment)
        {
            var value = Evaluate(assignment.Value.Expression);
            // Assignment only updates an existing variable, looking in the nearest scope first.
            // Unlike let it never creates one, so inside a call it can change a global.
            if (FindVariableScope(assignment.Name) is { } scope)
            {
                scope[assignment.Name] = value;
            }
            else if (constants.ContainsKey(assignment.Name))
            {
                throw Error(assignment, $"Cannot assign constant '{assignment.Name}'.");
            }
            else
            {
                throw Error(assignment, $"Unknown name '{assignment.Name}'.");
            }
        }

        /// <summary>
        /// The nearest scope that holds the variable: the call's own, then the global one.
        /// </summary>
        private Dictionary<string, double>? FindVariableScope(string name)
        {
            if (callScope is not null && callScope.ContainsKey(name))
            {
                return callScope;
            }

            return globals.ContainsKey(name) ? globals : null;
        }

        /// <summary>
        /// Runs a procedure or function body in a new scope that sees the global one.
        /// </summary>
        private void Call(int line, int column, string name, IReadOnlyList<string> parameters, IReadOnlyList<double> arguments, Action body)
        {
            // The argument count must match the parameters exactly, since parameters have no
            // defaults.
            CheckArgumentCount(line, column, name, parameters.Count, arguments.Count);
            // A bound on the depth, since a stack overflow would end the editor.
            if (callDepth == MaxCallDepth)
            {
                throw new ScriptRunException(line, column, $"Calls are nested deeper than {MaxCallDepth}.");
            }

            // The new scope holds only the parameters, so the caller's locals are hidden and only
            // globals stay visible through FindVariableScope.
            var scope = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < parameters.Count; index++)
            {
                scope[parameters[index]] = arguments[index];
            }

            // The outer scope and depth are restored after the body, so nested calls unwind in
            // order.
            var outerScope = callScope;
            callScope = scope;
            callDepth++;
            body();
            callDepth--;
            callScope = outerScope;
        }

        private double EvaluateFeedRate(LaserLanguageCommand command, LaserLanguageNumberArgument millimetersPerSecond, string name)
        {
            // For example, a speed of 25 mm/s gives 1500 mm/min; the negated check below also
            // rejects NaN.
            var feedRate = Evaluate(millimetersPerSecond.Expression) * 60;
            if (!(feedRate > 0 && feedRate <= machine.MaxFeedRate))
            {
                throw Error(command, $"{name} must be greater than 0 and at most {machine.MaxFeedRate / 60} mm/s.");
            }

            return feedRate;
        }

        private void SetPower(PowerCommand power)
        {
            var percent = Evaluate(power.Percent.Expression);
            if (!(percent >= 0 && percent <= 100))
            {
                throw Error(power, "Power must be between 0 and 100 percent.");
            }

            powerPercent = percent;
            // For example, with a maximum S value of 1000, 33.35 percent gives 333.5, which rounds
            // away from zero to 334.
            powerSValue = (int)Math.Round(percent / 100 * machine.MaxLaserPowerSValue, MidpointRounding.AwayFromZero);
            // While the laser is on, the new power is written at once; otherwise it waits for the
            // next laser on.
            if (laserOn)
            {
                Writer.WriteLaserOn(powerSValue);
            }
        }

        private void SetLaserState(LaserStateCommand laser)
        {
            switch (laser.State.ToLowerInvariant())
            {
                case "on":
                    laserOn = true;
                    Writer.WriteLaserOn(powerSValue);
                    break;
                case "off":
                    laserOn = false;
                    Writer.WriteLaserOff();
                    break;
                default:
                    throw Error(laser, $"Unknown laser state '{laser.State}'.");
            }
        }

        /// <summary>
        /// Each shape is an optimisation group of its own, so neither output merges its moves
        /// with the moves around it.
        /// </summary>
        private void DrawShape(Action draw)
        {
            optimizationGroup++;
            draw();
            Writer.WriteOptimizationBarrier();
            optimizationGroup++;
        }

        private void DrawSides(IEnumerable<double> lengths, double turnDegrees)
        {
            var startHeading = heading;
            foreach (var length in lengths)
            {
                MoveForward(length);
                heading += turnDegrees;
            }

            heading = startHeading;
        }

        /// <summary>
        /// A clockwise circle through the current point with its centre to the right of the
        /// heading: two half-circle arcs in the G-code, short straight segments in the preview.
        /// </summary>
        private void DrawCircle(double radius)
        {
            var radians = ToRadians(heading);
            var (startX, startY) = (x, y);
            // The centre lies one radius to the right of the heading: heading 0 at 0,0 with radius
            // 10 gives a centre of 0,-10 and an opposite point of 0,-20.
            var centerX = startX + radius * Math.Sin(radians);
            var centerY = startY - radius * Math.Cos(radians);
            var oppositeX = 2 * centerX - startX;
            var oppositeY = 2 * centerY - startY;
            if (laserOn)
            {
                Writer.WriteCutClockwiseArc(oppositeX, oppositeY, centerX - startX, centerY - startY, powerSValue, cutFeedRate);
                Writer.WriteCutClockwiseArc(startX, startY, centerX - oppositeX, centerY - oppositeY, powerSValue, cutFeedRate);
                // Adds the exact circle box, which the preview's chord end points below can fall
                // short of.
                IncludeInBounds(centerX - radius, centerY - radius, centerX + radius, centerY + radius);
            }
            else
            {
                Writer.WriteTravelClockwiseArc(oppositeX, oppositeY, centerX - startX, centerY - startY, travelFeedRate);
                Writer.WriteTravelClockwiseArc(startX, startY, centerX - oppositeX, centerY - oppositeY, travelFeedRate);
            }

            var startAngle = Math.Atan2(startY - centerY, startX - centerX);
            for (var index = 1; index < CurveSegmentCount; index++)
            {
                // Subtracting from the start angle walks clockwise, the same way as the arcs.
                var angle = startAngle - 2 * Math.PI * index / CurveSegmentCount;
                AddSegment(centerX + radius * Math.Cos(angle), centerY + radius * Math.Sin(angle), laserOn);
            }

            // The last point is the start itself, so the preview curve closes with no gap.
            AddSegment(startX, startY, laserOn);
        }

        /// <summary>
        /// The circle's path with radiusX along the heading and radiusY across it, as straight
        /// moves in both outputs.
        /// </summary>
        private void DrawEllipse(double radiusX, double radiusY)
        {
            var radians = ToRadians(heading);
            var (startX, startY) = (x, y);
            for (var index = 1; index < CurveSegmentCount; index++)
            {
                // At angle a the point lies radiusX·sin a along the heading and radiusY·(1−cos a)
                // to the right. At 180 degrees it is 2·radiusY to the right, so the path bends
                // clockwise like DrawCircle; equal radii trace the same circle.
                var angle = 2 * Math.PI * index / CurveSegmentCount;
                var along = radiusX * Math.Sin(angle);
                var across = radiusY * (1 - Math.Cos(angle));
                MoveTo(
                    startX + along * Math.Cos(radians) + across * Math.Sin(radians),
                    startY + along * Math.Sin(radians) - across * Math.Cos(radians),
                    laserOn);
            }

            // The path ends exactly at the start rather than at a computed point, so rounding
            // leaves no gap.
            MoveTo(startX, startY, laserOn);
        }

        private void MoveForward(double distance)
        {
            var radians = ToRadians(heading);
            // The move follows the laser state, so with the laser off it becomes a travel.
            MoveTo(x + distance * Math.Cos(radians), y + distance * Math.Sin(radians), laserOn);
        }

        private void MoveTo(double endX, double endY, bool cut)
        {
            if (cut)
            {
                Writer.WriteCutMove(endX, endY, powerSValue, cutFeedRate);
            }
            else
            {
                Writer.WriteTravelMove(endX, endY, travelFeedRate);
            }

            AddSegment(endX, endY, cut);
        }

        private void AddSegment(double endX, double endY, bool cut)
        {
            // Each segment records the feed, power and group current when it is added, so later
            // changes leave it as it was.
            segments.Add(new LaserPathSegment(x, y, endX, endY, cut ? LaserPathSegmentKind.Laser : LaserPathSegmentKind.Travel)
            {
                FeedRate = cut ? cutFeedRate : travelFeedRate,
                PowerSValue = cut ? powerSValue : null,
                OptimizationGroup = optimizationGroup
            });

            // Only cut moves grow the bounds; a run of travels alone leaves JobBounds null.
            if (cut)
            {
                IncludeInBounds(Math.Min(x, endX), Math.Min(y, endY), Math.Max(x, endX), Math.Max(y, endY));
            }

            x = endX;
            y = endY;
        }

        private void IncludeInBounds(double minX, double minY, double maxX, double maxY)
        {
            // The bounds only grow, each cut widening them as needed.
            JobBounds = JobBounds is null
                ? new LaserJobBounds(minX, minY, maxX, maxY)
                : new LaserJobBounds(
                    Math.Min(JobBounds.MinX, minX),
                    Math.Min(JobBounds.MinY, minY),
                    Math.Max(JobBounds.MaxX, maxX),
                    Math.Max(JobBounds.MaxY, maxY));
        }

        private double Distance(LaserLanguageNumberArgument argument)
        {
            // The unit applies when the argument is evaluated; for example, 2 with units cm gives
            // 20 mm.
            return Evaluate(argument.Expression) * unitScale;
        }

        private double PositiveDistance(LaserLanguageCommand command, LaserLanguageNumberArgument argument, string name)
        {
            var distance = Distance(argument);
            // Written negated so that NaN is rejected too.
            if (!(distance > 0))
            {
                throw Error(command, $"{name} must be greater than 0.");
            }

            return distance;
        }

        private bool IsTrue(LaserLanguageComparisonCondition condition)
        {
            var left = Evaluate(condition.Left);
            var right = Evaluate(condition.Right);
            // Any operator other than the first five compares as >=.
            return condition.Operator switch
            {
                "==" => left == right,
                "!=" => left != right,
                "<" => left < right,
                "<=" => left <= right,
                ">" => left > right,
                _ => left >= right
            };
        }

        private double Evaluate(LaserLanguageNumberExpression expression)
        {
            switch (expression)
            {
                case LaserLanguageLiteralExpression literal:
                    return literal.Value;
                case LaserLanguageConstantExpression name:
                    return ReadName(name);
                case LaserLanguageUnaryExpression unary:
                    var operand = Evaluate(unary.Operand);
                    // A unary operator other than minus leaves the value unchanged.
                    return unary.Operator == "-" ? -operand : operand;
                case LaserLanguageStateExpression state:
                    return ReadState(state);
                case LaserLanguageFunctionExpression function:
                    return CallFunction(function);
                default:
                    // Any expression not matched above is taken as binary.
                    var binary = (LaserLanguageBinaryExpression)expression;
                    var left = Evaluate(binary.Left);
                    var right = Evaluate(binary.Right);
                    // Division by exactly zero is a script error here rather than giving infinity.
                    if (binary.Operator == "/" && right == 0)
                    {
                        throw Error(binary, "Division by zero.");
                    }

                    return binary.Operator switch
                    {
                        "+" => left + right,
                        "-" => left - right,
                        "*" => left * right,
                        _ => left / right
                    };
            }
        }

        private double ReadName(LaserLanguageConstantExpression name)
        {
            // Variables are looked up before constants.
            if (FindVariableScope(name.Name) is { } scope)
            {
                return scope[name.Name];
            }

            return constants.TryGetValue(name.Name, out var constant)
                ? constant
                : throw Error(name, $"Unknown name '{name.Name}'.");
        }

        private double ReadState(LaserLanguageStateExpression state)
        {
            // x and y read back in the current unit; for example, at 25.4 mm with units in, x
            // reads 1.
            return state.PropertyName.ToLowerInvariant() switch
            {
                "x" => x / unitScale,
                "y" => y / unitScale,
                "heading" => heading,
                "laser" => laserOn ? 1 : 0,
                "power" => powerPercent,
                "speed" => cutFeedRate / 60,
                "travelspeed" => travelFeedRate / 60,
                _ => throw Error(state, $"Unknown state property '{state.PropertyName}'.")
            };
        }

        /// <summary>
        /// A user function is tried first, then the built-ins; the trigonometry takes degrees.
        /// </summary>
        private double CallFunction(LaserLanguageFunctionExpression call)
        {
            if (functions.TryGetValue(call.Name, out var function))
            {
                // A user function evaluates its arguments in the caller's scope before Call
                // switches to its own.
                var arguments = call.Arguments.Select(Evaluate).ToList();
                var result = 0.0;
                // The lambda sets result inside Call, after the function's parameters are in
                // scope.
                Call(call.Line, call.Column, function.Name, function.Parameters, arguments, () => result = Evaluate(function.Body.Expression));
                return result;
            }

            (int ArgumentCount, Func<double[], double> Compute) builtIn = call.Name.ToLowerInvariant() switch
            {
                "sin" => (1, values => Math.Sin(ToRadians(values[0]))),
                "cos" => (1, values => Math.Cos(ToRadians(values[0]))),
                "tan" => (1, values => Math.Tan(ToRadians(values[0]))),
                "sqrt" => (1, values => Math.Sqrt(values[0])),
                "abs" => (1, values => Math.Abs(values[0])),
                "round" => (1, values => Math.Round(values[0], MidpointRounding.AwayFromZero)),
                "min" => (2, values => Math.Min(values[0], values[1])),
                "max" => (2, values => Math.Max(values[0], values[1])),
                _ => throw Error(call, $"Unknown function '{call.Name}'.")
            };

            // A built-in checks its argument count before evaluating the arguments, so a wrong
            // count is reported even if an argument would fail.
            CheckArgumentCount(call.Line, call.Column, call.Name, builtIn.ArgumentCount, call.Arguments.Count);
            return builtIn.Compute(call.Arguments.Select(Evaluate).ToArray());
        }

        private static void CheckArgumentCount(int line, int column, string name, int expected, int actual)
        {
            if (actual != expected)
            {
                throw new ScriptRunException(line, column, $"'{name}' expects {expected} argument(s) but got {actual}.");
            }
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }

        private static ScriptRunException Error(LaserLanguageCommand command, string message)
        {
            return new ScriptRunException(command.Line, command.Column, message);
        }

        private static ScriptRunException Error(LaserLanguageNumberExpression expression, string message)
        {
            return new ScriptRunException(expression.Line, expression.Column, message);
        }
    }

    /// <summary>
    /// Carries the source position, so Run can turn the error into a diagnostic.
    /// </summary>
    private sealed class ScriptRunException(int line, int column, string message) : Exception(message)
    {
        public int Line { get; } = line;

        public int Column { get; } = column;
    }
}
