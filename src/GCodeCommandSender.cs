/*
 * Drives a serial-connected G-code controller. It builds command lists for a single X move, a
 * compiled program and a rectangle around the job bounds, then sends them one line at a time,
 * waiting after each line for an "ok" or "error" reply and writing a text transcript.
 * MoveRelativeX runs its own send loop that polls status after the move. StreamCommands serves
 * both the program job and the frame job: it reports progress and obeys a GCodeStreamControl,
 * whose flags steer the loop and whose real-time writes reach the same port under a lock between
 * Attach and Detach. Every job opens a fresh port from CreatePort and reads a status report before
 * and after its commands.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace GScriptStudio;

public static class GCodeCommandSender
{
    /// <summary>
    /// Feed rates are in mm/min, the unit MoveRelativeX prints. DefaultFeedRate is the default for
    /// the X move and jog helpers, and DefaultFrameFeedRate is the default for the frame rectangle.
    /// </summary>
    public const int DefaultFeedRate = 1000;
    public const int DefaultFrameFeedRate = 4000;
    public const int MaxFeedRate = 24000;

    /// <summary>
    /// Sends the fixed sequence from BuildRelativeMoveXCommands and returns the transcript. Unlike
    /// StreamCommands, it does not stop on an error reply, so every command in the list is sent.
    /// </summary>
    public static string MoveRelativeX(
        DeviceConnectionSettings settings,
        double distanceMillimeters = 50,
        int feedRate = DefaultFeedRate)
    {
        // The using declaration closes and disposes the port when the method returns or throws.
        using var port = CreatePort(settings);

        port.Open();
        // The 1.5 s wait comes before DiscardInBuffer, so anything the controller sent right after
        // the port opened is dropped and is not read as the reply to the first status query.
        Thread.Sleep(1500);
        port.DiscardInBuffer();

        var output = new StringBuilder();
        output.AppendLine($"Moving X by {distanceMillimeters.ToString("0.###", CultureInfo.InvariantCulture)} mm at {feedRate} mm/min on {settings.ComPort} at {settings.BaudRate} baud.");
        output.AppendLine();
        output.AppendLine("Initial status:");
        output.AppendLine(ReadStatus(port));
        output.AppendLine();

        foreach (var command in BuildRelativeMoveXCommands(distanceMillimeters, feedRate))
        {
            var response = SendCommand(port, command);
            output.AppendLine($"> {command}");
            output.AppendLine(string.IsNullOrWhiteSpace(response) ? "(no response)" : response.Trim());

            // Move lines get an extra wait: status is polled for up to 8 s until a report contains
            // Idle, and every polled report goes under "Move status:". With
            // BuildRelativeMoveXCommands this happens once, for the G1 line.
            if (command.StartsWith("$J=", StringComparison.OrdinalIgnoreCase)
                || command.StartsWith("G1 ", StringComparison.OrdinalIgnoreCase))
            {
                output.AppendLine("Move status:");
                output.AppendLine(WaitForIdle(port, TimeSpan.FromSeconds(8)));
            }
        }

        output.AppendLine();
        output.AppendLine("Final status:");
        output.AppendLine(ReadStatus(port));

        return output.ToString();
    }

    /// <summary>
    /// Returns 13 commands. The first seven match BuildStreamSetupCommands. G21 and G91 make the G1
    /// line move by the distance in millimetres rather than to it, and G90 restores absolute mode
    /// before the closing M5 and M9 lines. With distance 50 and feed 1000, the move line is "G1 X50
    /// S0 F1000".
    /// </summary>
    public static IReadOnlyList<string> BuildRelativeMoveXCommands(
        double distanceMillimeters,
        int feedRate = DefaultFeedRate)
    {
        return
        [
            "M9 S0 N0",
            "M101",
            "M5",
            "M17 S1",
            "M106 S0",
            "M3 S0",
            "G0 F3000",
            "G21",
            "G91",
            BuildFeedMoveXCommand(distanceMillimeters, feedRate),
            "G90",
            "M5",
            "M9 S0 N0"
        ];
    }

    /// <summary>
    /// The order matters. G92 X0 Y0 makes the head's current position the program origin, and the
    /// cleanup's G92.1 clears it again. N usable program lines give N + 11 commands, and an empty
    /// program still sends the 11 surrounding commands.
    /// </summary>
    public static IReadOnlyList<string> BuildCompiledProgramStreamCommands(string gCode)
    {
        var commands = BuildStreamSetupCommands().ToList();
        commands.Add("G92 X0 Y0");
        commands.AddRange(ReadProgramCommands(gCode));
        commands.AddRange(BuildStreamCleanupCommands());
        return commands;
    }

    /// <summary>
    /// Traces the bounds as a rectangle from where the head sits, which G92 X0 Y0 makes the origin:
    /// (w,0), (w,h), (0,h), then back to (0,0), all at S0. For 120 x 80 at 4000, the second move is
    /// "G1 X120 Y80 S0 F4000". The list always has 20 entries: 7 setup, 6 mode and origin lines, 4
    /// moves and 3 cleanup.
    /// </summary>
    public static IReadOnlyList<string> BuildFrameJobCommands(
        double widthMillimeters,
        double heightMillimeters,
        int feedRate = DefaultFrameFeedRate)
    {
        var commands = BuildStreamSetupCommands().ToList();
        commands.Add("G21");
        commands.Add("G90");
        commands.Add("G92 X0 Y0");
        commands.Add("M5");
        commands.Add("M3 S0");
        commands.Add("G0 X0 Y0");
        commands.Add(FormatFrameMove(widthMillimeters, 0, feedRate));
        commands.Add(FormatFrameMove(widthMillimeters, heightMillimeters, feedRate));
        commands.Add(FormatFrameMove(0, heightMillimeters, feedRate));
        commands.Add(FormatFrameMove(0, 0, feedRate));
        commands.AddRange(BuildStreamCleanupCommands());
        return commands;
    }

    /// <summary>
    /// With no control and an uncancellable token, the stream cannot be paused, aborted or
    /// cancelled, and it skips the machine monitor. It returns right after the last command and the
    /// final status.
    /// </summary>
    public static string StreamCompiledProgram(
        DeviceConnectionSettings settings,
        string gCode)
    {
        return StreamCompiledProgram(
            settings,
            gCode,
            progress: null,
            streamControl: null,
            CancellationToken.None);
    }

    public static string StreamCompiledProgram(
        DeviceConnectionSettings settings,
        string gCode,
        IProgress<GCodeStreamProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Without a GCodeStreamControl, cancellation is the only way to stop early, and the token
        // is checked only between commands.
        return StreamCompiledProgram(settings, gCode, progress, streamControl: null, cancellationToken);
    }

    public static string StreamCompiledProgram(
        DeviceConnectionSettings settings,
        string gCode,
        IProgress<GCodeStreamProgress>? progress,
        GCodeStreamControl? streamControl,
        CancellationToken cancellationToken)
    {
        return StreamCommands(
            settings,
            $"Streaming compiled G-code to {settings.ComPort} at {settings.BaudRate} baud.",
            BuildCompiledProgramStreamCommands(gCode),
            progress,
            streamControl,
            cancellationToken);
    }

    public static string StreamFrameJob(
        DeviceConnectionSettings settings,
        double widthMillimeters,
        double heightMillimeters,
        IProgress<GCodeStreamProgress>? progress,
        GCodeStreamControl? streamControl,
        CancellationToken cancellationToken)
    {
        // The frame uses DefaultFrameFeedRate, because no feed rate is passed on.
        return StreamCommands(
            settings,
            $"Framing {widthMillimeters.ToString("0.###", CultureInfo.InvariantCulture)} mm x {heightMillimeters.ToString("0.###", CultureInfo.InvariantCulture)} mm job bounds on {settings.ComPort} at {settings.BaudRate} baud.",
            BuildFrameJobCommands(widthMillimeters, heightMillimeters),
            progress,
            streamControl,
            cancellationToken);
    }

    /// <summary>
    /// Sends each command with SendCommand and ends in one of four ways: all commands sent, abort,
    /// cancellation, or an error reply. Cancellation and an error both send the cleanup commands.
    /// An abort sends only the byte that RequestAbort already wrote. Only a complete run with a
    /// control object enters the monitor phase.
    /// </summary>
    private static string StreamCommands(
        DeviceConnectionSettings settings,
        string transcriptHeader,
        IReadOnlyList<string> commands,
        IProgress<GCodeStreamProgress>? progress,
        GCodeStreamControl? streamControl,
        CancellationToken cancellationToken)
    {
        using var port = CreatePort(settings);

        port.Open();
        // Attaching right after Open lets the control's requests reach the controller. The finally
        // block detaches before the using declaration disposes the port, so the control stops
        // writing to it first.
        streamControl?.Attach(port);
        try
        {
            Thread.Sleep(1500);
            port.DiscardInBuffer();

            var output = new StringBuilder();
            output.AppendLine(transcriptHeader);
            output.AppendLine();
            output.AppendLine("Initial status:");
            output.AppendLine(ReadStatus(port));
            output.AppendLine();

            progress?.Report(new GCodeStreamProgress(
                SentCommands: 0,
                TotalCommands: commands.Count,
                CurrentCommand: "Opening stream."));

            // Set on abort, cancellation or an error, so the monitor phase is skipped for any run
            // that did not send every command.
            var stopped = false;
            for (var index = 0; index < commands.Count; index++)
            {
                // Checked before the pause wait, so an abort sent while the stream is running
                // stops the loop before the next command goes out.
                if (streamControl?.IsAbortRequested == true)
                {
                    output.AppendLine();
                    output.AppendLine("Streaming aborted by user.");
                    stopped = true;
                    break;
                }

                // Blocks here between commands while paused, until resume or cancellation. The index
                // is not advanced, so resume continues with the same command that had not yet been sent.
                while (streamControl?.IsPauseRequested == true && !cancellationToken.IsCancellationRequested)
                {
                    progress?.Report(new GCodeStreamProgress(
                        SentCommands: index,
                        TotalCommands: commands.Count,
                        CurrentCommand: "Paused.",
                        IsPaused: true));
                    // While paused, "!" is re-sent at most every 500 ms (see RequestPauseIfDue),
                    // every 100 ms check.
                    streamControl.RequestPauseIfDue();

                    if (streamControl.IsAbortRequested)
                    {
                        output.AppendLine();
                        output.AppendLine("Streaming aborted by user while paused.");
                        stopped = true;
                        break;
                    }

                    Thread.Sleep(100);
                }

                // The break inside the pause loop only leaves that inner loop, so the abort is
                // checked again here to leave the for loop. Its message was already written.
                if (streamControl?.IsAbortRequested == true)
                {
                    stopped = true;
                    break;
                }

                // Reached either when the token is cancelled while running or when cancellation
                // ended a pause wait. The command at index is not sent. Cleanup runs, and progress
                // is reported as paused to show the stream has halted.
                if (cancellationToken.IsCancellationRequested)
                {
                    output.AppendLine();
                    output.AppendLine("Streaming cancelled by user.");
                    output.AppendLine("Attempting stream cleanup:");
                    progress?.Report(new GCodeStreamProgress(
                        SentCommands: index,
                        TotalCommands: commands.Count,
                        CurrentCommand: "Cancelling stream.",
                        IsPaused: true));
                    RunStreamCleanup(port, output);
                    stopped = true;
                    break;
                }

                var command = commands[index];
                // Each command reports twice: once with index before sending and once with index +
                // 1 after its reply. A UI therefore shows 0 of N while the first command is in
                // flight.
                progress?.Report(new GCodeStreamProgress(
                    SentCommands: index,
                    TotalCommands: commands.Count,
                    CurrentCommand: command));
                var response = SendCommand(port, command);
                output.AppendLine($"> {command}");
                output.AppendLine(string.IsNullOrWhiteSpace(response) ? "(no response)" : response.Trim());
                progress?.Report(new GCodeStreamProgress(
                    SentCommands: index + 1,
                    TotalCommands: commands.Count,
                    CurrentCommand: command));

                // A line starting with "error" stops the stream after the failing command is
                // recorded, and SentCommands already counts that command.
                if (ResponseHasError(response))
                {
                    output.AppendLine();
                    output.AppendLine("Streaming stopped after controller error.");
                    output.AppendLine("Attempting stream cleanup:");
                    RunStreamCleanup(port, output);
                    stopped = true;
                    break;
                }
            }

            // Reads the port until a reply looks finished, the user aborts, or RequestClose is
            // called.
            if (!stopped && streamControl is not null)
            {
                progress?.Report(new GCodeStreamProgress(
                    SentCommands: commands.Count,
                    TotalCommands: commands.Count,
                    CurrentCommand: "Monitoring machine.",
                    IsMonitoring: true,
                    StatusMessage: "Commands sent. Monitoring machine status..."));
                output.AppendLine();
                output.AppendLine("Machine monitor:");
                // Status is requested through the control, not with port.Write, so the "?" goes
                // through the same lock as the pause and abort writes. It is sent at most every
                // 750 ms, while the port is read every 100 ms.
                var nextStatusQuery = DateTime.UtcNow;
                var machineDone = false;

                while (!streamControl.IsCloseRequested && !streamControl.IsAbortRequested && !machineDone)
                {
                    if (streamControl.IsPauseRequested)
                    {
                        streamControl.RequestPauseIfDue();
                    }

                    if (DateTime.UtcNow >= nextStatusQuery)
                    {
                        streamControl.RequestStatus();
                        nextStatusQuery = DateTime.UtcNow + TimeSpan.FromMilliseconds(750);
                    }

                    // ReadAvailableText does not wait, so an empty string only means nothing
                    // arrived since the last check. Raw replies are appended to the transcript
                    // unchanged.
                    var monitorResponse = ReadAvailableText(port);
                    if (!string.IsNullOrWhiteSpace(monitorResponse))
                    {
                        output.Append(monitorResponse);
                        if (IsMachineDoneResponse(monitorResponse))
                        {
                            machineDone = true;
                            progress?.Report(new GCodeStreamProgress(
                                SentCommands: commands.Count,
                                TotalCommands: commands.Count,
                                CurrentCommand: "Machine done.",
                                IsMonitoring: true,
                                IsMachineDone: true,
                                StatusMessage: "Machine done."));
                        }
                    }

                    Thread.Sleep(100);
                }

                if (streamControl.IsAbortRequested)
                {
                    output.AppendLine();
                    output.AppendLine("Streaming aborted by user after commands were sent.");
                }

                // After a done reply, the port stays open and the method does not return until
                // RequestClose; an abort does not end this wait. If the loop ended by close or
                // abort, this wait is skipped.
                while (machineDone && !streamControl.IsCloseRequested)
                {
                    Thread.Sleep(100);
                }
            }

            output.AppendLine();
            output.AppendLine("Final status:");
            output.AppendLine(ReadStatus(port));
            return output.ToString();
        }
        finally
        {
            streamControl?.Detach(port);
        }
    }

    /// <summary>
    /// Builds the port that the device jobs and the connection test open: 8 data bits, no parity,
    /// one stop bit, no handshake.
    /// </summary>
    internal static SerialPort CreatePort(DeviceConnectionSettings settings)
    {
        // Writes time out after 1000 ms. ReadTimeout is 250 ms, but the reads here use
        // ReadExisting, which does not wait.
        return new SerialPort(settings.ComPort, settings.BaudRate, Parity.None, dataBits: 8, StopBits.One)
        {
            Handshake = Handshake.None,
            NewLine = "\n",
            ReadTimeout = 250,
            WriteTimeout = 1000
        };
    }

    /// <summary>
    /// Sends the three cleanup commands and records each reply. Error replies are ignored here, so
    /// every cleanup command is attempted.
    /// </summary>
    private static void RunStreamCleanup(SerialPort port, StringBuilder output)
    {
        foreach (var cleanupCommand in BuildStreamCleanupCommands())
        {
            var cleanupResponse = SendCommand(port, cleanupCommand);
            output.AppendLine($"> {cleanupCommand}");
            output.AppendLine(string.IsNullOrWhiteSpace(cleanupResponse) ? "(no response)" : cleanupResponse.Trim());
        }
    }

    private static IReadOnlyList<string> BuildStreamCleanupCommands()
    {
        // G92.1 drops the origin set by G92 X0 Y0, followed by M5 and the same M9 line that opens
        // the setup.
        return ["G92.1", "M5", "M9 S0 N0"];
    }

    private static IReadOnlyList<string> BuildStreamSetupCommands()
    {
        // The seven opening lines shared by the stream jobs. BuildRelativeMoveXCommands repeats
        // the same seven inline.
        return
        [
            "M9 S0 N0",
            "M101",
            "M5",
            "M17 S1",
            "M106 S0",
            "M3 S0",
            "G0 F3000"
        ];
    }

    public static string BuildJogXCommand(double distanceMillimeters, int feedRate = DefaultFeedRate)
    {
        // The "0.###" format with the invariant culture gives a dot separator and at most three
        // decimals. Distance -12.3456 yields "$J=G91 G21 X-12.346 F1000", and 50 yields "X50".
        return $"$J=G91 G21 X{distanceMillimeters.ToString("0.###", CultureInfo.InvariantCulture)} F{feedRate}";
    }

    public static string BuildFeedMoveXCommand(double distanceMillimeters, int feedRate = DefaultFeedRate)
    {
        // An absolute or relative move depending on the current G90/G91 mode, with S0 so the move
        // runs at zero power.
        return $"G1 X{distanceMillimeters.ToString("0.###", CultureInfo.InvariantCulture)} S0 F{feedRate}";
    }

    private static string FormatFrameMove(double x, double y, int feedRate)
    {
        return $"G1 X{x.ToString("0.###", CultureInfo.InvariantCulture)} Y{y.ToString("0.###", CultureInfo.InvariantCulture)} S0 F{feedRate}";
    }

    /// <summary>
    /// Writes the line plus "\n", then polls ReadExisting every 50 ms for up to 3 s. It stops once
    /// a received line is exactly "ok" or starts with "error". On timeout it returns whatever
    /// arrived, possibly empty, which callers print as "(no response)". A late reply stays in the
    /// buffer for the next read.
    /// </summary>
    private static string SendCommand(SerialPort port, string command)
    {
        port.Write(command + "\n");

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        var response = new StringBuilder();

        while (DateTime.UtcNow < deadline)
        {
            var incoming = port.ReadExisting();
            if (!string.IsNullOrEmpty(incoming))
            {
                response.Append(incoming);
                if (IsCommandComplete(response.ToString()))
                {
                    break;
                }
            }

            Thread.Sleep(50);
        }

        return response.ToString();
    }

    /// <summary>
    /// Drains only what is already buffered and never waits, so it returns "" when nothing has
    /// arrived.
    /// </summary>
    private static string ReadAvailableText(SerialPort port)
    {
        var text = new StringBuilder();
        while (port.BytesToRead > 0)
        {
            text.Append(port.ReadExisting());
        }

        return text.ToString();
    }

    /// <summary>
    /// Writes "?" with no newline and polls for up to 1 s. It stops once the text holds a '&gt;',
    /// an "MPos:" field, or an ok or error line. A blank result becomes "(no status response)", so
    /// callers always get printable text.
    /// </summary>
    internal static string ReadStatus(SerialPort port)
    {
        port.Write("?");
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(1);
        var response = new StringBuilder();

        while (DateTime.UtcNow < deadline)
        {
            var incoming = port.ReadExisting();
            if (!string.IsNullOrEmpty(incoming))
            {
                response.Append(incoming);
                if (response.ToString().Contains('>')
                    || response.ToString().Contains("MPos:", StringComparison.OrdinalIgnoreCase)
                    || IsCommandComplete(response.ToString()))
                {
                    break;
                }
            }

            Thread.Sleep(50);
        }

        return string.IsNullOrWhiteSpace(response.ToString())
            ? "(no status response)"
            : response.ToString().Trim();
    }

    /// <summary>
    /// Each round takes up to 1 s in ReadStatus plus 100 ms. An 8 s timeout therefore allows about
    /// seven or more polls, and the last poll can run past the deadline. All reports are returned,
    /// one per line.
    /// </summary>
    private static string WaitForIdle(SerialPort port, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        var output = new StringBuilder();

        while (DateTime.UtcNow < deadline)
        {
            var status = ReadStatus(port);
            output.AppendLine(status);

            if (status.Contains("Idle", StringComparison.OrdinalIgnoreCase)
                || status.Contains("ok:IDLE", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            Thread.Sleep(100);
        }

        return output.ToString().Trim();
    }

    /// <summary>
    /// A line must equal "ok" after trimming, or begin with "error". For example, "ok\r\n" or
    /// "error:1" completes, but "okay" or a status report alone does not.
    /// </summary>
    private static bool IsCommandComplete(string response)
    {
        var lines = response.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Any(line => line.Equals("ok", StringComparison.OrdinalIgnoreCase)
                                 || line.StartsWith("error", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Splits on CR and LF, trims each line, and drops blank lines and lines starting with ';' or
    /// '('. For example, "G0 X1\r\n; note\r\n(cmt)\r\n  G1 Y2 " gives "G0 X1" and "G1 Y2". A
    /// comment after code on the same line is kept.
    /// </summary>
    private static IReadOnlyList<string> ReadProgramCommands(string gCode)
    {
        return gCode
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.Length > 0 && !line.StartsWith(';') && !line.StartsWith('('))
            .ToList();
    }

    /// <summary>
    /// Unlike IsCommandComplete, this ignores "ok", so a reply holding both ok and error lines
    /// still counts as an error.
    /// </summary>
    private static bool ResponseHasError(string response)
    {
        var lines = response.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Any(line => line.StartsWith("error", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any line containing one of these words counts, case-insensitively. "Idle" matches inside a
    /// status report, and "complete" matches any message containing that word.
    /// </summary>
    private static bool IsMachineDoneResponse(string response)
    {
        var lines = response.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Any(line =>
            line.Contains("ok:IDLE", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Idle", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Pgm End", StringComparison.OrdinalIgnoreCase)
            || line.Contains("PROGRAM_END", StringComparison.OrdinalIgnoreCase)
            || line.Contains("complete", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Carries requests from outside the streaming loop into it. StreamCommands polls the three flags,
/// and the Request methods also write a real-time character to the attached port. A Request method
/// returns false when no open port is attached, but its flag is still set, so a pause requested
/// before streaming still holds the loop.
/// </summary>
public sealed class GCodeStreamControl
{
    /// <summary>
    /// Guards port, so real-time writes cannot overlap with Attach or Detach swapping it.
    /// </summary>
    private readonly object portLock = new();
    private SerialPort? port;
    /// <summary>
    /// Time of the last "!" write, which RequestPauseIfDue uses for spacing. It starts at MinValue,
    /// so the first due check after a flag-only pause writes at once.
    /// </summary>
    private DateTime lastPauseWriteUtc = DateTime.MinValue;

    public bool IsPauseRequested { get; private set; }
    public bool IsAbortRequested { get; private set; }
    public bool IsCloseRequested { get; private set; }

    public bool RequestPause()
    {
        IsPauseRequested = true;
        lastPauseWriteUtc = DateTime.UtcNow;
        return WriteRealtime("!");
    }

    public bool RequestResume()
    {
        // Clearing the flag lets the pause wait in StreamCommands continue with the unsent command
        // at its next 100 ms check.
        IsPauseRequested = false;
        return WriteRealtime("~");
    }

    public bool RequestAbort()
    {
        // Clearing the pause flag stops the loops from re-sending "!" after the abort byte.
        IsAbortRequested = true;
        IsPauseRequested = false;
        return WriteRealtime((byte)0x18);
    }

    public void RequestClose()
    {
        // Only sets the flag and writes nothing. The flag ends the monitor phase and the wait
        // after a done reply.
        IsCloseRequested = true;
    }

    public bool RequestStatus()
    {
        return WriteRealtime("?");
    }

    /// <summary>
    /// Re-sends "!" only while paused and at least 500 ms after the last write. For example, after
    /// RequestPause at t=0, calls at 100 to 400 ms return false, and the first call at or after 500
    /// ms writes and resets the timer.
    /// </summary>
    internal bool RequestPauseIfDue()
    {
        if (!IsPauseRequested || DateTime.UtcNow - lastPauseWriteUtc < TimeSpan.FromMilliseconds(500))
        {
            return false;
        }

        lastPauseWriteUtc = DateTime.UtcNow;
        return WriteRealtime("!");
    }

    internal void Attach(SerialPort activePort)
    {
        lock (portLock)
        {
            port = activePort;
        }
    }

    /// <summary>
    /// The port is cleared only if it is the same one that was attached, so detaching an older port
    /// leaves a newer attachment in place.
    /// </summary>
    internal void Detach(SerialPort activePort)
    {
        lock (portLock)
        {
            if (ReferenceEquals(port, activePort))
            {
                port = null;
            }
        }
    }

    private bool WriteRealtime(string command)
    {
        lock (portLock)
        {
            if (port is null || !port.IsOpen)
            {
                return false;
            }

            port.Write(command);
            return true;
        }
    }

    /// <summary>
    /// Writes one raw byte instead of text. RequestAbort is the only caller in this class.
    /// </summary>
    private bool WriteRealtime(byte command)
    {
        lock (portLock)
        {
            if (port is null || !port.IsOpen)
            {
                return false;
            }

            port.Write([command], 0, 1);
            return true;
        }
    }
}
