/*
 * Persists a flat set of task settings as a single-section INI text file and reads them back. Save
 * writes every TaskConfigState property as a Key=Value line under a [TaskConfig] header and
 * overwrites the file. Load parses that section into a case-insensitive dictionary and rebuilds a
 * state object, taking each field from the caller's defaults when its key is absent or fails to
 * parse. The two methods share only the file path given to the constructor, and nothing is cached
 * between calls.
 */
namespace DomainBasedEMailScraper
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Plain settings bag passed between the store and its callers; it has no validation, so ranges
    /// such as DelayMinMs not exceeding DelayMaxMs are not enforced here.
    /// </summary>
    public sealed class TaskConfigState
    {
        public ExtractMode Mode { get; set; }
        public bool BufferedWrite { get; set; }
        public bool RandomUserAgent { get; set; }
        public bool EnableProtocolFallback { get; set; }
        public int MaxThreads { get; set; }
        public int TimeoutSeconds { get; set; }
        public int RetryCount { get; set; }
        public int MaxReadKilobytes { get; set; }
        public int DelayMinMs { get; set; }
        public int DelayMaxMs { get; set; }
        /// <summary>
        /// Kept as one raw text value; line breaks inside it survive the file round trip through
        /// EncodeValue and DecodeValue.
        /// </summary>
        public string ExcludedKeywordsText { get; set; }
    }

    public sealed class ConfigIniStore
    {
        private const string SectionName = "TaskConfig";
        private readonly string _filePath;

        public ConfigIniStore(string filePath)
        {
            _filePath = filePath;
        }

        public TaskConfigState Load(TaskConfigState defaults)
        {
            if (defaults == null)
            {
                throw new ArgumentNullException("defaults");
            }

            if (!File.Exists(_filePath))
            {
                // A missing file yields the caller's own defaults instance, not a copy, so changes
                // to the result also change defaults.
                return defaults;
            }

            // Each key falls back on its own: a file whose section holds only MaxThreads=abc gives
            // a state equal to defaults field by field, because int.TryParse fails and GetInt
            // returns the default.
            Dictionary<string, string> values = ParseIni(File.ReadAllLines(_filePath, Encoding.UTF8));
            return new TaskConfigState
            {
                Mode = GetEnum(values, "Mode", defaults.Mode),
                BufferedWrite = GetBool(values, "BufferedWrite", defaults.BufferedWrite),
                RandomUserAgent = GetBool(values, "RandomUserAgent", defaults.RandomUserAgent),
                EnableProtocolFallback = GetBool(values, "EnableProtocolFallback", defaults.EnableProtocolFallback),
                MaxThreads = GetInt(values, "MaxThreads", defaults.MaxThreads),
                TimeoutSeconds = GetInt(values, "TimeoutSeconds", defaults.TimeoutSeconds),
                RetryCount = GetInt(values, "RetryCount", defaults.RetryCount),
                MaxReadKilobytes = GetInt(values, "MaxReadKilobytes", defaults.MaxReadKilobytes),
                DelayMinMs = GetInt(values, "DelayMinMs", defaults.DelayMinMs),
                DelayMaxMs = GetInt(values, "DelayMaxMs", defaults.DelayMaxMs),
                ExcludedKeywordsText = GetString(values, "ExcludedKeywordsText", defaults.ExcludedKeywordsText)
            };
        }

        public void Save(TaskConfigState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            // Path.GetDirectoryName gives null or an empty string for a bare file name, so the
            // file is then written relative to the current directory and no directory is created.
            string directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var sb = new StringBuilder();
            sb.AppendLine("[" + SectionName + "]");
            // Enum and bool values are written through ToString, giving names such as True that
            // Enum.TryParse and bool.TryParse read back in Load.
            sb.AppendLine("Mode=" + state.Mode);
            sb.AppendLine("BufferedWrite=" + state.BufferedWrite);
            sb.AppendLine("RandomUserAgent=" + state.RandomUserAgent);
            sb.AppendLine("EnableProtocolFallback=" + state.EnableProtocolFallback);
            sb.AppendLine("MaxThreads=" + state.MaxThreads);
            sb.AppendLine("TimeoutSeconds=" + state.TimeoutSeconds);
            sb.AppendLine("RetryCount=" + state.RetryCount);
            sb.AppendLine("MaxReadKilobytes=" + state.MaxReadKilobytes);
            sb.AppendLine("DelayMinMs=" + state.DelayMinMs);
            sb.AppendLine("DelayMaxMs=" + state.DelayMaxMs);
            // Escaped so a multi-line keyword list stays on one line: text with a line break
            // between a and b is stored as a\r\nb with literal backslashes. A null value is saved
            // as empty and loads back as an empty string, not null.
            sb.AppendLine("ExcludedKeywordsText=" + EncodeValue(state.ExcludedKeywordsText));

            // Replaces the whole file on each call, as UTF-8 without a byte order mark.
            File.WriteAllText(_filePath, sb.ToString(), new UTF8Encoding(false));
        }

        private static Dictionary<string, string> ParseIni(string[] lines)
        {
            // Keys match case-insensitively, and a key repeated in the section keeps its last
            // value.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool inSection = false;
            foreach (string raw in lines)
            {
                string line = raw == null ? string.Empty : raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                // A header turns reading on only for [TaskConfig], compared case-insensitively;
                // keys under any other section are skipped, and a second [TaskConfig] section adds
                // to the same dictionary.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2), SectionName, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (!inSection)
                {
                    continue;
                }

                int idx = line.IndexOf('=');
                // Lines with no '=' or with '=' first, which would give an empty key, are ignored.
                // Splitting at the first '=' lets a value itself contain '='.
                if (idx <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, idx).Trim();
                // Both sides are trimmed, so leading or trailing spaces in a value do not survive
                // a round trip.
                string value = line.Substring(idx + 1).Trim();
                values[key] = DecodeValue(value);
            }

            return values;
        }

        private static string EncodeValue(string value)
        {
            return (value ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string DecodeValue(string value)
        {
            return (value ?? string.Empty).Replace("\\r", "\r").Replace("\\n", "\n");
        }

        private static string GetString(Dictionary<string, string> values, string key, string defaultValue)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : defaultValue;
        }

        private static bool GetBool(Dictionary<string, string> values, string key, bool defaultValue)
        {
            string value;
            bool parsed;
            return values.TryGetValue(key, out value) && bool.TryParse(value, out parsed) ? parsed : defaultValue;
        }

        private static int GetInt(Dictionary<string, string> values, string name, int defaultValue)
        {
            string value;
            int parsed;
            // Text outside the int range, such as 99999999999, fails TryParse and keeps the
            // default instead of overflowing.
            return values.TryGetValue(name, out value) && int.TryParse(value, out parsed) ? parsed : defaultValue;
        }

        private static T GetEnum<T>(Dictionary<string, string> values, string name, T defaultValue) where T : struct
        {
            string value;
            T parsed;
            // Matching ignores case, so mode names load regardless of how they were typed; an
            // unknown name keeps the default.
            return values.TryGetValue(name, out value) && Enum.TryParse(value, true, out parsed) ? parsed : defaultValue;
        }
    }
}
