/*
 * Settings are read from disk fresh on every load and every save. Each save reads the whole file,
 * changes only its own part and writes the file back, so the other part is kept. A missing,
 * unreadable or malformed file reads as an empty settings object, and its null fields fall back to
 * defaults where they are used. Snippets come from a folder in the same directory: each file
 * becomes one entry, and its first comment line becomes the description.
 */
using System.IO;
using System.Text.Json;

namespace GScriptStudio;

/// <summary>
/// Keeps the connection settings and the window layout in one JSON file in the app-data folder,
/// and reads the user's snippets from the snippets folder beside it.
/// </summary>
public sealed class AppSettingsService
{
    private const string AppDataFolderName = "GScriptStudio";
    private const string SettingsFileName = "settings.json";
    private const string SnippetsFolderName = "snippets";
    /// <summary>
    /// Used when the file has no stored baud rate, as on a first start.
    /// </summary>
    private const int DefaultBaudRate = 115200;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string SettingsDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppDataFolderName);

    private string SettingsPath => Path.Combine(SettingsDirectory, SettingsFileName);

    public DeviceConnectionSettings LoadConnectionSettings()
    {
        var settings = LoadSettingsFile();
        // An absent port becomes an empty string, which the main window treats as no port set.
        return new DeviceConnectionSettings(settings.ComPort ?? string.Empty, settings.BaudRate ?? DefaultBaudRate);
    }

    public void SaveConnectionSettings(DeviceConnectionSettings settings)
    {
        // Reading the file first keeps the stored window layout; writing a fresh object would drop
        // it.
        var file = LoadSettingsFile();
        file.ComPort = settings.ComPort;
        file.BaudRate = settings.BaudRate;
        SaveSettingsFile(file);
    }

    public WindowLayoutSettings? LoadWindowLayout()
    {
        return LoadSettingsFile().WindowLayout;
    }

    public void SaveWindowLayout(WindowLayoutSettings layout)
    {
        var file = LoadSettingsFile();
        file.WindowLayout = layout;
        SaveSettingsFile(file);
    }

    /// <summary>
    /// One snippet per .gcs file, ordered by name; its first comment line is the description.
    /// </summary>
    public IReadOnlyList<UserSnippet> LoadUserSnippets()
    {
        var snippetsDirectory = Path.Combine(SettingsDirectory, SnippetsFolderName);
        if (!Directory.Exists(snippetsDirectory))
        {
            return [];
        }

        return Directory.GetFiles(snippetsDirectory, "*.gcs")
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var code = File.ReadAllText(path);
                return new UserSnippet(Path.GetFileNameWithoutExtension(path), ReadDescription(code), code, path);
            })
            .ToList();
    }

    private static string ReadDescription(string code)
    {
        // Trimming drops indentation and the \r of Windows line ends. The first comment line in
        // any of the three styles wins, even after lines of code; for example "  # Star 5" gives
        // "Star 5".
        foreach (var line in code.Split('\n').Select(line => line.Trim()))
        {
            if (line.StartsWith("//"))
            {
                return line[2..].Trim();
            }

            if (line.StartsWith('#') || line.StartsWith(';'))
            {
                return line[1..].Trim();
            }
        }

        return string.Empty;
    }

    private SettingsFile LoadSettingsFile()
    {
        try
        {
            return JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(SettingsPath)) ?? new SettingsFile();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new SettingsFile();
        }
    }

    private void SaveSettingsFile(SettingsFile file)
    {
        // Creates the folder on the first save and does nothing if it already exists.
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(file, JsonOptions));
    }

    private sealed class SettingsFile
    {
        /// <summary>
        /// The fields are nullable, so a file that lacks one deserializes it as null and the
        /// loaders supply the default.
        /// </summary>
        public string? ComPort { get; set; }

        public int? BaudRate { get; set; }

        public WindowLayoutSettings? WindowLayout { get; set; }
    }
}
