namespace GScriptStudio;

/// <summary>
/// Represents the progress state during GCode streaming operations.
/// </summary>
/// <param name="CompletedCommands">Number of commands that have been sent</param>
/// <param name="TotalCommands">Total number of commands to send</param>
/// <param name="CurrentCommand">The command currently being executed</param>
/// <param name="IsCancelling">Indicates if the streaming operation is being cancelled</param>
/// <param name="IsCommandsSent">Indicates if all commands have been sent (queue is empty)</param>
/// <param name="IsMachineDone">Indicates if GRBL has finished executing all commands</param>
/// <param name="StatusMessage">Optional user-friendly status message for the notification</param>
public sealed record GCodeStreamProgress(
    int CompletedCommands,
    int TotalCommands,
    string CurrentCommand,
    bool IsCancelling,
    bool IsCommandsSent = false,
    bool IsMachineDone = false,
    string? StatusMessage = null);
