/*
 * Resolves, once at construction, every location the client needs: data, index, log, settings,
 * roaming settings, install folder, the index executable and, for fat clients, the UI package.
 * Each value is chosen by a fixed priority: policy first, then registry entries, then a default
 * under the user profile or beside the executable. The constructor also creates the log folder,
 * records it in the registry and logs the resolved set. For fat clients it then starts a
 * background thread that deletes matching temporary folders and error logs older than a month.
 * Other classes read the internal fields directly, for example logPath in HangReportWriter and
 * dataPath in BelmetraLogger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Threading;
using System.Windows;

namespace Belmetra.Client
{
    public class Paths
    {
        internal string dataPath;
        internal String indexPath;
        internal String logPath;
        internal String settingsPath;
        internal String roamingSettingsPath;
        internal String installPath;
        internal String indexExePath;
        internal String uiPath;

        public Paths()
        {
            init();
        }

        private void init()
        {
            // Data path priority is App.Policy.IndexPath, then registry LocalDataPath, then
            // registry Data, then a subfolder of LocalApplicationData.
            if (App.Policy != null && !Base.empty(App.Policy.IndexPath))
            {
                dataPath = App.Policy.IndexPath;
            }
            else
            {
                dataPath = Base.GetPathRegistry("LocalDataPath");
                if (Base.empty(dataPath))
                {
                    dataPath = Base.GetPathRegistry("Data");
                    if (Base.empty(dataPath))
                    {
                        dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belmetra");
                    }
                }
            }

            if (dataPath == null) {
                MessageBox.Show("Data path is null ");
                Application.Current.Shutdown();
            }
            indexPath = Path.Combine(dataPath, "index");
            // The log folder is always dataPath\log. CreateDirectory does nothing if the folder
            // exists and creates any missing parent folders.
            logPath = Path.Combine(dataPath, "log");
            if (logPath != null && logPath.Length > 0)
            {
                Directory.CreateDirectory(logPath);
            }

            // Settings priority is the policy's SettingsPath, then registry Settings, then the
            // per-user XML file under LocalApplicationData.
            if (App.Policy != null && !Base.empty(App.Policy.SettingsPath))
            {
                settingsPath = App.Policy.SettingsPath;
            }
            else
            {
                settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belmetra\\belmetra-config.xml");
                String settingsPathByRegistry = Base.GetPathRegistry("Settings");
                if (!Base.empty(settingsPathByRegistry))
                {
                    settingsPath = settingsPathByRegistry;
                }
            }
            roamingSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belmetra");

            installPath = (String)Base.GetRegistryValue("InstallFolder");
            if (Base.empty(installPath))
            {
                // Without a registry InstallFolder value, the install path is the folder of the
                // running assembly.
                installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            // The index executable is looked for at installPath\index.exe, then
            // installPath\index\index.exe, then index\index.exe beside installPath's parent. The
            // last choice is used without checking that it exists. For example, with install
            // folder C:\App\bin and neither of the first two files present, the result is
            // C:\App\index\index.exe.
            if (!Base.empty(installPath))
            {
                indexExePath = Path.Combine(installPath, "index.exe");
                if (!File.Exists(indexExePath))
                {
                    indexExePath = Path.Combine(installPath, "index", "index.exe");
                    if (!File.Exists(indexExePath))
                    {
                        indexExePath = Directory.GetParent(installPath).ToString() + "\\index\\index.exe";
                    }
                }
            }

            // The UI package is resolved only for a fat client outside debug. The order is
            // registry UI, then registry Zip, then installPath\webui.zip. A value that is missing
            // on disk or contains index.exe is replaced by installPath\webui.zip and then by a
            // fixed Program Files path. If that file is also missing, Base.Critical is called.
            if (!App.Debug && Base.IsFatClient())
            {
                uiPath = (String)Base.GetRegistryValue("UI");
                if (Base.empty(uiPath))
                {
                    uiPath = (String)Base.GetRegistryValue("Zip");
                    if (Base.empty(uiPath))
                    {
                        uiPath = Path.Combine(installPath, "webui.zip");
                    }
                }
                if (!File.Exists(uiPath) || uiPath.Contains("index.exe"))
                {
                    uiPath = Path.Combine(installPath, "webui.zip");
                }
                if (!File.Exists(uiPath) || uiPath.Contains("index.exe"))
                {
                    uiPath = "C:\\Program Files\\Belmetra\\Desktop\\webui.zip";
                }
                if (!File.Exists(uiPath)) {
                    Base.Critical("Unable to find UI at " + uiPath, null);
                }
            }

            // Written on every construction, so the registry holds the log folder from the most
            // recent resolution.
            Base.SetRegistryValue("LogPath", logPath);
            Logger.Info("Initializing with paths \n" + "dataPath " + dataPath + " \n" + "indexPath " + indexPath + "\n" + "logPath " + logPath + "\n" + "settingsPath " + settingsPath + " \n" + "installPath " + installPath + " \n" + "indexExePath " + indexExePath + " \n" + "uiPath " + uiPath + "  \n");
            // Cleanup runs on a background thread at lowest priority. It does not hold up
            // construction and does not keep the process alive at exit.
            if (Base.IsFatClient()) new Thread(() => {
                CleanTomcat();
                CleanOldLogs();
            }) { IsBackground = true, Priority = ThreadPriority.Lowest }.Start();
        }

        /// <summary>
        /// Returns true only for a fat client outside debug when the settings file is missing or
        /// the registry has no Wizard value. Every call also writes the Wizard entry through
        /// SetPathRegistry, whether or not the wizard is shown.
        /// </summary>
        public Boolean ShouldShowWizard()
        {
            if (!Base.IsFatClient())
            {
                return false;
            }
            bool configured = File.Exists(settingsPath);
            if (configured)
            {
                configured = Base.GetRegistryValue("Wizard") != null;
                Logger.Info("Checking Wizard " + settingsPath + " found file but parse extenseions: " + configured);
            }
            Base.SetPathRegistry("Wizard", "true");
            Logger.Info("Checking Wizard " + settingsPath + ": " + configured);
            return !configured && !App.IsDebug();
        }

        public void SetSettingsLocation(String location)
        {
        }

        /// <summary>
        /// The location is stored in the registry only when the policy has no SettingsPath.
        /// dataPath changes in memory only, so indexPath and logPath keep the values computed at
        /// construction.
        /// </summary>
        public void SetDataLocation(String location)
        {
            if (App.Policy == null || Base.empty(App.Policy.SettingsPath))
            {
                Base.SetPathRegistry("Data", location);
            }
            dataPath = location;
        }

        /// <summary>
        /// Deletes folders whose full path matches the patterns: numbered folders under dataPath
        /// and two numbered forms in the temp folder. IsMatch is unanchored and runs on the whole
        /// path, so a match anywhere in the path counts, and an unescaped '.' matches any
        /// character.
        /// </summary>
        public void CleanTomcat()
        {
            try
            {
                var regex = new System.Text.RegularExpressions.Regex("tomcat.\\d+");
                string[] names = Directory.GetDirectories(dataPath);
                foreach (String name in names)
                {
                    if (regex.IsMatch(name))
                    {
                        try
                        {
                            Logger.Info("deleting " + name);
                            Directory.Delete(name, true);
                        }
                        catch (Exception ee)
                        {
                            Logger.Error("Error deleting " + name, ee);
                        }
                    }
                }
                regex = new System.Text.RegularExpressions.Regex("tomcat-docbase.\\d+.\\d+");
            }
            catch (Exception e)
            {
                Logger.Error("Error cleaning tomcat folders", e);
            }
            CleanupByRegEx("tomcat.\\d+", dataPath);
            CleanupByRegEx("tomcat-docbase.\\d+.\\d+", Path.GetTempPath());
            CleanupByRegEx("tomcat.\\d+.\\d+", Path.GetTempPath());
        }

        /// <summary>
        /// The cutoff is one calendar month before the current local time. Only top-level files in
        /// log\error, where BelmetraLogger writes its APP_ files, are checked, and subfolders are
        /// left alone.
        /// </summary>
        public void CleanOldLogs()
        {
            DateTime cutoff = DateTime.Now.AddMonths(-1);
            string folder = Path.Combine(logPath, "error");
            if (!Directory.Exists(folder))
            {
                return;
            }
            string[] existingFileNames = Directory.GetFiles(folder);
            foreach (String file in existingFileNames)
            {
                try
                {
                    DateTime fileLogTime = File.GetLastWriteTime(file);
                    if (fileLogTime < cutoff)
                    {
                        Logger.Info("Deleting old log file " + file);
                        File.Delete(file);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Error deleting old log file " + file, e);
                }
            }
        }

        /// <summary>
        /// Only direct subfolders of folder are listed. Each deletion has its own catch, so one
        /// locked folder does not stop the rest. The Exists check skips a folder that disappeared
        /// after the listing was taken.
        /// </summary>
        private void CleanupByRegEx(String pattern, String folder)
        {
            try
            {
                Logger.Info("Deleting " + folder + " with " + pattern);
                var regex = new System.Text.RegularExpressions.Regex(pattern);
                string[] names = Directory.GetDirectories(folder);
                foreach (String name in names)
                {
                    if (regex.IsMatch(name))
                    {
                        try
                        {
                            if (Directory.Exists(name))
                            {
                                Logger.Info("deleting " + name);
                                Directory.Delete(name, true);
                            }
                        }
                        catch (Exception ee)
                        {
                            Logger.Error("Error deleting " + name, ee);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error cleaning tomcat folders", e);
            }
        }
    }
}
