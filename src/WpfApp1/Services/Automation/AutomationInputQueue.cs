/*
 * Replays file and folder choices from a JSON file named by an environment variable, so dialogs
 * can be answered without a user, and appends timestamped lines to an optional log file. The first
 * dequeue call loads the whole file once into a shared queue under a lock. Each later call takes
 * entries from the front until it finds one of the requested kind. Callers get false when nothing
 * suitable remains. Records with an unrecognised type are skipped at load time, and any read or
 * parse failure yields an empty queue.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WpfApp1.Services.Automation
{
    internal static class AutomationInputQueue
    {
        /// <summary>
        /// Record type strings are matched case-insensitively against these names, so
        /// "outputfolder" in the JSON becomes OutputFolder.
        /// </summary>
        private enum AutomationSelectionType
        {
            Folder,
            Files,
            OutputFolder
        }

        /// <summary>
        /// Parsed form kept in the queue: Folder and OutputFolder entries are read through Path,
        /// while Files entries are read through Paths.
        /// </summary>
        private sealed class AutomationSelection
        {
            public AutomationSelectionType Type { get; set; }
            public string? Path { get; set; }
            public List<string> Paths { get; set; } = new List<string>();
        }

        /// <summary>
        /// JSON shape of one record; Type stays a string so that an unknown value can be skipped
        /// instead of failing the whole file, and Paths may be absent.
        /// </summary>
        private sealed class AutomationSelectionRecord
        {
            public string Type { get; set; } = string.Empty;
            public string? Path { get; set; }
            public List<string>? Paths { get; set; }
        }

        private const string EnvVariable = "VELLEFEN_AUTOMATION_INPUTS";
        private const string LogEnvVariable = "VELLEFEN_AUTOMATION_LOG";

        /// <summary>
        /// Guards both the one-time load and every dequeue.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null only before the first load; LoadSelections returns a queue on every path, so it is
        /// non-null afterwards.
        /// </summary>
        private static Queue<AutomationSelection>? _pendingSelections;
        /// <summary>
        /// Set inside the lock only after the queue has been assigned.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Automation counts as on whenever the inputs variable holds any non-blank text, even if
        /// the file it names does not exist.
        /// </summary>
        internal static bool IsAutomationEnabled =>
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvVariable));

        /// <summary>
        /// Writes only when both the inputs variable and the log variable are set; the timestamp is
        /// UTC in the round-trip "O" format.
        /// </summary>
        internal static void WriteAutomationLog(string message)
        {
            if (!IsAutomationEnabled)
            {
                return;
            }

            var logPath = Environment.GetEnvironmentVariable(LogEnvVariable);
            if (string.IsNullOrWhiteSpace(logPath))
            {
                return;
            }

            try
            {
                var line = $"[{DateTime.UtcNow:O}] {message}{Environment.NewLine}";
                // Opens, appends and closes on each call, creating the file if it is missing.
                File.AppendAllText(logPath, line);
            }
            catch
            {
                // Swallow logging errors to avoid interfering with the UI.
            }
        }

        public static bool TryDequeueFolderSelection(out string folderPath)
        {
            // The out value is set before the lookup so that a false result still leaves a defined
            // empty string.
            folderPath = string.Empty;
            var selection = TryDequeueSelection(AutomationSelectionType.Folder);
            if (selection == null || string.IsNullOrWhiteSpace(selection.Path))
            {
                return false;
            }

            // A Folder entry with a blank Path has already been dequeued, so it is used up even
            // though false is returned.
            folderPath = selection.Path!;
            return true;
        }

        public static bool TryDequeueFileSelection(out string[] filePaths)
        {
            filePaths = Array.Empty<string>();
            var selection = TryDequeueSelection(AutomationSelectionType.Files);
            if (selection == null || selection.Paths == null || selection.Paths.Count == 0)
            {
                return false;
            }

            // The caller gets its own array copy of the dequeued entry's list.
            filePaths = selection.Paths.ToArray();
            return true;
        }

        public static bool TryDequeueOutputFolderSelection(out string folderPath)
        {
            folderPath = string.Empty;
            var selection = TryDequeueSelection(AutomationSelectionType.OutputFolder);
            if (selection == null || string.IsNullOrWhiteSpace(selection.Path))
            {
                return false;
            }

            folderPath = selection.Path!;
            return true;
        }

        /// <summary>
        /// Entries of other kinds ahead of the first match are dequeued and dropped. For example,
        /// with the queue [Files, Folder] and a Folder request, Files is discarded and Folder is
        /// returned, so a later Files request finds nothing. If nothing matches, the queue ends
        /// empty.
        /// </summary>
        private static AutomationSelection? TryDequeueSelection(AutomationSelectionType expectedType)
        {
            EnsureInitialized();
            if (_pendingSelections == null)
            {
                return null;
            }

            lock (_lock)
            {
                while (_pendingSelections.Count > 0)
                {
                    var candidate = _pendingSelections.Dequeue();
                    if (candidate.Type == expectedType)
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the flag cheaply first, then checks it again under the lock so that concurrent
        /// first callers load the file only once.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                _pendingSelections = LoadSelections();
                _initialized = true;
            }
        }

        /// <summary>
        /// A blank variable or a missing file gives an empty queue, so automation mode then
        /// supplies no selections at all.
        /// </summary>
        private static Queue<AutomationSelection> LoadSelections()
        {
            try
            {
                var path = Environment.GetEnvironmentVariable(EnvVariable);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return new Queue<AutomationSelection>();
                }

                var json = File.ReadAllText(path);
                // Case-insensitive matching lets keys such as "type" or "paths" bind; a JSON null
                // document becomes an empty list.
                var records = JsonSerializer.Deserialize<List<AutomationSelectionRecord>>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    }) ?? new List<AutomationSelectionRecord>();

                var queue = new Queue<AutomationSelection>();
                foreach (var record in records)
                {
                    // Enum.TryParse also accepts numeric strings, so "1" parses as Files.
                    if (!Enum.TryParse(record.Type, ignoreCase: true, out AutomationSelectionType type))
                    {
                        continue;
                    }

                    queue.Enqueue(new AutomationSelection
                    {
                        Type = type,
                        Path = record.Path,
                        Paths = record.Paths ?? new List<string>()
                    });
                }

                return queue;
            }
            catch
            {
                // Malformed JSON or an IO error discards every record, not only the bad one.
                return new Queue<AutomationSelection>();
            }
        }
    }
}
