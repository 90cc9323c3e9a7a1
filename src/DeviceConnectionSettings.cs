namespace GScriptStudio;

/// <summary>
/// The serial port and baud rate used to reach the laser.
/// </summary>
public sealed record DeviceConnectionSettings(string ComPort, int BaudRate);
