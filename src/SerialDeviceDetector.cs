using System.IO;
using System.IO.Ports;
using System.Text;

namespace GScriptStudio;

/// <summary>
/// Finds the laser by asking serial ports for their status, one port and baud rate at a time.
/// </summary>
public static class SerialDeviceDetector
{
    /// <summary>
    /// The rates the Settings window offers and a scan tries, most common first. Every rate adds a
    /// try of at least 1.5 s per port to a scan, so the list stays short.
    /// </summary>
    public static IReadOnlyList<int> SupportedBaudRates { get; } = [115200, 230400, 9600];

    /// <summary>
    /// Tries the given settings first, then, unless onlyGivenSettings, every serial port at every
    /// supported rate. The first candidate that answers a status query wins. The output is a
    /// transcript of every try, including ports that fail to open.
    /// </summary>
    public static ConnectionTestResult TestConnection(DeviceConnectionSettings? settings, bool onlyGivenSettings)
    {
        var candidates = new List<DeviceConnectionSettings>();
        if (settings is not null)
        {
            candidates.Add(settings);
        }

        if (!onlyGivenSettings)
        {
            candidates.AddRange(SerialPort.GetPortNames()
                .SelectMany(portName => SupportedBaudRates.Select(baudRate => new DeviceConnectionSettings(portName, baudRate))));
        }

        var output = new StringBuilder();
        foreach (var candidate in candidates)
        {
            output.AppendLine($"Trying {candidate.ComPort} at {candidate.BaudRate} baud:");
            try
            {
                using var port = GCodeCommandSender.CreatePort(candidate);
                port.Open();
                // The same settle as the device jobs: startup text is dropped, not read as the
                // status reply.
                Thread.Sleep(1500);
                port.DiscardInBuffer();

                var status = GCodeCommandSender.ReadStatus(port);
                output.AppendLine(status);
                if (IsDeviceReply(status))
                {
                    output.AppendLine($"Connected on {candidate.ComPort} at {candidate.BaudRate} baud.");
                    return new ConnectionTestResult(output.ToString(), candidate.ComPort, candidate.BaudRate, IsConnected: true);
                }
            }
            // These are what Open throws for a missing, busy or misnamed port, and what a status
            // write throws when the port stops taking data.
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or TimeoutException)
            {
                output.AppendLine($"Failed: {exception.Message}");
            }

            output.AppendLine();
        }

        output.AppendLine("No device answered.");
        return new ConnectionTestResult(output.ToString(), settings?.ComPort, settings?.BaudRate, IsConnected: false);
    }

    /// <summary>
    /// A status report or an "ok" line counts as an answer; "(no status response)" does not.
    /// </summary>
    private static bool IsDeviceReply(string status)
    {
        return status.Contains('<')
               || status.Contains("MPos:", StringComparison.OrdinalIgnoreCase)
               || status.Contains("Idle", StringComparison.OrdinalIgnoreCase)
               || status.Split(['\r', '\n'], StringSplitOptions.TrimEntries).Contains("ok", StringComparer.OrdinalIgnoreCase);
    }
}
