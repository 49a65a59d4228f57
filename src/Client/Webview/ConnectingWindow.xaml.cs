/*
 * Status window shown while the client waits for its server. It sets a fixed title and lets any
 * thread replace the URL and error lines.
 */
using System.Windows;
using System.Net.Http;
using Belmetra.Client.Operations;

namespace Belmetra.Client.Webview
{
    public partial class ConnectingWindow : Window
    {
        public ConnectingWindow()
        {
            InitializeComponent();
            TitleText.Text = Properties.Resources.ConnectingToBelmetra;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the text updates on the window's thread and blocks until they
        /// finish, so this method can be called from a background thread.
        /// </summary>
        public void UpdateStatus(string url, string status)
        {
            Logger.Info("ConnectingWindow.UpdateStatus " + url + " " + status);
            Dispatcher.Invoke(() =>
            {
                UrlText.Text = url;
                ErrorText.Text = status;
            });
        }
    }
}
