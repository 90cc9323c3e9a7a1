namespace GScriptStudio;

/// <summary>
/// Represents the progress state during GCode streaming operations.
/// </summary>
/// <param name="SentCommands">Number of commands that have been sent</param>
/// <param name="TotalCommands">Total number of commands to send</param>
/// <param name="CurrentCommand">The command currently being executed</param>
/// <param name="IsPaused">Indicates if the stream is paused or being cancelled</param>
/// <param name="IsMonitoring">Indicates if all commands have been sent and the machine is being monitored</param>
/// <param name="IsMachineDone">Indicates if GRBL has finished executing all commands</param>
/// <param name="StatusMessage">Optional user-friendly status message for the notification</param>
public sealed record GCodeStreamProgress(
    int SentCommands,
    int TotalCommands,
    string CurrentCommand,
    bool IsPaused = false,
    bool IsMonitoring = false,
    bool IsMachineDone = false,
    string? StatusMessage = null);
