/*
 * Immutable result of a connection test: output text, detected port, baud rate, connected flag.
 */
namespace GScriptStudio;

public sealed record ConnectionTestResult(
    string Output,
    string? PortName,
    int? BaudRate,
    bool IsConnected);
