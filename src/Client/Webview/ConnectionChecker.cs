/*
 * Blocks the calling thread until the server's /up endpoint returns a success status, then runs
 * the supplied callback on the UI thread. The server URL is read again on every pass, so a URL set
 * while waiting is picked up. A missing or malformed URL, a failed request or a non-success reply
 * each show or update the connecting window, which is created once together with a tray menu, and
 * the check is retried after one second. The window and menu are touched only through
 * Application.Current.Dispatcher. If this ran on the UI thread, the blocking waits would stop that
 * window from repainting between passes. WaitUntilUp waits the same way for a given server with no
 * window, for the fat client's main window and its local index.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using System.Threading.Tasks;
using Belmetra.Client.Operations;

namespace Belmetra.Client.Webview
{
    internal class ConnectionChecker
    {
        
        /// <summary>
        /// A single HttpClient shared by every call, with the default 100-second timeout. A server
        /// that accepts the connection but never answers holds up one pass for that long.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        
        public static void CheckConnection(Action startMainWindowCallback)
        {
            
            Logger.Info("Checking connection");
            ConnectingWindow connectingWindow = null;
            bool isConnected = false;
            TooltipMenuOperations tooltipMenu = null;
            // There is no attempt limit, and the only way out of the loop is a success status.
            while (!isConnected)
            {
                string server = Base.GetServerUrl(true);
                Logger.Info("Checking server " + server);
                if (string.IsNullOrEmpty(server))
                {
                    Logger.Info("No server URL found");
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (connectingWindow == null)
                        {
                            connectingWindow = new ConnectingWindow();
                            connectingWindow.Show();
                            if (tooltipMenu == null) tooltipMenu = new TooltipMenuOperations();
                            Logger.Info("No server URL found. Showing Window");
                        }
                        connectingWindow.UpdateStatus("", Properties.Resources.NoServerUrl);
                    });
                    Task.Delay(1000).Wait();
                    continue;
                }

                // Validate URL format
                if (!Uri.TryCreate(server, UriKind.Absolute, out _))
                {
                    Logger.Error("Invalid server URL format: " + server);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (connectingWindow == null)
                        {
                            connectingWindow = new ConnectingWindow();
                            connectingWindow.Show();
                            if (tooltipMenu == null) tooltipMenu = new TooltipMenuOperations();
                            Logger.Info("Invalid server URL found. Showing Window");
                        }
                        connectingWindow.UpdateStatus("", Properties.Resources.InvalidServerUrl);
                    });
                    Task.Delay(1000).Wait();
                    continue;
                }

                string url = server + "/up";
                try
                {
                    // .Result blocks until the response arrives. A network failure surfaces here
                    // as an AggregateException, and its Message is the text the catch below shows
                    // in the window.
                    var response = httpClient.GetAsync(url).Result;
                    isConnected = response.IsSuccessStatusCode;
                    Logger.Info($"Server {server} is up: {isConnected}: {response.StatusCode} {response.Content}") ;
                    if (!isConnected)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (connectingWindow == null)
                            {
                                connectingWindow = new ConnectingWindow();
                                connectingWindow.Show();
                                if (tooltipMenu == null) tooltipMenu = new TooltipMenuOperations();
                            }
                            connectingWindow.UpdateStatus(server, string.Format(Properties.Resources.ConnectionError, response.StatusCode));
                        });
                    }
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (connectingWindow == null)
                        {
                            connectingWindow = new ConnectingWindow();
                            if (tooltipMenu == null) tooltipMenu = new TooltipMenuOperations();
                            connectingWindow.Show();
                        }
                        connectingWindow.UpdateStatus(server, string.Format(Properties.Resources.ConnectionFailed, ex.Message));
                    });
                }

                // Waits one second after a failed request or a non-success reply. On success the
                // loop condition ends the loop without waiting.
                if (!isConnected)
                {
                    Task.Delay(1000).Wait();
                }
            }

            // Connection successful, switch to main window
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The tray menu closes first and the callback runs next. The connecting window
                // stays open while the callback runs and closes only after it returns.
                tooltipMenu?.Close();
                startMainWindowCallback?.Invoke();
                connectingWindow?.Close();
            });
        }

        /// <summary>Blocks until server's /up returns a success status, trying once a second with no attempt limit.</summary>
        public static void WaitUntilUp(string server)
        {
            while (true)
            {
                try
                {
                    var response = httpClient.GetAsync(server + "/up").Result;
                    Logger.Info($"Server {server} is up: {response.IsSuccessStatusCode}: {response.StatusCode}");
                    if (response.IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Info($"Server {server} is not up yet: {ex.Message}");
                }
                Task.Delay(1000).Wait();
            }
        }
    }
}
