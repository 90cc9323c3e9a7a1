/*
 * Translates a GScript source file into G-code and an SVG preview from the command line, and
 * decides whether a launch should open the editor instead. Run hands the arguments to TryParse,
 * which fills a private options record. It then compiles the source, writes the G-code, builds a
 * preview and exports it as SVG, stopping at the first failure with exit code one. TryParse reads
 * option values through ReadValue, which moves the loop index they share. Errors, diagnostics and
 * usage text go to whichever writer the caller passes in.
 */
using System.IO;
using System.Text;

using GScriptStudio.Language;

namespace GScriptStudio;

/// <summary>
/// Provides the command-line path for batch G-code and SVG preview generation without showing the WPF UI.
/// </summary>
public static class CommandLineRunner
{
    /// <summary>
    /// Determines whether the process was invoked as a normal editor launch with a single associated script path.
    /// </summary>
    /// <param name="args">Command-line values received from Windows.</param>
    /// <param name="sourcePath">Receives the opened script path when the launch is an editor file association.</param>
    /// <returns>True when the process should open the WPF editor window; otherwise false.</returns>
    public static bool TryGetEditorSourcePath(string[] args, out string sourcePath)
    {
        sourcePath = string.Empty;
        // A lone argument starting with '-' or '/' counts as a switch, so "-h" takes the
        // command-line path rather than being opened as a file. Zero arguments, or two or more,
        // also return false.
        if (args.Length != 1 || IsSwitch(args[0]))
        {
            return false;
        }

        sourcePath = args[0];
        return true;
    }

    /// <summary>
    /// Executes the command-line translation workflow.
    /// </summary>
    /// <param name="args">Command-line values entered after the executable name.</param>
    /// <param name="stdout">Standard output writer used for progress and help text.</param>
    /// <param name="stderr">Standard error writer used for validation failures and diagnostics.</param>
    /// <returns>Zero when output files were produced successfully; otherwise one.</returns>
    public static int Run(string[] args, TextWriter stdout, TextWriter stderr)
    {
        // A parse failure prints the error and then the usage text to stderr, and returns 1 before
        // any file is touched.
        if (!TryParse(args, out CommandLineOptions options, out string error))
        {
            stderr.WriteLine(error);
            WriteUsage(stderr);
            return 1;
        }

        if (options.ShowHelp)
        {
            WriteUsage(stdout);
            return 0;
        }

        try
        {
            // The existence check is inside the try. Any exception from reading, compiling,
            // previewing or writing is reported as a single "TypeName: message" line with exit
            // code 1.
            if (!File.Exists(options.InputPath))
            {
                stderr.WriteLine($"Input file not found: {options.InputPath}");
                return 1;
            }

            string source = File.ReadAllText(options.InputPath);
            LaserLanguageCompiler compiler = new();
            // One compiler instance handles both Compile and Preview over the same source text.
            LaserLanguageCompilationResult compilation = compiler.Compile(source);
            if (!compilation.IsSuccess)
            {
                WriteDiagnostics(stderr, compilation.Diagnostics);
                return 1;
            }

            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(options.OutputPath, compilation.GCode, new UTF8Encoding(false));
            stdout.WriteLine($"Wrote G-code to {Path.GetFullPath(options.OutputPath)}");

            // The G-code is already on disk here, so a preview failure returns 1 but leaves the
            // output file written.
            LaserLanguagePreviewResult preview = compiler.Preview(source, includeCut: true);
            if (!preview.IsSuccess)
            {
                WriteDiagnostics(stderr, preview.Diagnostics);
                return 1;
            }

            // The machine profile is fixed. The SVG title is the input file name without its
            // extension, so "parts/box.gcs" gives "box".
            string svg = LaserLanguageSvgExporter.Export(
                preview,
                MachineProfile.XToolD1Pro,
                Path.GetFileNameWithoutExtension(options.InputPath),
                options.ShowDashedLines);
            File.WriteAllText(options.PreviewPath, svg, new UTF8Encoding(false));
            stdout.WriteLine($"Wrote preview SVG to {Path.GetFullPath(options.PreviewPath)}");
            return 0;
        }
        catch (Exception ex)
        {
            stderr.WriteLine($"{ex.GetType().Name}: {ex.Message}");
            return 1;
        }
    }

    private static bool TryParse(string[] args, out CommandLineOptions options, out string error)
    {
        // Both out values are set first so they are assigned on every return path, including early
        // failures.
        options = CommandLineOptions.Empty;
        error = string.Empty;

        if (args.Length == 0)
        {
            error = "No command-line options were supplied.";
            return false;
        }

        string? inputPath = null;
        string? outputPath = null;
        string? previewPath = null;
        bool showDashedLines = false;
        bool showHelp = false;

        for (int index = 0; index < args.Length; index++)
        {
            string arg = args[index];
            // Matching is exact and case-sensitive, so "--Input" falls to the unknown-argument
            // error. Arguments are read left to right, and a repeated option overwrites the
            // earlier value.
            switch (arg)
            {
                case "--help":
                case "-h":
                case "/?":
                    showHelp = true;
                    break;
                case "--input":
                case "-i":
                    // ReadValue moves index onto the value so the loop skips it. The value is
                    // never checked for being a switch, so "-i -o" makes "-o" the input path.
                    inputPath = ReadValue(args, ref index, arg, out error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        return false;
                    }
                    break;
                case "--output":
                case "-o":
                    outputPath = ReadValue(args, ref index, arg, out error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        return false;
                    }
                    break;
                case "--preview":
                case "-p":
                    previewPath = ReadValue(args, ref index, arg, out error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        return false;
                    }
                    break;
                case "--show-dashed-lines":
                    showDashedLines = true;
                    break;
                default:
                    error = $"Unknown argument '{arg}'.";
                    return false;
            }
        }

        // Help overrides a missing input, but only once the whole list has parsed. An unknown
        // argument after "-h" still fails.
        if (showHelp)
        {
            options = new CommandLineOptions(string.Empty, string.Empty, string.Empty, false, true);
            return true;
        }

        if (string.IsNullOrWhiteSpace(inputPath))
        {
            error = "Missing required --input path.";
            return false;
        }

        // Outputs default to the input path with a new extension: "C:\jobs\sign.gcs" gives
        // "C:\jobs\sign.gcode" and "C:\jobs\sign.svg". A whitespace-only value counts as absent.
        outputPath = string.IsNullOrWhiteSpace(outputPath)
            ? Path.ChangeExtension(inputPath, ".gcode")
            : outputPath;
        previewPath = string.IsNullOrWhiteSpace(previewPath)
            ? Path.ChangeExtension(inputPath, ".svg")
            : previewPath;

        options = new CommandLineOptions(inputPath, outputPath, previewPath, showDashedLines, false);
        return true;
    }

    private static bool IsSwitch(string arg)
    {
        // An empty string is not a switch, because the length check runs before the first
        // character is read.
        return arg.Length > 0 && (arg[0] == '-' || arg[0] == '/');
    }

    private static string ReadValue(string[] args, ref int index, string optionName, out string error)
    {
        error = string.Empty;
        // With args ["-i"], index is 0 and 0 + 1 >= 1, so the option has no value and an error is
        // returned.
        if (index + 1 >= args.Length)
        {
            error = $"Missing value for '{optionName}'.";
            return string.Empty;
        }

        index++;
        return args[index];
    }

    private static void WriteDiagnostics(TextWriter writer, IReadOnlyList<LaserLanguageDiagnostic> diagnostics)
    {
        // The header line is written even when the diagnostics list is empty.
        writer.WriteLine("Compilation failed.");
        foreach (LaserLanguageDiagnostic diagnostic in diagnostics)
        {
            writer.WriteLine(diagnostic.ToString());
        }
    }

    private static void WriteUsage(TextWriter writer)
    {
        writer.WriteLine("Usage:");
        writer.WriteLine("  GScriptStudio --input <script.gcs> [--output <output.gcode>] [--preview <preview.svg>] [--show-dashed-lines]");
        writer.WriteLine();
        writer.WriteLine("Options:");
        writer.WriteLine("  --input, -i    Input GScript source file.");
        writer.WriteLine("  --output, -o   Output G-code file. Defaults to the input path with a .gcode extension.");
        writer.WriteLine("  --preview, -p  Preview SVG file. Defaults to the input path with a .svg extension.");
        writer.WriteLine("  --show-dashed-lines  Include dashed travel lines in the preview SVG. Defaults to hidden.");
        writer.WriteLine("  --help, -h     Show this help text.");
    }

    private sealed record CommandLineOptions(
        string InputPath,
        string OutputPath,
        string PreviewPath,
        bool ShowDashedLines,
        bool ShowHelp)
    {
        /// <summary>
        /// Empty is the value callers receive from a failed parse, since it is set before any
        /// checks.
        /// </summary>
        public static CommandLineOptions Empty { get; } = new(string.Empty, string.Empty, string.Empty, false, false);
    }
}
