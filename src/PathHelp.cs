using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SpeedDoctor
{
    // Small bits of path and text work shared by the app-management pages.
    internal static class PathHelp
    {
        // A startup or service entry is just a command line, often with
        // environment variables and quotes. Pull out the executable path
        // so it can be matched against running processes and shown nicely.
        public static string ExtractExe(string cmd)
        {
            // Null or blank commands give null. Any failure while parsing also gives null, so
            // callers must handle a missing executable.
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            try
            {
                cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
                string exe;
                if (cmd.StartsWith("\""))
                {
                    int end = cmd.IndexOf('"', 1);
                    // For a quoted path, the text between the first pair of quotes is taken. With
                    // no closing quote, stray quotes are stripped instead. Example: "\"C:\\A
                    // B\\x.exe\" -q" gives C:\A B\x.exe.
                    exe = end > 1 ? cmd.Substring(1, end - 1) : cmd.Trim('"');
                }
                else
                {
                    int idx = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    // The text is cut just after the first ".exe", which keeps paths that contain
                    // spaces. If there is no ".exe", the first word is used instead.
                    exe = idx > 0 ? cmd.Substring(0, idx + 4) : cmd.Split(' ')[0];
                }
                // Native-style prefixes such as \??\ and \SystemRoot\ are turned into ordinary
                // paths. The \SystemRoot\ prefix is 12 characters long and is replaced by the
                // Windows folder.
                if (exe.StartsWith("\\??\\")) exe = exe.Substring(4);
                if (exe.StartsWith("\\SystemRoot\\", StringComparison.OrdinalIgnoreCase))
                    exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), exe.Substring(12));
                // A bare name is resolved against the system directory only if such a file exists.
                // Otherwise it is returned unchanged as a relative name.
                if (!Path.IsPathRooted(exe))
                {
                    string probe = Path.Combine(Environment.SystemDirectory, exe);
                    if (File.Exists(probe)) exe = probe;
                    else if (File.Exists(probe + ".exe")) exe = probe + ".exe";
                }
                return exe;
            }
            catch { return null; }
        }

        /// <summary>
        /// Matching uses lowercased substrings, so the words passed in must already be lowercase.
        /// Short words match inside longer ones, for example "ime" inside "time"; HasWordStart is
        /// for word lists where that would be wrong.
        /// </summary>
        public static bool HasAny(string text, params string[] words)
        {
            text = (text ?? "").ToLowerInvariant();
            foreach (var w in words) if (text.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Like HasAny, but a word only counts where a word of the text starts: after a character
        /// that is not a letter, or as a capital after a small letter ("MyVPN" holds "vpn").
        /// </summary>
        public static bool HasWordStart(string text, params string[] words)
        {
            foreach (var w in words)
                if (Regex.IsMatch(text ?? "", "(?:(?<![A-Za-z])|(?<=[a-z])(?=[A-Z]))(?i:" + Regex.Escape(w) + ")")) return true;
            return false;
        }
    }
}
