/*
 * Tests the script compiler through Compile, which returns G-code and diagnostics, and through
 * Preview, which returns path segments, the final head pose and the bounds of the cut. The
 * command-line runner and the SVG exporter are checked as well. The Body and Preview helpers
 * assert success first, so a failing script shows its diagnostics; Body also drops the fixed
 * header and the closing M5, so cases compare only the lines that set power and move. Distances
 * are in millimetres, heading 0 points along +X and turns go counterclockwise.
 */
using System.Text;
using GScriptStudio.Language;

namespace GScriptStudio.Tests;

public class LaserLanguageCompilerTests
{
    private static readonly LaserLanguageCompiler Compiler = new();

    [Fact]
    public void CommandLineRunWritesGCodeAndSvgBesideTheScript()
    {
        // The runner writes job.gcode and job.svg beside the script, named after it.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var script = Path.Combine(folder, "job.gcs");
        File.WriteAllText(script, "power 50\nlaser on\nrectangle 20 10\n");
        var stdout = new StringWriter();

        Assert.Equal(0, CommandLineRunner.Run(["--input", script], stdout, new StringWriter()));
        Assert.Contains("G1 X20 Y10", File.ReadAllText(Path.Combine(folder, "job.gcode")));
        var svg = File.ReadAllText(Path.Combine(folder, "job.svg"));
        Assert.Contains("width=\"20mm\" height=\"10mm\"", svg);
        // The rectangle's four sides give four line elements.
        Assert.Equal(4, svg.Split("<line").Length - 1);

        File.WriteAllText(script, "move 1\n  engrave 5\n");
        var stderr = new StringWriter();
        // A failed compile returns 1 and prints a heading plus each diagnostic; column 3 points at
        // "engrave" after its two spaces of indent.
        Assert.Equal(1, CommandLineRunner.Run(["--input", script], stdout, stderr));
        Assert.Equal(["Compilation failed.", "Line 2, column 3: Unknown command 'engrave'."], stderr.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void DiagnosticTextOfTheCompilerNavigatesToItsPosition()
    {
        var diagnostic = Assert.Single(Compiler.Compile("move 1\nmove 2 / (1 - 1)").Diagnostics);

        Assert.True(DiagnosticNavigation.TryParsePosition(diagnostic.ToString(), out var position));
        Assert.Equal(new DiagnosticTextPosition(2, 8), position);
    }

    [Fact]
    public void MoveTurnAndHeadingSteerTheHead()
    {
        var source = "power 100\nlaser on\nmove 10\nturn 90\nmove 5\nheading 180\nmove 4";

        // Power 100 writes S1000, so percent is scaled by 10; turn 90 sends the next move along +Y
        // and heading 180 moves back from X10 to X6; F appears only on the first cut.
        Assert.Equal(["M4 S1000", "G1 X10 Y0 F1000", "G1 X10 Y5", "G1 X6 Y5"], Body(source));
        Assert.Equal(new LaserHeadPose(6, 5, 180, true), Round(Preview(source).HeadPose));
    }

    [Fact]
    public void GotoCutsWhileRapidAndHomeTravel()
    {
        // goto cuts while the laser is on, rapid always travels, and home returns to 0,0 and
        // resets the earlier turn 45 to heading 0.
        var preview = Preview("laser on\ngoto 10 0\nrapid 10 10\ngoto 0 10\nturn 45\nhome");

        Assert.Equal(
            [
                new LaserPathSegment(0, 0, 10, 0, LaserPathSegmentKind.Laser),
                new LaserPathSegment(10, 0, 10, 10, LaserPathSegmentKind.Travel),
                new LaserPathSegment(10, 10, 0, 10, LaserPathSegmentKind.Laser),
                new LaserPathSegment(0, 10, 0, 0, LaserPathSegmentKind.Travel)
            ],
            preview.Segments);
        Assert.Equal(0, preview.HeadPose.HeadingDegrees);
    }

    [Fact]
    public void RectangleAndPolygonCloseAtTheStartWithTheHeadingKept()
    {
        // The rectangle runs counterclockwise and ends back at 0,0.
        Assert.Equal(["M4 S0", "G1 X20 Y0 F1000", "G1 X20 Y10", "G1 X0 Y10", "G1 X0 Y0"], Body("laser on\nrectangle 20 10"));

        // Each polygon side becomes one segment, and the pose ends at the start with heading 30
        // kept.
        var polygon = Preview("turn 30\nlaser on\npolygon 6 10");
        Assert.Equal(6, polygon.Segments.Count);
        Assert.Equal(new LaserHeadPose(0, 0, 30, true), Round(polygon.HeadPose));
        Assert.Equal(20, polygon.JobBounds!.Height, 6);
    }

    [Fact]
    public void CircleIsTwoClockwiseArcsInGCodeAndSegmentsInThePreview()
    {
        var source = "laser on\ncircle 10";

        // The centre is 10 to the right of heading 0, so the job spans (-10,-20)-(10,0) and is
        // offset by (10, 20).
        Assert.Equal(["G0 X10 Y20 F3000", "M4 S0", "G2 X10 Y0 I0 J-10 F1000", "G2 X10 Y20 I0 J10"], Body(source)[..4]);
        var preview = Preview(source);
        Assert.Equal(new LaserJobBounds(-10, -20, 10, 0), preview.JobBounds);
        // 72 segments make 5 degrees each; every endpoint must lie 10 from the centre (0,-10) in
        // coordinates before the offset.
        Assert.Equal(72, preview.Segments.Count);
        Assert.All(preview.Segments, segment => Assert.Equal(10, Math.Sqrt(segment.EndX * segment.EndX + (segment.EndY + 10) * (segment.EndY + 10)), 6));
        // The first segment goes right and down, so the preview also runs clockwise.
        Assert.True(preview.Segments[0].EndX > 0 && preview.Segments[0].EndY < 0);
        // With the laser off there is no cut, so no offset applies and the arcs use the travel
        // feed F3000.
        Assert.Equal(["G2 X0 Y-20 I0 J-10 F3000", "G2 X0 Y0 I0 J10"], Body("circle 10"));
    }

    [Fact]
    public void EllipseIsStraightMovesAlongAndAcrossTheHeading()
    {
        // Facing +Y, the centre lies 5 to the right on +X and the half axis of 20 runs along Y,
        // giving bounds X 0..10 and Y -20..20.
        var source = "heading 90\nlaser on\nellipse 20 5";

        var preview = Preview(source);
        Assert.Equal(72, preview.Segments.Count);
        Assert.Equal(new LaserJobBounds(0, -20, 10, 20), Round(preview.JobBounds!));
        Assert.DoesNotContain(Body(source), line => line.StartsWith("G2"));
        // The last move closes at the start, shifted by the (0,20) offset.
        Assert.Equal("G1 X0 Y20", Body(source)[^1]);
    }

    [Fact]
    public void SpeedPowerAndLaserStateSetTheCutAndTravel()
    {
        // Speeds are mm/s written as mm/min (10 gives F600, 100 gives F6000); a power change emits
        // a new M4, and laser off turns the next move into G0.
        Assert.Equal(
            ["M4 S250", "G1 X10 Y0 F600", "M4 S500", "M5", "G0 X15 Y0 F6000"],
            Body("speed 10\ntravelspeed 100\npower 25\nlaser on\nmove 10\npower 50\nlaser off\nmove 5"));
    }

    [Fact]
    public void UnitsScaleDistancesAndStateReadsInThem()
    {
        // Centimetres make move 1 into 10 mm and inches into 25.4 mm; state reads in the current
        // unit, so swapping x and y lands at X25.4 Y10.
        Assert.Equal(
            ["M4 S0", "G1 X10 Y0 F1000", "G1 X10 Y25.4", "G1 X25.4 Y10"],
            Body("units CM\nlaser on\nmove 1\nunits in\nturn 90\nmove 1\ngoto state(\"y\") state(\"x\")"));
    }

    [Fact]
    public void RepeatAndIfChooseWhatRuns()
    {
        // Three sides of a triangle give three segments; repeat 0 runs nothing.
        Assert.Equal(3, Preview("laser on\nrepeat 3 {\n  move 1\n  turn 120\n}\nrepeat 0 { move 5 }").Segments.Count);

        foreach (var (comparison, expectedX) in new[] { ("==", 2), ("!=", 1), ("<", 1), ("<=", 1), (">", 2), (">=", 2) })
        {
            // 1 compared to 2: a true condition moves 1 and a false one runs else and moves 2.
            Assert.Equal(expectedX, Preview($"if 1 {comparison} 2 {{ move 1 }}\nelse\n{{\n  move 2\n}}").HeadPose.X);
        }

        Assert.Equal(0, Preview("if 2 <= 1 { move 1 }").HeadPose.X);
    }

    [Fact]
    public void ConstLetAndAssignmentHoldValues()
    {
        // size 4 doubled is 8, plus 1 gives 9.
        Assert.Equal(9, Preview("const size 4\nlet a = size * 2\na = a + 1\nmove a").HeadPose.X);
    }

    [Fact]
    public void ProcedureAndFunctionRunInTheirOwnScopeFromAnyPlace()
    {
        // Both are used before they are declared; the parameter side hides the outer side, the
        // square returns to 0,0, and half(1 + 7) moves 4.
        var source = "let side = 1\nsquare 5\nmove half(side + 7)\nproc square side {\n  repeat 4 {\n    move side\n    turn 90\n  }\n  let inner = side\n}\nfunc half v = v / 2";

        var preview = Preview(source);
        Assert.Equal(5, Preview("laser on\n" + source).Segments.Count);
        Assert.Equal(4, preview.HeadPose.X, 6);
        // inner exists only inside the procedure body.
        Assert.Contains("Unknown name 'inner'", Compiler.Compile(source + "\nmove inner").Diagnostics[0].Message);
    }

    [Fact]
    public void StateReadsTheCurrentValues()
    {
        // 12 + 40 + 30 + 1 + 90 = 173: power reads in percent, laser on reads as 1, and heading 90
        // moves along Y.
        Assert.Equal(173, Preview("speed 12\ntravelspeed 40\npower 30\nlaser on\nheading 90\nmove state(\"speed\") + state(\"travelspeed\") + state(\"power\") + state(\"laser\") + state(\"heading\")").HeadPose.Y, 6);
    }

    [Fact]
    public void ExitEndsTheRunFromAnyDepthAndKeepsTheFooter()
    {
        var source = "laser on\nmove 1\nstop\nmove 50\nproc stop {\n  repeat 3 {\n    move 2\n    exit\n  }\n}";

        // exit inside the repeat inside the procedure ends the whole run at X3, so "move 50" never
        // runs while Body still finds the closing M5.
        Assert.Equal(["M4 S0", "G1 X3 Y0 F1000"], Body(source));
    }

    [Fact]
    public void RunTimeErrorsEndTheRunAtTheirPosition()
    {
        // A name or call error points at its token (column 10 for "nope"); a statement error
        // points at column 1; recursion stops once calls nest deeper than 100.
        var cases = new (string Source, int Line, int Column, string Message)[]
        {
            ("move 1\nmove 2 * nope", 2, 10, "Unknown name 'nope'."),
            ("units ft", 1, 1, "Unknown unit 'ft'."),
            ("laser dim", 1, 1, "Unknown laser state 'dim'."),
            ("move state(\"z\")", 1, 6, "Unknown state property 'z'."),
            ("move 1 + spin(1)", 1, 10, "Unknown function 'spin'."),
            ("move min(1)", 1, 6, "'min' expects 2 argument(s) but got 1."),
            ("jump 1 2\nproc jump a { }", 1, 1, "'jump' expects 1 argument(s) but got 2."),
            ("power 100.5", 1, 1, "Power must be between 0 and 100 percent."),
            ("speed 401", 1, 1, "Speed must be greater than 0 and at most 400 mm/s."),
            ("travelspeed 0", 1, 1, "Travel speed must be greater than 0 and at most 400 mm/s."),
            ("polygon 4.5 10", 1, 1, "Polygon sides must be a whole number of at least 3."),
            ("repeat 2.5 { }", 1, 1, "Repeat count must be a whole number of at least 0."),
            ("move 1 / (2 - 2)", 1, 8, "Division by zero."),
            ("const c 1\nc = 2", 2, 1, "Cannot assign constant 'c'."),
            ("const c 1\nconst c 2", 2, 1, "Constant 'c' is already declared."),
            ("down 0\nproc down n {\n  down n + 1\n}", 3, 3, "Calls are nested deeper than 100."),
            ("move deep(0)\nfunc deep n = deep(n + 1)", 2, 15, "Calls are nested deeper than 100."),
            ("circle 0", 1, 1, "Circle radius must be greater than 0.")
        };

        foreach (var (source, line, column, message) in cases)
        {
            var result = Compiler.Compile(source);
            Assert.Equal(string.Empty, result.GCode);
            Assert.Equal(new LaserLanguageDiagnostic(line, column, message), Assert.Single(result.Diagnostics));
        }

        // Preview keeps what ran before the error: the first move to X5 and its one segment.
        var preview = Compiler.Preview("laser on\nmove 5\nmove 1 / 0\nmove 5", includeCut: true);
        Assert.Single(preview.Diagnostics);
        Assert.Equal(5, preview.HeadPose.X);
        Assert.Single(preview.Segments);
    }

    [Fact]
    public void JobIsOffsetToItsLowerLeftCornerAndNoCutHasNoBounds()
    {
        // The cut's lower-left corner (-20,-10) is shifted to 0,0, so the starting point is first
        // reached at X20 Y10.
        Assert.Equal(["G0 X20 Y10 F3000", "G0 X0 Y0", "M4 S0", "G1 X10 Y0 F1000"], Body("rapid -20 -10\nlaser on\nrectangle 10 5")[..4]);

        var travelOnly = Preview("move 10\nturn 90\nmove 10");
        Assert.Null(travelOnly.JobBounds);
        // Without bounds, the SVG takes the machine profile's 430 by 400 mm.
        Assert.Contains("width=\"430mm\" height=\"400mm\"", LaserLanguageSvgExporter.Export(travelOnly, MachineProfile.XToolD1Pro, "empty", showDashedLines: true));
        // Without optimizing, each line repeats its feed.
        Assert.Equal(["G0 X10 Y0 F3000", "G0 X10 Y10 F3000"], Body("move 10\nturn 90\nmove 10", optimize: false));
    }

    [Fact]
    public void OptimizeMergesCollinearCutsAndWritesSAndFOnce()
    {
        var source = "speed 10\npower 50\nlaser on\nmove 5\nmove 5\nturn 90\nmove 5";

        Assert.Equal(["M4 S500", "G1 X10 Y0 F600", "G1 X10 Y5"], Body(source));
        // Unoptimized output keeps both collinear moves and writes S and F on every line.
        Assert.Equal(["M4 S500", "G1 X5 Y0 S500 F600", "G1 X10 Y0 S500 F600", "G1 X10 Y5 S500 F600"], Body(source, optimize: false));
    }

    /// <summary>
    /// The G-code lines after the four header lines, without the footer's M5.
    /// </summary>
    private static string[] Body(string source, bool optimize = true)
    {
        // Asserting success first shows the diagnostics when a script fails.
        var result = Compiler.Compile(source, optimize);
        Assert.True(result.IsSuccess, string.Join(Environment.NewLine, result.Diagnostics));
        var lines = result.GCode.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // The four header lines are fixed and are checked here once for every case.
        Assert.Equal(["; Generated by GScript Studio", "G21", "G90", "M5"], lines[..4]);
        Assert.Equal("M5", lines[^1]);
        return lines[4..^1];
    }

    private static LaserLanguagePreviewResult Preview(string source)
    {
        var preview = Compiler.Preview(source, includeCut: true);
        Assert.True(preview.IsSuccess, string.Join(Environment.NewLine, preview.Diagnostics));
        return preview;
    }

    private static LaserHeadPose Round(LaserHeadPose pose)
    {
        // Rounding to 6 places removes trigonometric error such as a cosine near zero; adding 0
        // turns a negative zero into positive zero.
        return pose with { X = Math.Round(pose.X, 6) + 0, Y = Math.Round(pose.Y, 6) + 0 };
    }

    private static LaserJobBounds Round(LaserJobBounds bounds)
    {
        return new LaserJobBounds(Math.Round(bounds.MinX, 6) + 0, Math.Round(bounds.MinY, 6) + 0, Math.Round(bounds.MaxX, 6) + 0, Math.Round(bounds.MaxY, 6) + 0);
    }
}
