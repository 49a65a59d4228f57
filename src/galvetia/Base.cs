/*
 * Holds two helpers. SearchHistory keeps up to twenty recent queries in the current user's
 * registry as one multi-string value, with each entry AES-encrypted and Base64-encoded. Entries
 * are stored oldest first and read back newest first. Base reads theme and install settings from
 * the registry, strips reply and forward prefixes from mail subjects, and escapes values for the
 * command line. It also starts belmetra.exe in the background and logs its output.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Security.Cryptography;
using System;

namespace galvetia
{
    public class SearchHistory
    {
        /// <summary>
        /// Both saving and reading cut the list to this count.
        /// </summary>
        private const int MAX_HISTORY = 20;
        private const string RegistryKeyPath = @"Software\Belmetra\Desktop";
        private const string RegistryValueName = "Queries";
        private const string EncryptionKey = "PLACEHOLDER_KEY!"; // AES key

        public static void SaveSearchQueryToRegistry(string newQuery)
        {
            try
            {
                // CreateSubKey opens the key, or creates it on first use, so the first saved query
                // has a key to go into.
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                if (key != null)
                {
                    // If any stored entry fails to decode or decrypt, the exception goes to the
                    // catch below and the new query is not saved.
                    var queries = (key.GetValue(RegistryValueName) as string[])?.Select(DecryptQuery).ToList() ?? [];
                    queries.Add(newQuery);

                    // Reverse, Distinct, Reverse keeps the last copy of each duplicate in its
                    // place, then TakeLast keeps the newest twenty. For example, stored [a, b, a]
                    // plus c becomes [a, b, a, c]; reversed it is [c, a, b, a], distinct [c, a,
                    // b], and reversed back [b, a, c]. Comparison is exact and case-sensitive.
                    var updatedQueries = queries
                        .AsEnumerable()
                        .Reverse()
                        .Distinct()
                        .Reverse()
                        .TakeLast(MAX_HISTORY)
                        .Select(EncryptQuery)
                        .ToArray();

                    key.SetValue(RegistryValueName, updatedQueries);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error saving search query to registry", ex);
            }
        }

        public static List<string> GetAllQueriesFromRegistry()
        {
            try
            {
                List<string> result = [];
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        var queries = key.GetValue(RegistryValueName) as string[];
                        if (queries != null)
                            result = queries
                                .Select(DecryptQuery)
                                .Reverse()
                                .Distinct()
                                .Take(MAX_HISTORY)
                                .ToList();
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error("Error getting all queries from registry", ex);
                // Any registry or decryption error yields an empty list instead of an exception.
                return [];
            }
        }

        private static string EncryptQuery(string plainText)
        {
            using var aesAlg = Aes.Create();
            // The key bytes are the UTF-8 form of the constant, so the constant must encode to 16,
            // 24 or 32 bytes or Aes rejects it.
            aesAlg.Key = System.Text.Encoding.UTF8.GetBytes(EncryptionKey);
            // The same IV is used on every call, so equal queries encrypt to equal strings and
            // DecryptQuery needs nothing stored beside the ciphertext.
            aesAlg.IV = new byte[16];

            var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            using var msEncrypt = new MemoryStream();
            using var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
            using var swEncrypt = new StreamWriter(csEncrypt);
            
            swEncrypt.Write(plainText);
            // Closing the writer flushes the CryptoStream's final padded block into the memory
            // stream; calling ToArray before this would lose that block.
            swEncrypt.Close();

            return Convert.ToBase64String(msEncrypt.ToArray());
        }

        private static string DecryptQuery(string encryptedText)
        {
            using var aesAlg = Aes.Create();
            aesAlg.Key = System.Text.Encoding.UTF8.GetBytes(EncryptionKey);
            aesAlg.IV = new byte[16];

            var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            using var msDecrypt = new MemoryStream(Convert.FromBase64String(encryptedText));
            using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using var srDecrypt = new StreamReader(csDecrypt);
            
            // Throws on text that is not Base64 or was not made with this key and IV; both callers
            // catch that.
            return srDecrypt.ReadToEnd();
        }
    }

    class Base
    {
        /// <summary>
        /// Matches one or more prefixes at the start, each a listed word followed by a colon with
        /// optional spaces, ignoring case, and captures the rest: "RE: Fw: Budget" yields "Budget".
        /// </summary>
        static Regex SUBJECT_EXTRACTOR = new Regex(@"^(?:(?:RE|FW|AW|WG|SV|VS|Antw|Doorst|VS|VL|REF|TR|R|RIF|I|FS|BLS|TRS|VB|RV|RES|ENC|Odp|PD|ATB|YML)\s?:\s?)+(.*)", RegexOptions.IgnoreCase);

        public static bool IsDarkMode()
        {
            try
            {
                var value = Microsoft.Win32.Registry.GetValue(
                        @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                        "AppsUseLightTheme", 1);
                // A missing value falls back to 1; only an Int32 of 0 means dark mode, and any
                // registry error also counts as light.
                return value is Int32 darkModeOn && darkModeOn == 0;
            }
            catch
            {
                return false;
            }
        }

        public static void RunBelmetra(string cmdline)
        {
            // The install folder comes from the machine-wide registry. If belmetra.exe is not
            // there, the fixed Program Files path is tried, and when neither exists the call only
            // logs.
            var belmetraPath = GetRegistryValue("InstallFolder") + @"\belmetra.exe";
            if (!System.IO.File.Exists(belmetraPath))
            {
                belmetraPath = @"C:\Program Files\Belmetra\Desktop\belmetra.exe";
                if (!System.IO.File.Exists(belmetraPath))
                {
                    Log.Info("Unable to locate belmetra.exe at " + belmetraPath);
                    return;
                }
            }
            // Trim removes the trailing space that the callers add after the closing quote.
            RunAndLog(belmetraPath, cmdline.Trim());
        }

        public static void RunAndLog(string path, string cmdline)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = cmdline,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The process runs in a thread pool task, so the caller returns at once; output, error
            // text and the exit code go only to the log, and start failures are logged rather than
            // thrown.
            Task.Run(() =>
            {
                try
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo = startInfo;
                        p.Start();

                        // Standard error is read alongside, so a child that fills its error pipe
                        // before closing standard output does not block both processes.
                        Task<string> errorRead = p.StandardError.ReadToEndAsync();
                        string output = p.StandardOutput.ReadToEnd();
                        string error = errorRead.Result;

                        p.WaitForExit();
                        int exitCode = p.ExitCode;

                        if (!string.IsNullOrWhiteSpace(output))
                            Log.Info("Output from " + path + ":\n" + output);
                        if (!string.IsNullOrWhiteSpace(error))
                            Log.Info("Error output from " + path + ":\n" + error);

                        Log.Info($"Process exited with code {exitCode}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Info($"Failed to start process {path} {cmdline}: {ex.Message}");
                }
            });
        }
        public static string GetSubject(string title)
        {
            try
            {
                // Null or empty titles come back unchanged, as do titles with no matching prefix.
                if (!String.IsNullOrEmpty(title))
                {
                    var match = SUBJECT_EXTRACTOR.Match(title);
                    if (match.Success)
                        return match.Groups[1].Value;
                }
            }
            catch (Exception) { }
            return title;
        }

        public static string? Escape(string value)
        {

            if (value == null) return null;
            // Quotes become &quot; and backslashes become &bslash;, and BelmetraParams.ParseArgs
            // turns them back. For example, a"b\c becomes a&quot;b&bslash;c, so the value can sit
            // inside a quoted argument without breaking it.
            return value.Replace("\"", "&quot;")
                        .Replace(@"\", "&bslash;");
        }

        public static string GetRegistryValue(string keyName)
        {
            try
            {
                string registryKeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Belmetra\Desktop";

                // Fetch the value of the specified key
                object registryValue = Registry.GetValue(registryKeyPath, keyName, null);

                // Returns the value as text, or null when the key or value is missing or reading
                // fails.
                if (registryValue != null)
                {
                    return registryValue.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error accessing registry: " + ex.Message, ex);
            }

            return null;
        }
    }
}
