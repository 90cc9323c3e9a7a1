/*
 * Checks, against throwaway temporary directories, that connection settings round-trip through
 * disk and fall back to defaults when none are saved, and that writing a transcript prunes the log
 * directory to its ten newest files.
 */
using Xunit;

namespace GScriptStudio.Tests;

public sealed class SettingsAndLogTests
{
    [Fact]
    public void ConnectionSettings_LoadBackWhatWasSaved_OrTheDefaultsWithoutAFile()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // No file exists yet, so the defaults come back: an empty port name and 115200 baud.
            Assert.Equal(new DeviceConnectionSettings("", 115200), new AppSettingsService { SettingsDirectory = directory }.LoadConnectionSettings());

            new AppSettingsService { SettingsDirectory = directory }.SaveConnectionSettings(new DeviceConnectionSettings("COM7", 9600));

            // A fresh service instance makes the value come back from disk rather than from the
            // saving instance.
            Assert.Equal(new DeviceConnectionSettings("COM7", 9600), new AppSettingsService { SettingsDirectory = directory }.LoadConnectionSettings());
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void WriteTranscript_KeepsTheTenNewestLogs()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // LogDirectory is static, so the previous value is kept here and restored in finally for
        // other tests.
        var previousDirectory = AppLogService.LogDirectory;
        try
        {
            for (var age = 1; age <= 12; age++)
            {
                var oldLog = Path.Combine(directory, $"old-{age:00}.txt");
                File.WriteAllText(oldLog, "old");
                // Twelve old files plus the new transcript make thirteen, so keeping ten drops
                // ages 10 to 12.
                File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddHours(-age));
            }

            AppLogService.LogDirectory = directory;
            var logPath = AppLogService.WriteTranscript("test", "transcript");

            var kept = Directory.GetFiles(directory).Select(Path.GetFileName).Order();
            Assert.Equal(Enumerable.Range(1, 9).Select(age => $"old-{age:00}.txt").Append(Path.GetFileName(logPath)).Order(), kept);
            Assert.Equal("transcript", File.ReadAllText(logPath));
        }
        finally
        {
            AppLogService.LogDirectory = previousDirectory;
            Directory.Delete(directory, recursive: true);
        }
    }
}
