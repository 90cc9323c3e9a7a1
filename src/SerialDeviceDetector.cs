namespace GScriptStudio;

public static class SerialDeviceDetector
{
    public static IReadOnlyList<int> SupportedBaudRates { get; } = [115200];

    public static ConnectionTestResult TestConnection(DeviceConnectionSettings? settings, bool onlyGivenSettings) => throw new NotImplementedException();
}
