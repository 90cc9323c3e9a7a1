/*
 * Writes operation transcripts as timestamped text files in a log folder under the user's roaming
 * application data and keeps only the newest ten. Before writing to the default folder, .txt logs
 * from an older folder name are copied over, but only while the new folder does not exist.
 * LogDirectory can be reassigned, and when it differs from the default the legacy copy is skipped.
 * Each write creates the folder, writes the file, then prunes old files.
 */
using System;
using System.IO;
using System.Linq;

namespace GScriptStudio
{
    public static class AppLogService
    {
        private const string AppDataFolderName = "GScriptStudio";
        private const string LegacyAppDataFolderName = "HelloXTool";
        private const int MaxLogFiles = 10;

        /// <summary>
        /// This is computed once, at type initialization, and WriteTranscript compares LogDirectory
        /// against it by string value.
        /// </summary>
        private static readonly string DefaultLogDirectory = GetDefaultLogDirectory();

        public static string LogDirectory { get; set; } = DefaultLogDirectory;

        public static string WriteTranscript(string operationName, string transcript)
        {
            if (LogDirectory == DefaultLogDirectory)
            {
                CopyLegacyLogsIfNeeded(LogDirectory, GetLegacyLogDirectory());
            }

            Directory.CreateDirectory(LogDirectory);

            // The timestamp has one-second resolution. Two writes with the same operationName in
            // the same second produce the same path, and WriteAllText overwrites the earlier file.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var logPath = Path.Combine(LogDirectory, $"{timestamp}-{operationName}.txt");

            File.WriteAllText(logPath, transcript);
            // Pruning runs after the write, so the new file counts toward the limit.
            DeleteOldLogs(LogDirectory);
            return logPath;
        }

        private static string GetDefaultLogDirectory()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(root, AppDataFolderName, "logs");
        }

        private static string GetLegacyLogDirectory()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(root, LegacyAppDataFolderName, "logs");
        }

        private static void CopyLegacyLogsIfNeeded(string logDirectory, string legacyLogDirectory)
        {
            // The new folder's existence is the only marker. Once it exists, even if empty, legacy
            // logs are never copied again.
            if (Directory.Exists(logDirectory) || !Directory.Exists(legacyLogDirectory))
            {
                return;
            }

            Directory.CreateDirectory(logDirectory);

            foreach (var logPath in Directory.GetFiles(legacyLogDirectory, "*.txt"))
            {
                // Copy does not overwrite, but the folder was just created, so names from the
                // single legacy folder cannot collide.
                File.Copy(logPath, Path.Combine(logDirectory, Path.GetFileName(logPath)));
            }
        }

        private static void DeleteOldLogs(string logDirectory)
        {
            // Files are sorted newest first by last write time, with ties broken by name
            // descending. Skip leaves everything past the tenth for deletion, so with 13 files the
            // 3 oldest are removed.
            var oldLogs = Directory.GetFiles(logDirectory, "*.txt")
                .Select(logPath => new FileInfo(logPath))
                .OrderByDescending(log => log.LastWriteTimeUtc)
                .ThenByDescending(log => log.Name)
                .Skip(MaxLogFiles);

            foreach (var log in oldLogs)
            {
                // Locked or inaccessible files are skipped and can keep the count above ten. Any
                // other exception propagates to WriteTranscript's caller.
                try
                {
                    log.Delete();
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        
    }
}
