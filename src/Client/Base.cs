/*
 * A static helper layer for a WPF desktop client. It resolves settings from the Windows registry,
 * derives the server URL, and offers file-name, zip, decryption and process utilities. Most
 * settings go through GetRegistryValue(string), which checks several policy and user registry keys
 * in a fixed order. It tries the 32-bit view first and then the 64-bit view. Four static fields
 * cache values for the whole process: the Paths object, the fat-client flag, the local-storage
 * flag and the server URL.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;


namespace Belmetra.Client
{
    class Base
    {

        /// <summary>
        /// The root strings end in a backslash, so root + path forms the full key name that
        /// Registry.GetValue expects. GetRegistryValue64 also compares roots against these exact
        /// strings.
        /// </summary>
        public static string HKEY_CURRENT_USER = "HKEY_CURRENT_USER\\";
        private static string HKEY_LOCAL_MACHINE = "HKEY_LOCAL_MACHINE\\";
        /// <summary>
        /// The user-writable key. PATHPOLICY is the policy key that GetRegistryValue(string) checks
        /// before it.
        /// </summary>
        public static string PATH = "Software\\Belmetra\\Desktop";
        public static string PATHPOLICY = "Software\\Policies\\Belmetra\\Desktop";
        /// <summary>
        /// A single shared generator for GenerateRandomString. A new Random per call could repeat
        /// sequences when seeded close together.
        /// </summary>
        private static readonly Random random = new();

        /// <summary>
        /// Nullable caches: null means the registry has not been read yet. Once set, they stay
        /// fixed for the process, so later registry edits need a restart.
        /// </summary>
        private static bool? fatClient;
        static Paths paths;
        private static bool? localStorage;
        private static string serverUrl;
        /// <summary>
        /// Creates the Paths object on first use and returns the same instance afterwards.
        /// </summary>
        public static Paths GetPaths()
        {
            if (paths == null)
            {
                paths = new Paths();
            }
            return paths;
        }
        /// <summary>
        /// Does not return: it logs, shows a modal error box with the exception text appended, then
        /// ends the process with exit code -1.
        /// </summary>
        public static void Critical(string error, Exception? ex = null)
        {

            Logger.Error(error, ex);
            if (ex != null)
            {
                error += "\n" + ex.ToString();
            }

            _ = MessageBox.Show(error, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.Yes);
            Environment.Exit(-1);
        }

        /// <summary>
        /// Case-sensitive truthiness used by the cached flags. Only "1", "On" and "true" count, so
        /// "True" or "yes" read as false here, unlike IsRegistryValue.
        /// </summary>
        private static bool isTrue(object val)
        {
            if (val == null)
            {
                return false;
            }
            var str = val.ToString();
            return str.Equals("1") || str.Equals("On") || str.Equals("true");
        }

        public static bool IsFatClient()
        {
            if (fatClient == null)
            {
                // Read once and cached. A missing value gives false, so the client is thin unless
                // LocalIndex is set.
                fatClient = isTrue(GetRegistryValue("LocalIndex"));
            }
            return fatClient.GetValueOrDefault();
        }

        internal static bool isLocalStorageEnabled()
        {
            if (localStorage == null)
            {
                localStorage = isTrue(GetRegistryValue("LocalStorage"));
            }
            return localStorage.Value;
        }
        /// <summary>
        /// The policy switch wins over everything. Thin clients never see the wizard, and for fat
        /// clients Paths makes the final decision.
        /// </summary>
        public static bool ShouldShowWizard()
        {
            if (App.Policy.DisableWizard)
            {
                return false;
            }
            if (!IsFatClient())
            {
                return false;
            }
            Paths p = GetPaths();
            return p.ShouldShowWizard();
        }

        public static bool ShouldShowWhatsNew()
        {
            // Returns before the InstalledVersion write, so thin or debug runs never record a
            // version.
            if (!IsFatClient() || IsDebug())
            {
                Logger.Info("Not showing What's New because not fat client or debug mode");
                return false;
            }
            // The version value is compared as an integer against the stored InstalledVersion.
            int currentInstalledVersion = 2026;
            // A non-empty Wizard value from any lookup location means the first-run wizard already
            // ran. Without it, What's New is never shown.
            bool wizardShown = GetRegistryValue("Wizard") != null;
            bool show = false;
            if (wizardShown)
            {
                var last = GetRegistryValue("InstalledVersion");
                int lastWelcomeYear = 0;
                if (last != null)
                {
                    // A non-numeric stored value leaves lastWelcomeYear at 0, so the dialog shows,
                    // as if no version had been recorded.
                    int.TryParse(last.ToString(), out lastWelcomeYear);
                }
                show = lastWelcomeYear < currentInstalledVersion;
                Logger.Info($"Checking What's New: Last welcome year: {lastWelcomeYear}, Current year: {currentInstalledVersion}, Should show: {show}");
            }
            else
            {
                Logger.Info($"Not showing What's New because wizard not shown");
            }
            // Written on every call that reaches here. After one showing, the next call finds an
            // equal version and returns false.
            SetPathRegistry("InstalledVersion", currentInstalledVersion.ToString());
            return show;
        }


        public static bool IsDebug()
        {
            return App.IsDebug();
        }

        public static string GetServerUrl()
        {
            return GetServerUrl(false);
        }

        /// <summary>
        /// Debug fat clients always use the local port. Other fat clients return whatever
        /// SetServerUrl stored, possibly null. Thin clients build the URL from the Url registry
        /// value once, or again when refresh is true.
        /// </summary>
        public static string GetServerUrl(bool refresh)
        {
            if (App.IsDebug() && IsFatClient())
            {
                return "http://localhost:8080";
            }
            else
            {
                if (!IsFatClient())
                {
                    try
                    {
                        if (refresh || serverUrl == null)
                        {
                            var port = "";
                            var url = GetRegistryValue("Url");
                            if (!empty(url))
                            {
                                var strUrl = url.ToString();
                                // Strips every trailing slash. A value made only of slashes
                                // becomes empty, which leaves serverUrl unchanged.
                                while (strUrl.EndsWith("/"))
                                {
                                    strUrl = strUrl.Substring(0, strUrl.Length - 1);
                                }
                                if (!empty(strUrl))
                                {
                                    if (!strUrl.StartsWith("http://") && !strUrl.StartsWith("https://"))
                                    {
                                        strUrl = "http://" + strUrl;
                                    }
                                    if (!strUrl.Contains(":") || (strUrl.Split(':').Length == 2 && strUrl.StartsWith("http:")))
                                    {
                                        strUrl = strUrl + ":7575";
                                    }
                                    serverUrl = strUrl;
                                }
                            }
                            // The port variable is never assigned, so the log shows an empty port.
                            Logger.Info("Using server url  " + serverUrl + " (port " + port + " )");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error getting Server url", ex);
                        // A failure returns null without touching the cached serverUrl, so a later
                        // call with refresh can retry.
                        return null;
                    }
                }
                else
                {
                    return serverUrl;
                }
            }
            // A defensive trim for a URL stored through SetServerUrl with a trailing slash.
            if (serverUrl != null && serverUrl.EndsWith("/"))
            {
                return serverUrl.Substring(0, serverUrl.Length - 1);
            }
            return serverUrl;

        }

        /// <summary>
        /// The setting is inverted: the console is on unless ConsoleDisabled is exactly "true" or
        /// "1".
        /// </summary>
        internal static bool ConsoleEnabled()
        {
            var val = GetRegistryValue("ConsoleDisabled");
            if (val != null)
            {
                if (val.ToString().Equals("true") || val.ToString().Equals("1"))
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool MinimizeOnClose()
        {
            // The ExitOnClose policy overrides the user value. Either one being set turns
            // minimize-on-close off.
            if (App.Policy.ExitOnClose)
            {
                return false;
            }
            var val = GetRegistryValue("ExitOnClose");
            if (val != null)
            {
                if (val.ToString().Equals("true") || val.ToString().Equals("1"))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Appends " (n)" before the extension until no file exists on disk. Example: if
        /// "report.pdf" and "report (1).pdf" exist, the result is "report (2).pdf" in the same
        /// directory. The check is not atomic, so another writer can still take the name.
        /// </summary>
        public static string MakeUniqueFilePath(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return filePath;
            }

            string directory = Path.GetDirectoryName(filePath);
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            int counter = 1;

            do
            {
                filePath = Path.Combine(directory, $"{fileNameWithoutExt} ({counter}){extension}");
                counter++;
            }
            while (File.Exists(filePath));

            return filePath;
        }

        /// <summary>
        /// The list-based variant checks only the given list, not the disk. Its result is a bare
        /// file name with no directory and no space before the counter, e.g. "report(1).pdf".
        /// </summary>
        public static string MakeUniqueFilePath(string filePath, List<string> existingFiles)
        {
            if (!existingFiles.Contains(filePath))
            {
                return filePath;
            }

            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            int counter = 1;

            do
            {
                filePath = Path.Combine($"{fileNameWithoutExt}({counter}){extension}");
                counter++;
            }
            while (existingFiles.Contains(filePath));

            return filePath;
        }

        internal static Key GetHotKey()
        {
            try
            {
                var val = GetRegistryValue("HotKey");

                if (!empty(val))
                {
                    // Parses the key name case-insensitively, so "f12" works. An unknown name
                    // throws, is logged, and falls back to Backspace.
                    return (Key)Enum.Parse(typeof(Key), val.ToString(), true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error getting modifier key ", ex);
            }
            return Key.Back;
        }

        /// <summary>
        /// Always writes to the current user's key, never to a policy or machine key.
        /// </summary>
        internal static void SetPathRegistry(string key, string value)
        {
            Logger.Info($"Setting {HKEY_CURRENT_USER}{PATH}{key} to {value}");
            SetRegistryValue(HKEY_CURRENT_USER, PATH, key, value);
        }

        /// <summary>
        /// Expands placeholder tokens before environment variables. Example: "appdata_local\Index"
        /// becomes the local AppData folder plus "\Index", and "%TEMP%\x" is expanded by Windows.
        /// If expansion fails, the partially replaced string is returned.
        /// </summary>
        internal static string GetPathRegistry(string valueName)
        {
            var val = GetRegistryValue(valueName);
            if (val == null)
            {
                return null;
            }
            var path = val.ToString();
            try
            {
                path = path.Replace("appdata_local", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                path = path.Replace("appdata_roaming", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                path = path.Replace("appdata_common", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                path = path.Replace("mydocuments", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                return Environment.ExpandEnvironmentVariables(path);
            }
            catch (Exception ex)
            {
                Logger.Error("Error getting Registry path", ex);
            }
            return path;
        }

        /// <summary>
        /// Reads only the current user's key directly and skips the layered lookup. A value that is
        /// not a string gives null.
        /// </summary>
        public static string GetActivationCode()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(PATH))
                {
                    if (key != null)
                    {
                        string userX = key.GetValue("Code") as string;

                        return userX;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error getting activation", ex);
            }
            return null;
        }

        public static void SetActivationCode(string code)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(PATH))
            {
                key.SetValue("Code", code);
            }
        }

        /// <summary>
        /// A License value under the machine key or under either policy key counts. The current
        /// user's own key is not checked.
        /// </summary>
        public static bool HasPolicy()
        {
            try
            {
                if (!empty(GetRegistryValue(HKEY_LOCAL_MACHINE, PATH, "License")))
                {
                    return true;
                }

                if (!empty(GetRegistryValue(HKEY_LOCAL_MACHINE, Base.PATHPOLICY, "License")))
                {
                    return true;
                }

                if (!empty(GetRegistryValue(HKEY_CURRENT_USER, Base.PATHPOLICY, "License")))
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Error checking policy license", ex);
            }
            return false;
        }

        /// <summary>
        /// A string value is returned unchanged. A DWORD gets an "M" suffix, so 2048 becomes
        /// "2048M". Any other type, or no value, gives null.
        /// </summary>
        public static string getMaxRAM()
        {
            var val = GetRegistryValue("MaxRAM");
            if (val is String)
            {
                return (String)val;
            }
            if (val is int)
            {
                return val + "M";
            }
            return null;

        }

        /// <summary>
        /// Unlike isTrue, this accepts "yes" but not "On". The comparison is case-sensitive.
        /// </summary>
        public static bool IsRegistryValue(string key)
        {
            var obj = GetRegistryValue(key);
            if (obj == null)
            {
                return false;
            }

            if ("true".Equals(obj.ToString()) || "yes".Equals(obj.ToString()) || "1".Equals(obj.ToString()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lookup order, first non-blank value wins: user policy, machine policy, user settings,
        /// machine settings, then two fixed EnterpriseClient keys. A value that is only whitespace
        /// counts as missing, so the search moves on.
        /// </summary>
        public static object GetRegistryValue(string key)
        {
            try
            {
                if (key == null)
                {
                    return null;
                }



                // val is always null here, so the first lookup always runs. The empty checks just
                // chain the fallbacks.
                object val = null;

                if (empty(val))
                {
                    val = GetRegistryValue(Base.HKEY_CURRENT_USER, Base.PATHPOLICY, key);
                }
                if (empty(val))
                {
                    val = GetRegistryValue(Base.HKEY_LOCAL_MACHINE, Base.PATHPOLICY, key);
                }

                if (empty(val))
                {
                    val = GetRegistryValue(Base.HKEY_CURRENT_USER, Base.PATH, key);
                }

                if (empty(val))
                {
                    val = GetRegistryValue(Base.HKEY_LOCAL_MACHINE, Base.PATH, key);
                }

                // other apps from belmetra
                if (empty(val))
                {
                    val = GetRegistryValue(HKEY_LOCAL_MACHINE, @"SOFTWARE\WOW6432Node\Melridor\Belmetra22\EnterpriseClient", key);
                }

                if (empty(val))
                {
                    val = GetRegistryValue(HKEY_CURRENT_USER, @"SOFTWARE\Melridor\Belmetra22\EnterpriseClient", key);
                }
                return val;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting Registry value" + ex);
            }
            return null;
        }

        /// <summary>
        /// Works on any object through ToString, so a DWORD 0 is not empty but a blank string is.
        /// </summary>
        public static bool empty(object s)
        {
            if (s == null)
            {
                return true;
            }
            return s.ToString().Trim().Length == 0;
        }

        public static bool notEmpty(object s)
        {
            return !empty(s);
        }
        public static void SetRegistryValue(string valueName, object value)
        {
            SetRegistryValue(Base.HKEY_CURRENT_USER, Base.PATH, valueName, value);
        }

        /// <summary>
        /// A null value deletes the named value; deleting a missing value is not an error. A
        /// non-null value is written with Registry.SetValue, which creates the key if needed.
        /// Errors are only written to the console.
        /// </summary>
        public static void SetRegistryValue(string root, string path, string valueName, object value)
        {
            try
            {
                if (value == null)
                {
                    // The delete path opens the key under CurrentUser whatever root is passed.
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true);
                    if (key != null)
                    {
                        key.DeleteValue(valueName, false);
                        key.Close();
                    }


                }
                else
                {
                    Registry.SetValue((root + path), valueName, value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Reg val " + valueName + " at " + root + path, ex);
            }
        }

        /// <summary>
        /// Returns the first existing of two candidate config folders: one inside a packaged app's
        /// LocalCache\Roaming under local AppData, then one under roaming AppData. Returns null
        /// when neither exists or on error.
        /// </summary>
        public static string MCPConfigDirectory()
        {

            try
            {

                // MCP path for store
                var path = Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "Claude_pzs8sxrjxfjjc", "LocalCache", "Roaming", "Claude"]);

                if (Directory.Exists(path))
                {
                    return path;
                }

                // MCP alt path
                var path2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude");
                if (Directory.Exists(path2))
                {
                    return path2;
                }
                Logger.Info("Claude config directory not found at " + path + " or " + path2);

            }
            catch (Exception ex)
            {
                Logger.Error("Error getting Claude Config Directory", ex);
            }
            return null;

        }

        /// <summary>
        /// Tries the default registry view first. A missing or blank result, or an exception, falls
        /// through to the explicit 64-bit view, so 32-bit processes can still see 64-bit keys.
        /// </summary>
        public static object GetRegistryValue(string root, string path, string valueName)
        {
            try
            {
                var val = Registry.GetValue(root + path, valueName, null);
                if (!empty(val))
                {
                    return val;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Reg val " + valueName + " at " + root + path, ex);
            }
            return GetRegistryValue64(root, path, valueName);
        }
        /// <summary>
        /// Only the two root constants are mapped. Any other root leaves key null, and the
        /// resulting exception is caught and reported as null.
        /// </summary>
        internal static object GetRegistryValue64(string root, string path, string valueName)
        {

            try
            {
                object obj = null;
                RegistryKey key = null;
                if (root.Equals(HKEY_LOCAL_MACHINE))
                {
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                if (root.Equals(HKEY_CURRENT_USER))
                {
                    key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                }
                using RegistryKey hive = key;
                key = key.OpenSubKey(path);
                using RegistryKey subKey = key;
                if (key != null)
                {
                    if (key.GetValue(valueName) != null)
                    {
                        obj = key.GetValue(valueName);
                        key.Close();
                    }
                }
                return obj;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Reg val64 " + valueName + " at " + root + path, ex);
            }
            return null;
        }

        /// <summary>
        /// Fat clients depend on this call, because GetServerUrl never reads the registry for them.
        /// </summary>
        internal static void SetServerUrl(string url)
        {
            serverUrl = url;
        }

        /// <summary>
        /// Loads every file entry fully into memory, keyed by its path inside the archive.
        /// Directory entries end in '/' and are skipped. Two entries with the same full name make
        /// Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, byte[]> ReadZipEntries(string zipFilePath)
        {
            Dictionary<string, byte[]> fileDict = new Dictionary<string, byte[]>();

            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (!entry.FullName.EndsWith("/")) // Skip directories
                    {
                        using (Stream entryStream = entry.Open())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            entryStream.CopyTo(ms);
                            byte[] fileBytes = ms.ToArray();
                            fileDict.Add(entry.FullName, fileBytes);
                        }
                    }
                }
            }
            return fileDict;
        }

        /// <summary>
        /// Works on an in-memory archive. The name must match the entry path exactly, and a missing
        /// entry throws FileNotFoundException rather than returning null.
        /// </summary>
        public static byte[] ReadZipEntry(byte[] zipFileBytes, string filenameInZip)
        {
            using (MemoryStream zipStream = new MemoryStream(zipFileBytes))
            using (ZipArchive archive = new ZipArchive(zipStream))
            {
                ZipArchiveEntry entry = archive.GetEntry(filenameInZip);
                if (entry == null)
                    throw new FileNotFoundException();
                using (Stream entryStream = entry.Open())
                using (MemoryStream ms = new MemoryStream())
                {
                    entryStream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        public static string GetFileDescription(string fileName)
        {
            try
            {
                {
                    string str = getFileDescription(fileName);
                    if (str != null)
                    {
                        // Parentheses are backslash-escaped before returning. When no description
                        // is found, or on error, the result is "".
                        str = str.Replace("(", "\\(")
                                 .Replace(")", "\\)");
                        return str;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error getting file description", ex);
            }
            return "";
        }

        /// <summary>
        /// Follows the shell's file-type lookup: HKCR\.ext gives a ProgID, and HKCR\ProgID's
        /// default value is the friendly name. Example: "a.pdf" with no registered type returns
        /// "PDF". A name without an extension returns null.
        /// </summary>
        private static string getFileDescription(string fileName)
        {
            if (fileName == null) return null;
            RegistryKey extKey = null;
            RegistryKey typeKey = null;
            try
            {
                string extension = Path.GetExtension(fileName).ToLowerInvariant();
                if (extension == null || extension.Length == 0) return null;
                // The uppercase extension without its dot is the fallback at every step where the
                // chain breaks.
                string typeName = extension.Substring(1).ToUpper();
                extKey = Registry.ClassesRoot.OpenSubKey(extension);
                if (extKey == null) return typeName;
                object extVal = extKey.GetValue(null);
                if (!(extVal is string)) return typeName;
                string progId = (string)extVal;
                typeKey = Registry.ClassesRoot.OpenSubKey(progId);
                if (typeKey == null) return typeName;
                object typeVal = typeKey.GetValue(null);
                if (!(typeVal is string)) return typeName;
                return (string)typeVal;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (typeKey != null) typeKey.Close();
                if (extKey != null) extKey.Close();
            }
        }

        /// <summary>
        /// Compares the assembly version with the version recorded at the last start. It rewrites
        /// the file on any difference, so it returns true only once per new version, and also on
        /// the first run when the file does not exist.
        /// </summary>
        internal static bool IsVersionUpdate()
        {
            var versionFile = Path.Combine(GetPaths().dataPath, "belmetra.version");
            var lastStartVersion = File.Exists(versionFile) ? File.ReadAllText(versionFile) : null;
            var currVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (lastStartVersion != currVersion)
            {
                File.WriteAllText(versionFile, currVersion);
                return true;
            }
            return false;
        }

        internal static void Select(string path)
        {
            try
            {

                if (File.Exists(path))
                {
                    // "/select," makes Explorer open the containing folder with the file
                    // highlighted. The quotes keep paths with spaces intact.
                    Process.Start("explorer.exe", @"/select,""" + path + @"""");

                }
                else if (Directory.Exists(path))
                {
                    Process.Start("explorer.exe", @"""" + path + @"""");

                }
                else
                {
                    Logger.Info("Path does not exist: " + path);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error executing process ", ex);
            }
        }

        /// <summary>
        /// ShellExecute opens the path with its registered handler, so documents, folders and URLs
        /// all work. An empty path is logged with a stack trace to show the caller.
        /// </summary>
        internal static void Start(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Logger.Error("Start called with null or empty path\n" + Environment.StackTrace);
                return;
            }
            try
            {
                Process process = new Process
                {
                    StartInfo =
                {
                    UseShellExecute = true, // Use ShellExecute to open the file
                    FileName = path         // Set the file path
                }
                };
                process.Start();
            }
            catch (Exception ex)
            {
                Logger.Error("Error executing process ", ex);
            }
        }
        /// <summary>
        /// Returns a whole percentage clamped to 1..100 for normal progress. A zero total or count
        /// reports 1, and nearly equal values report 100. Example: 3 of 200 is 1.5, Math.Round uses
        /// banker's rounding and gives 2. 1 of 300 rounds to 0 and is lifted to 1. A negative count
        /// gives 0, and a count above the total is capped at 100.
        /// </summary>
        public static int calcPercentage(double total, double count)
        {
            if (total == 0 ||
                count == 0)
            {
                return 1;
            }
            else if (Math.Abs(total - count) < 0.0000001)
            {
                return 100;
            }
            else
            {
                double dPercentage = (count / total) * 100;
                dPercentage = Math.Round(dPercentage, 0);
                if (Math.Abs(dPercentage) > 100)
                {
                    return 100;
                }
                else if (dPercentage < 0)
                {
                    return 0;
                }
                else
                {
                    return Math.Max(1, (int)Math.Abs(dPercentage));
                }
            }
        }

        /// <summary>
        /// Replaces invalid file-name characters with '_', trims, and cuts to 60 characters. The
        /// cut may drop the extension. A null or empty input gets a random 10-character name
        /// instead.
        /// </summary>
        public static string AsFileName(string str)
        {
            try
            {
                if (!string.IsNullOrEmpty(str))
                {
                    // Remove illegal characters for file names
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        str = str.Replace(c, '_');
                    }

                    // Trim whitespace
                    str = str.Trim();

                    // Limit the length of the file name
                    if (str.Length > 60)
                    {
                        str = str.Substring(0, 60);
                    }
                    return str;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error converting string to filename", ex);
            }
            return GenerateRandomString(10);
        }
        public static string AsFileNameNoExtension(string str)
        {
            try
            {
                if (!string.IsNullOrEmpty(str))
                {
                    // Remove illegal characters for file names
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        str = str.Replace(c, '_');
                    }

                    // Trim whitespace
                    str = str.Trim();

                    // Limit the length of the file name
                    if (str.Length > 60)
                    {
                        str = str.Substring(0, 60);
                    }
                    // The extension is removed after truncation, so the last dot within the first
                    // 60 characters counts. Example: "a.b.txt" becomes "a.b". A name whose only
                    // dot is at the start becomes "".
                    int lastDotIndex = str.LastIndexOf('.');
                    if (lastDotIndex >= 0)
                    {
                        // Remove the extension
                        str = str.Substring(0, lastDotIndex);
                    }
                    return str;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error converting string to filename", ex);
            }
            return GenerateRandomString(10);
        }

        internal static bool IsMsiInstall()
        {
            // The value must be the string "msi" exactly; a value of another type never matches.
            return "msi".Equals(Base.GetRegistryValue("InstallType"));
        }

        /// <summary>
        /// Same truthy set as IsRegistryValue. Any lookup error means false.
        /// </summary>
        internal static bool IsBeta()
        {
            try
            {
                var val = Base.GetRegistryValue("Beta");
                if (val != null)
                {
                    return "true".Equals(val.ToString()) || "yes".Equals(val.ToString()) || "1".Equals(val.ToString());
                }
            }
            catch (Exception)
            {
            }
            return false;
        }


        /// <summary>
        /// Removes the database trace file if present. Errors are logged, and the result is false
        /// on every path.
        /// </summary>
        internal static bool DeleteDbTrace()
        {
            try
            {
                var dbTrace = Path.Combine(GetPaths().dataPath, "db\\belmetra.trace.db");
                if (File.Exists(dbTrace))
                {
                    File.Delete(dbTrace);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error check db is locked", ex);
            }
            return false;
        }

        /// <summary>
        /// Tries to open the database file with FileShare.None. Success means no other process
        /// holds it. A sharing-violation message means locked. A missing file or any other error
        /// gives false.
        /// </summary>
        internal static bool IsDbLocked()
        {
            try
            {
                var db = Path.Combine(GetPaths().dataPath, "db\\belmetra.mv.db");

                if (File.Exists(db))
                {

                    try
                    {
                        using (FileStream stream = File.Open(db, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            return false;
                        }
                    }
                    catch (IOException ex)
                    {
                        Logger.Error("Db is locked", ex);
                        if (ex.Message != null && ex.Message.Contains(" used by another process"))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error check db is locked", ex);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error check db is locked", ex);
            }
            return false;
        }

        internal static void SetIndexPort(int v)
        {
            // An int is written by Registry.SetValue as a REG_DWORD under the current user's key.
            SetRegistryValue(Base.HKEY_CURRENT_USER, Base.PATH, "IndexPort", v);
        }

        /// <summary>
        /// A null Policy means no restriction, so settings stay enabled.
        /// </summary>
        internal static bool SettingsEnabled()
        {
            if (App.Policy != null && App.Policy.DisableOptions)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Draws each character uniformly from 62 letters and digits using the shared Random. It is
        /// not cryptographically random.
        /// </summary>
        public static string GenerateRandomString(int length)
        {
            var sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
                sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789"[random.Next("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".Length)]);
            return sb.ToString();
        }

        /// <summary>
        /// Expects OpenSSL's salted layout: the 8-byte "Salted__" marker, an 8-byte salt, then the
        /// ciphertext. Any failure shows a message box and returns null, so callers must check for
        /// null.
        /// </summary>
        public static byte[] DecryptZip(byte[] encryptedData, string filePath, string password)
        {
            try
            {
                // OpenSSL encrypted files must have a minimum size
                if (encryptedData.Length < 16)
                {
                    Logger.Error("Encrypted file too short: " + filePath);
                    _ = MessageBox.Show(
                        $"The file {filePath} is not a valid encrypted ZIP.",
                        "Decryption Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return null;
                }

                // Check for "Salted__" header
                if (Encoding.ASCII.GetString(encryptedData, 0, 8) != "Salted__")
                {
                    Logger.Error("Missing OpenSSL salt header in file: " + filePath);
                    _ = MessageBox.Show(
                        $"The file {filePath} does not contain a valid OpenSSL encryption header.",
                        "Decryption Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return null;
                }

                // Range slices copy bytes 8 to 15 as the salt and everything from byte 16 on as
                // the ciphertext.
                var salt = encryptedData[8..16];
                var cipherText = encryptedData[16..];

                // Derive key and IV using PBKDF2 (SHA256)
                using var kdf = new Rfc2898DeriveBytes(password, salt, 10000, HashAlgorithmName.SHA256);
                // Order matters: the key takes the first 32 derived bytes and the IV the next 16
                // from the same PBKDF2 stream, as OpenSSL derives them together. Swapping the
                // calls would produce garbage.
                var key = kdf.GetBytes(32);
                var iv = kdf.GetBytes(16);
                Logger.Info("Decoding: " + filePath);
                using Aes aes = Aes.Create();
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using var decryptor = aes.CreateDecryptor();
                return decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
            }
            catch (CryptographicException ex)
            {
                Logger.Error("Decryption failed: " + filePath, ex);
                _ = MessageBox.Show(
                    $"Decryption failed for file {filePath}. Wrong password or file corrupted.\n{ex.Message}",
                    "Decryption Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error during decryption: " + filePath, ex);
                _ = MessageBox.Show(
                    $"Error during decryption of {filePath}:\n{ex.Message}",
                    "Decryption Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Kills the process, waits up to 5 s, then falls back to a forced taskkill of the whole
        /// tree and waits again. The finally block always disposes the given Process, so the caller
        /// must not use it afterwards.
        /// </summary>
        public static void Kill(Process process)
        {
            if (process == null)
            {
                return;
            }
            // Set to -1 first so the log still has a value if reading Id throws, for example on a
            // process that never started.
            long processId = -1;
            try
            {
                processId = process.Id;
                if (!process.HasExited)
                {
                    Logger.Info($"Killing process: {processId}");
                    process.Kill();

                    // Wait a bit and check again
                    if (!process.WaitForExit(5000))
                    {
                        Logger.Warn($"Process did not exit in time. Trying taskkill... {processId}");
                        var psi = new ProcessStartInfo
                        {
                            FileName = "taskkill",
                            Arguments = $"/PID {process.Id} /T /F",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        };
                        using (Process taskkill = Process.Start(psi))
                        {
                            taskkill.WaitForExit(5000);
                        }
                        process.WaitForExit(5000);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error killing process {processId}: {ex.Message}");
            }
            finally
            {
                try { process?.Dispose(); } catch (Exception ex) { Logger.Warn($"Error disposing process {processId}: {ex.Message}"); }
            }
        }


        /// <summary>
        /// Divides by 1024 until the value is below 1024 or TB is reached, keeping up to two
        /// decimals. Example: 1536 gives "1.5 KB", 1023 gives "1023 B". Negative sizes stay in
        /// bytes.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < suffix.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {suffix[order]}";
        }

    }




}
