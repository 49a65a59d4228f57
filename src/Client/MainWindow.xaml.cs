/*
 * The client's main window: the web UI in WebView2 tabs below a tab strip, a tray menu and the
 * global hotkey. Closing hides it to the tray unless the settings say to exit. Searches from the
 * command line or from another instance are posted to the selected tab's page. In the fat client
 * the first tab waits for the local index to answer, with the connecting texts shown meanwhile.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using Belmetra.Client.Log;
using Belmetra.Client.Operations;
using Belmetra.Client.Webview;
using static galvetia.BelmetraIpc;

namespace Belmetra.Client
{
    public partial class MainWindow : Window
    {
        public WebViewOperations model;
        private readonly TooltipMenuOperations tooltipMenu;
        private bool exiting;

        public MainWindow(string url, WizardMode wizard, LogModel logModel)
        {
            InitializeComponent();
            model = new WebViewOperations(this, url, logModel);
            DataContext = model;
            CookieManager.LoadCookies();
            tooltipMenu = new TooltipMenuOperations(this);
            new HotkeyOperations(this).Register(App.Policy.Hotkey);
            SizeChanged += (s, e) => model.SelectedTab?.recalcBounds();
            Closing += MainWindow_Closing;

            if (wizard == WizardMode.ShowSplash)
            {
                App.Minimize = false;
            }
            if (App.Minimize)
            {
                new WindowInteropHelper(this).EnsureHandle();
            }
            else
            {
                Show();
            }
            AddFirstTab(url);
        }

        /// <summary>In the fat client, waits off the UI thread for the local index to answer before the first navigation.</summary>
        private async void AddFirstTab(string url)
        {
            if (Base.IsFatClient())
            {
                ConnectingHeader.Text = Properties.Resources.connectingHeader;
                ConnectingMessage.Text = Properties.Resources.connectingMessage.Replace("<br>", "");
                Connecting.Visibility = Visibility.Visible;
                await Task.Run(() => ConnectionChecker.WaitUntilUp(url));
            }
            var tab = await model.Add();
            if (tab != null)
            {
                tab.Rendered += FirstTab_Rendered;
            }
        }

        private void FirstTab_Rendered(object sender, EventArgs e)
        {
            ((WebViewTab)sender).Rendered -= FirstTab_Rendered;
            Connecting.Visibility = Visibility.Collapsed;
            var searchParams = App.SearchParams;
            if (searchParams == null)
            {
                return;
            }
            if (searchParams.Command == COMMAND_SETTINGS)
            {
                ShowSettings();
            }
            else if (searchParams.Query != null || searchParams.Subject != null || searchParams.From != null
                     || searchParams.To != null || searchParams.Exclude != null)
            {
                Query(searchParams);
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (exiting)
            {
                return;
            }
            e.Cancel = true;
            if (Base.MinimizeOnClose())
            {
                Hide();
            }
            else
            {
                Exit();
            }
        }

        public void Query(BelmetraParams parameters)
        {
            App.Minimize = false;
            UnHide();
            var tab = model.SelectedTab;
            if (tab == null)
            {
                Logger.Info("No tab to post the search to: " + parameters);
                return;
            }
            Operations.Operations.PostMessage(tab, parameters);
        }

        public void ShowSettings()
        {
            if (!Base.SettingsEnabled())
            {
                Logger.Info("Settings are disabled by policy");
                return;
            }
            App.Minimize = false;
            UnHide();
            model.SelectedTab?.ShowSettings();
        }

        public void ShowReport()
        {
            App.Minimize = false;
            UnHide();
            model.SelectedTab?.ShowReport();
        }

        public void Refresh()
        {
            model.SelectedTab?.Reload();
        }

        public void ToggleHideStatus()
        {
            if (IsVisible && WindowState != WindowState.Minimized && IsActive)
            {
                Hide();
            }
            else
            {
                App.Minimize = false;
                UnHide();
            }
        }

        /// <summary>Shows the window in front, unless the client was started minimized and not opened since.</summary>
        public void UnHide()
        {
            if (App.Minimize)
            {
                return;
            }
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            model.SelectedTab?.Focus();
        }

        public void Exit()
        {
            exiting = true;
            foreach (var tab in model.Tabs)
            {
                tab.Dispose();
            }
            HotkeyManager.Stop();
            tooltipMenu.Close();
            Application.Current.Shutdown();
        }
    }
}
