/*
 * Keeps the fat client current: records the version that started, and in the background asks the
 * vendor's version service for the latest version. When a newer one is out, it offers the download
 * page and stops the index before opening it. Policy DisableUpdates and MSI installs turn the check off.
 */
using System.Net.Http;
using System.Reflection;
using System.Windows;

namespace Belmetra.Client.Update
{
    public class UpdateManager
    {
        private readonly IndexService indexService;

        public UpdateManager(IndexService indexService)
        {
            this.indexService = indexService;
            if (App.Policy.DisableUpdates || Base.IsMsiInstall())
            {
                Logger.Info("Update check disabled");
                return;
            }
            Task.Run(CheckForUpdate);
        }

        public static void UpdateVersionIfNewer()
        {
            try
            {
                if (Base.IsVersionUpdate())
                {
                    Logger.Info("Started a new version " + Assembly.GetExecutingAssembly().GetName().Version);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error recording the version", ex);
            }
        }

        private async Task CheckForUpdate()
        {
            try
            {
                using var client = new HttpClient();
                string latest = (await client.GetStringAsync(Constants.VERSION_URL)).Trim();
                var current = Assembly.GetExecutingAssembly().GetName().Version;
                if (!Version.TryParse(latest, out var latestVersion) || latestVersion <= current)
                {
                    Logger.Info("No update: latest version " + latest + ", running " + current);
                    return;
                }
                Logger.Info("Update available: " + latestVersion);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var answer = MessageBox.Show($"Belmetra {latestVersion} is available. Download it now?", "Belmetra",
                        MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (answer == MessageBoxResult.Yes)
                    {
                        indexService?.Stop();
                        Base.Start(Constants.DOWNLOAD_URL);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Error checking for updates", ex);
            }
        }
    }
}
