/*
 * Runs GCodeCommandSender and SerialDeviceDetector end to end against a Python stub that the
 * fixture starts once for the whole "Laser device" collection, so every test shares one process
 * and one link path. Each test sends through device.Settings and checks the returned transcript,
 * where a sent command shows as "> command" followed by the device's reply. The control tests
 * stream on a worker task and steer it with GCodeStreamControl while ProgressRecorder collects
 * reports. Because they share one collection, xUnit runs these tests one after another and never
 * in parallel.
 */
using System.Diagnostics;

using Xunit;

namespace GScriptStudio.Tests;

/// <summary>
/// Runs stubs/laser_device.py for the device tests and stops it with SIGTERM, so it removes its link.
/// </summary>
public sealed class LaserDeviceFixture : IDisposable
{
    /// <summary>
    /// The stub's process; Dispose uses its Id to send SIGTERM.
    /// </summary>
    private readonly Process process;

    public LaserDeviceFixture()
    {
        // The stub is found by walking up from the test assembly to the repository root.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // A local function reads the captured directory variable, so each call after the loop
        // moves up a level checks the new folder.
        string StubPath() => Path.Combine(directory.FullName, "stubs", "laser_device.py");
        while (!File.Exists(StubPath()))
        {
            // Parent is null at the file system root, which ends the walk with an exception
            // instead of looping forever.
            directory = directory.Parent ?? throw new FileNotFoundException("stubs/laser_device.py not found above the test assembly.");
        }

        // A fresh GUID per fixture keeps runs on the same machine from sharing a link; the "N"
        // format has no hyphens.
        LinkPath = Path.Combine(Path.GetTempPath(), $"laser-device-{Guid.NewGuid():N}");
        // ArgumentList passes each path as its own argument, so spaces in paths need no quoting.
        var startInfo = new ProcessStartInfo("python3") { ArgumentList = { StubPath(), LinkPath } };
        process = Process.Start(startInfo)!;
        // The stub creates the link only once it is ready; polling for up to 10 s keeps the first
        // test from opening a port that does not exist yet.
        if (!SpinWait.SpinUntil(() => File.Exists(LinkPath), TimeSpan.FromSeconds(10)))
        {
            throw new InvalidOperationException("The laser stand-in did not create its link.");
        }
    }

    public string LinkPath { get; }

    /// <summary>
    /// 115200 is the rate the connection test expects back in its result.
    /// </summary>
    public DeviceConnectionSettings Settings => new(LinkPath, 115200);

    public void Dispose()
    {
        // On Unix, Process.Kill sends SIGKILL, which gives the stub no chance to remove its link,
        // so SIGTERM is sent through the kill command.
        Process.Start("kill", ["-TERM", process.Id.ToString()]).WaitForExit();
        // Gives the stub up to 5 s to clean up and exit.
        process.WaitForExit(5000);
    }
}

/// <summary>
/// This name must match the string in the Collection attribute below for the fixture to be shared.
/// </summary>
[CollectionDefinition("Laser device")]
public sealed class LaserDeviceCollection : ICollectionFixture<LaserDeviceFixture>;

[Collection("Laser device")]
public sealed class DeviceTests(LaserDeviceFixture device)
{
    /// <summary>
    /// Transcripts end lines with Environment.NewLine, so expected text is built with it to hold on
    /// every platform.
    /// </summary>
    private static readonly string NewLine = Environment.NewLine;

    [Fact]
    public void StreamCompiledProgram_AnswersEveryCommandAndReadsTheFinalStatus()
    {
        const string gCode = "; outline\nG0 X1 Y1\nG1 X5 Y1 S200 F1000\n";

        var transcript = GCodeCommandSender.StreamCompiledProgram(device.Settings, gCode);

        // The expected commands come from the sender's own builder, so the test checks that each
        // one got "ok" without fixing which lines a comment-only line produces.
        AssertAnswered(transcript, GCodeCommandSender.BuildCompiledProgramStreamCommands(gCode));
        Assert.EndsWith($"Final status:{NewLine}<Idle|MPos:0.000,0.000,0.000|FS:0,0>{NewLine}", transcript);
    }

    [Fact]
    public void StreamCompiledProgram_StopsAtARejectedLineAndCleansUp()
    {
        // The stub answers the bare "X5" with error:20, so the later G1 must never be sent while
        // the three cleanup commands still each get "ok".
        var transcript = GCodeCommandSender.StreamCompiledProgram(device.Settings, "G0 X1\nX5\nG1 X2 S100\n");

        Assert.Contains($"> X5{NewLine}error:20{NewLine}{NewLine}Streaming stopped after controller error.{NewLine}Attempting stream cleanup:{NewLine}> G92.1{NewLine}ok{NewLine}> M5{NewLine}ok{NewLine}> M9 S0 N0{NewLine}ok", transcript);
        Assert.DoesNotContain("> G1 X2", transcript);
    }

    [Fact]
    public async Task StreamWithControl_CountsUp_HoldsWhilePaused_AndMonitorsUntilClosed()
    {
        var control = new GCodeStreamControl();
        var progress = new ProgressRecorder();
        // Task.Run keeps the blocking stream off the test thread so the test can pause, resume and
        // close it.
        var stream = Task.Run(() => GCodeCommandSender.StreamCompiledProgram(device.Settings, "G0 X1\nG1 X2 S100\nG1 X3\n", progress, control, CancellationToken.None));

        progress.WaitFor(report => report.SentCommands >= 3);
        control.RequestPause();
        var paused = progress.WaitFor(report => report.IsPaused);
        // While paused for 700 ms, no further command may be counted.
        Thread.Sleep(700);
        Assert.Equal(paused.SentCommands, progress.Last.SentCommands);
        Assert.True(progress.Last.IsPaused);

        control.RequestResume();
        progress.WaitFor(report => report.IsMachineDone);
        // After the machine reports done, the stream keeps monitoring; the 300 ms wait shows it
        // does not return until RequestClose.
        Thread.Sleep(300);
        Assert.False(stream.IsCompleted);
        control.RequestClose();
        var transcript = await stream;

        var total = progress.Last.TotalCommands;
        // Distinct keeps first-seen order, so the sent counts must rise by one from 0 with no
        // skips; for a total of 5 that is 0,1,2,3,4,5.
        Assert.Equal(Enumerable.Range(0, total + 1), progress.Reports.Select(report => report.SentCommands).Distinct());
        Assert.Contains($"Machine monitor:{NewLine}<Idle", transcript);
    }

    [Fact]
    public void StreamWithControl_AbortEndsTheStreamWithoutCleanup()
    {
        var control = new GCodeStreamControl();
        var progress = new ProgressRecorder(report =>
        {
            if (report.SentCommands == 2)
            {
                // The callback runs on the streaming thread inside Report, so the abort is
                // requested as soon as the second command is counted.
                control.RequestAbort();
            }
        });

        var transcript = GCodeCommandSender.StreamCompiledProgram(device.Settings, "G0 X1\n", progress, control, CancellationToken.None);

        Assert.Contains($"{NewLine}Streaming aborted by user.{NewLine}{NewLine}Final status:", transcript);
        // An abort skips cleanup, so no G92 line is sent, yet the final status is still read.
        Assert.DoesNotContain("> G92", transcript);
    }

    [Fact]
    public async Task StreamWithControl_CancelWhilePausedCleansUpAndEnds()
    {
        var control = new GCodeStreamControl();
        // The stream starts paused with an already cancelled token; it must notice the
        // cancellation while paused.
        control.RequestPause();

        var stream = Task.Run(() => GCodeCommandSender.StreamCompiledProgram(device.Settings, "G0 X1\n", null, control, new CancellationToken(canceled: true)));
        // The 15 s cap turns a stuck stream into a failed assertion instead of a hung test run.
        var ended = await Task.WhenAny(stream, Task.Delay(TimeSpan.FromSeconds(15))) == stream;
        // Requested before the asserts so that, if the wait timed out, the pending stream is asked
        // to end before it is awaited.
        control.RequestAbort();

        Assert.True(ended);
        Assert.Contains($"{NewLine}Streaming cancelled by user.{NewLine}Attempting stream cleanup:{NewLine}> G92.1{NewLine}ok", await stream);
    }

    [Fact]
    public void StreamFrameJob_SendsTheFrameMoves()
    {
        var transcript = GCodeCommandSender.StreamFrameJob(device.Settings, 30, 20, progress: null, streamControl: null, CancellationToken.None);

        AssertAnswered(transcript, GCodeCommandSender.BuildFrameJobCommands(30, 20));
        Assert.Contains($"> G1 X30 Y20 S0 F4000{NewLine}ok", transcript);
    }

    [Fact]
    public void MoveRelativeX_SendsTheMoveAndWaitsForIdle()
    {
        var transcript = GCodeCommandSender.MoveRelativeX(device.Settings, 5);

        AssertAnswered(transcript, GCodeCommandSender.BuildRelativeMoveXCommands(5));
        Assert.Contains($"> G1 X5 S0 F1000{NewLine}ok{NewLine}Move status:{NewLine}<Idle", transcript);
    }

    [Fact]
    public void TestConnection_ConnectsToTheDeviceAndReportsAMissingPort()
    {
        var connected = SerialDeviceDetector.TestConnection(device.Settings, onlyGivenSettings: true);
        // Appending "-missing" gives a port name that does not exist, so Open fails and the
        // transcript holds "Failed:" while the result keeps the given port and rate.
        var missing = SerialDeviceDetector.TestConnection(new DeviceConnectionSettings(device.LinkPath + "-missing", 9600), onlyGivenSettings: true);

        // Output is taken from the result itself because the transcript text varies; only port,
        // rate and state are compared.
        Assert.Equal(new ConnectionTestResult(connected.Output, device.LinkPath, 115200, true), connected);
        Assert.Contains("<Idle|MPos:", connected.Output);
        Assert.Equal(new ConnectionTestResult(missing.Output, device.LinkPath + "-missing", 9600, false), missing);
        Assert.Contains("Failed:", missing.Output);
    }

    /// <summary>
    /// Finds each "&gt; command" line followed directly by "ok", searching from the previous match
    /// so the order must hold.
    /// </summary>
    private static void AssertAnswered(string transcript, IReadOnlyList<string> commands)
    {
        // In order; a move's status lines may stand between one answer and the next command.
        var position = 0;
        foreach (var command in commands)
        {
            position = transcript.IndexOf($"> {command}{NewLine}ok{NewLine}", position, StringComparison.Ordinal);
            Assert.True(position >= 0, $"No ok after {command}");
            // Moving past the match keeps a repeated command from matching the same occurrence
            // twice.
            position += command.Length;
        }
    }

    /// <summary>
    /// Records reports on the streaming thread itself; Progress&lt;T&gt; would post them later.
    /// </summary>
    private sealed class ProgressRecorder(Action<GCodeStreamProgress>? onReport = null) : IProgress<GCodeStreamProgress>
    {
        /// <summary>
        /// Locked on itself because Report runs on the streaming thread while the test thread
        /// reads.
        /// </summary>
        private readonly List<GCodeStreamProgress> reports = [];

        public IReadOnlyList<GCodeStreamProgress> Reports
        {
            get
            {
                lock (reports)
                {
                    // A copy taken under the lock lets callers enumerate without racing new
                    // reports.
                    return reports.ToList();
                }
            }
        }

        /// <summary>
        /// Throws if nothing has been reported yet.
        /// </summary>
        public GCodeStreamProgress Last => Reports[^1];

        public void Report(GCodeStreamProgress value)
        {
            lock (reports)
            {
                reports.Add(value);
            }

            // Runs outside the lock, so a callback may read Reports without deadlocking.
            onReport?.Invoke(value);
        }

        public GCodeStreamProgress WaitFor(Func<GCodeStreamProgress, bool> condition)
        {
            GCodeStreamProgress? found = null;
            // Polls snapshots for up to 15 s and returns the first matching report, not the
            // latest.
            Assert.True(SpinWait.SpinUntil(() => (found = Reports.FirstOrDefault(condition)) is not null, TimeSpan.FromSeconds(15)));
            return found!;
        }
    }
}
