/*
 * Sends all client logging through Logger. Info, Warn and both Error overloads end in LogInternal,
 * which adds a local timestamp and writes to the console. The only exception is Error with a
 * non-null exception, which goes to the shared BelmetraLogger instead. BelmetraLogger ignores
 * cancellation and interrupt exceptions and fingerprints the rest with an MD5 hash of up to five
 * filtered stack lines. It counts occurrences per fingerprint, writes an APP_<id>.log file under
 * the data folder's log\error on the first occurrence, and echoes to the console only for the
 * first 50 occurrences. The counts are kept in memory for the life of the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Belmetra.Client
{
    public class Logger
    {
        /// <summary>
        /// A single instance, so occurrence counts build up across every Error call in the process.
        /// </summary>
        private static readonly BelmetraLogger belmetraLogger = new BelmetraLogger();

        public static void Info(string text, Exception ee)
        {
            LogInternal(text, ee);
        }

        public static void Info(string text)
        {
            Logger.Info(text, null);
        }

        public static void Warn(string text)
        {
            Logger.Info(text, null);
        }

        /// <summary>
        /// A non-null exception goes only to BelmetraLogger, which can log nothing at all, for a
        /// cancellation exception or beyond the 50th repeat. The id or message it returns is
        /// discarded here.
        /// </summary>
        public static void Error(string text, Exception ex)
        {
            if (ex != null)
            {
                belmetraLogger.Error(text, ex);
                return;
            }
            else
            {
                Logger.Info(text, null);
            }
        }

        public static void Error(string text) 
        {
            Logger.Info(text, null);
        }

        static string path;

        /// <summary>
        /// Every logging path ends here. When an exception is given, its full ToString, including
        /// the stack trace, is appended after the text.
        /// </summary>
        internal static void LogInternal(string text, Exception ee)
        {
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string message = "[" + time + "] " + text;
            if (ee != null) message += $" {ee}";
            Console.WriteLine(message);
        }
    }
    
    public class BelmetraLogger
    {
        /// <summary>
        /// Maps each fingerprint to its occurrence count. Entries are never removed, so counts only
        /// grow for the life of the process.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> errorCounts = new ConcurrentDictionary<string, int>();

        // Simple regex to filter out noisy stack trace lines
        private static readonly System.Text.RegularExpressions.Regex stackFilterPattern = new System.Text.RegularExpressions.Regex(
            @"[\r\n]\s*at\s+.*(\$\$[0-9a-zA-Z]+\..*|<.*>.*|\.lambda.*|System\.Runtime\.CompilerServices\.)",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Returns the fingerprint when the exception is recorded. Otherwise it returns the
        /// original message, either because the exception is ignored or because recording failed.
        /// additionalInfos appear only in the file written for the first occurrence.
        /// </summary>
        public string Error(string message, Exception exception, params object[] additionalInfos)
        {
            if (!IsInteresting(exception)) return message;
            
            try
            {
                // FilterStackTrace keeps only lines that start with "at ". Exceptions thrown along
                // the same call path therefore share one id, even when their messages or exception
                // types differ.
                string stackTrace = exception?.ToString() ?? "";
                string logId = CalculateHash(stackTrace);
                // AddOrUpdate increments atomically per key, so concurrent callers each get a
                // distinct count and only one of them sees 1 and writes the dump file.
                int count = errorCounts.AddOrUpdate(logId, 1, (key, oldValue) => oldValue + 1);
                
                if (count == 1) // First time seeing this error
                {
                    CreateErrorDumpFile(logId, message, exception, additionalInfos, stackTrace);
                }
                
                // For example, the 51st identical error still increments the counter and returns
                // the id, but prints nothing.
                if (count <= 50) // Only log to console for first 50 occurrences
                {
                    string caller = GetCaller(exception);
                    Logger.LogInternal($"{message}: ({caller} {exception?.GetType().Name} (APP #{logId}) {count} times)", exception);
                }
                
                return logId;
            }
            catch (Exception e)
            {
                Logger.LogInternal("Error in BelmetraLogger", e);
                return message;
            }
        }

        private bool IsInteresting(Exception exception)
        {
            // Filter out common non-critical exceptions
            if (exception == null) return false;
            if (exception is System.Threading.ThreadInterruptedException ||
                exception is OperationCanceledException ||
                exception is TaskCanceledException)
                return false;
            return true;
        }

        /// <summary>
        /// StackTrace lines have the form "   at Type.Method(...) in file:line n". The first line
        /// is the innermost frame, where the exception was thrown. Trim removes the spaces and any
        /// trailing '\r', and Substring(3) then drops the "at " prefix.
        /// </summary>
        private string GetCaller(Exception exception)
        {
            // Extract caller info from stack trace
            if (exception?.StackTrace != null)
            {
                var lines = exception.StackTrace.Split('\n');
                if (lines.Length > 0)
                {
                    var firstLine = lines[0].Trim();
                    if (firstLine.StartsWith("at "))
                    {
                        return firstLine.Substring(3);
                    }
                }
            }
            return "unknown";
        }

        /// <summary>
        /// The file is written only if it does not already exist. A fingerprint seen again after a
        /// restart, when the in-memory counts start from zero, keeps the file from its first
        /// occurrence.
        /// </summary>
        private void CreateErrorDumpFile(string hash, string message, Exception exception, object[] additionalInfos, string stackTrace)
        {
            try
            {
                string basePath = GetErrorLogPath();
                
                if (!Directory.Exists(basePath))
                {
                    Directory.CreateDirectory(basePath);
                }

                string filename = Path.Combine(basePath, $"APP_{hash}.log");
                
                if (!File.Exists(filename))
                {
                    using var sw = new StreamWriter(filename, false, Encoding.UTF8);
                    
                    if (!string.IsNullOrEmpty(message))
                    {
                        sw.WriteLine(message);
                    }
                    
                    if (additionalInfos != null)
                    {
                        foreach (object info in additionalInfos)
                        {
                            sw.WriteLine();
                            sw.WriteLine(info?.ToString() ?? "null");
                        }
                    }
                    
                    // The file gets the full, unfiltered stack trace. It is skipped when it equals
                    // the message, so the same text is not written twice.
                    if (!string.IsNullOrEmpty(stackTrace) && stackTrace != message)
                    {
                        sw.WriteLine();
                        sw.WriteLine(stackTrace);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogInternal("Error creating error dump file", e);
            }
        }

        /// <summary>
        /// Resolves the same log\error folder under dataPath that Paths.CleanOldLogs prunes. If the
        /// paths are unavailable or throw, it falls back to data\log\error relative to the current
        /// working directory.
        /// </summary>
        private string GetErrorLogPath()
        {
            try
            {
                // Try to get app data folder from Base class
                string dataPath = Base.GetPaths()?.dataPath;
                if (!string.IsNullOrEmpty(dataPath))
                {
                    return Path.Combine(dataPath, "log", "error");
                }
            }
            catch { }

            // Fallback to relative path
            return Path.Combine(".", "data", "log", "error");
        }

        /// <summary>
        /// When code is given, it is hashed in front of the filtered trace, so the same trace under
        /// different codes produces different ids.
        /// </summary>
        private string CalculateHash(string stackTrace, string code = null)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    string toHash = string.Empty;
                    if (!string.IsNullOrEmpty(code))
                    {
                        toHash += code;
                    }
                    
                    // Filter stack trace to reduce hash variations
                    toHash += FilterStackTrace(stackTrace);
                    
                    byte[] bytes = Encoding.UTF8.GetBytes(toHash);
                    byte[] hash = md5.ComputeHash(bytes);
                    
                    // MD5 yields 16 bytes, which Base64 encodes as 24 characters ending in "==".
                    // Replacing '+' and '/' and removing the padding leaves a 22-character id that
                    // can be used in a file name.
                    return Convert.ToBase64String(hash)
                        .Replace('+', '-')
                        .Replace('/', '_')
                        .Replace("=", "");
                }
            }
            catch
            {
                // The fallback id is a decimal string. In .NET, string hash codes are randomized
                // per process, so this id is stable only within one run.
                return Math.Abs(stackTrace.GetHashCode()).ToString();
            }
        }

        private string FilterStackTrace(string stackTrace)
        {
            // An exception with no stack lines, such as one that was created but never thrown,
            // filters to an empty string. All such exceptions therefore share one id.
            if (string.IsNullOrEmpty(stackTrace)) return string.Empty;
            
            // Extract first few meaningful stack trace lines
            var lines = stackTrace.Split('\n');
            var filtered = new StringBuilder();
            int count = 0;
            
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                // Skips frames for compiler-generated members (names containing '<'), lambdas and
                // runtime plumbing. This stops lambda numbering and async state-machine details
                // from changing the id.
                if (trimmed.StartsWith("at ") && !IsNoisyStackLine(trimmed))
                {
                    filtered.AppendLine(trimmed);
                    count++;
                    if (count >= 5) break; // Only first 5 relevant lines
                }
            }
            
            return filtered.ToString();
        }

        private bool IsNoisyStackLine(string line)
        {
            // Filter out common noise
            return line.Contains("$$") || 
                   line.Contains("<") || 
                   line.Contains(".lambda") ||
                   line.Contains("System.Runtime.CompilerServices.") ||
                   line.Contains("Microsoft.Office.Interop.") ||
                   line.EndsWith("(<generated>)");
        }


    }
}
