/*
 * Shows the application's logs in a window whose tab strip selects what is displayed. Changing
 * tabs calls UpdateLog, which maps the selected index either to a LogEventType filtered from
 * App.LogModel or to stack text awaited from IndexService, and writes the result to the Log text
 * box. The Tabs list must keep the order of the indices UpdateLog checks. Clear and Save act on
 * App.LogModel, and closing only hides the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belmetra.Client.Webview;
using Microsoft.Win32;

namespace Belmetra.Client.Log
{
    public partial class LogWindow : Window
    {
        readonly WebViewOperations webView;
        /// <summary>
        /// May be null; UpdateLog checks it before the tabs that need it and falls through to the
        /// App log otherwise.
        /// </summary>
        readonly IndexService indexService;

        public ObservableCollection<string> Tabs { get; set; } = null!;

        public LogWindow(WebViewOperations webView, IndexService indexService)
        {
            InitializeComponent();
            // Runs before indexService is assigned, so here only indices 1 and 4 reach their own
            // branches and every other index shows the App log.
            UpdateLog();

            this.webView = webView;
            this.indexService = indexService;

            DataContext = this;
            Tabs = [];
            UpdateTabs();
            // Any change in the web view's tab collection rebuilds this list, and the handler
            // stays attached because the window is only ever hidden, not closed.
            webView.Tabs.CollectionChanged += Tabs_CollectionChanged;
        }

        private void UpdateTabs()
        {
            // Rebuilds the same eight names in a fixed order; position matters because UpdateLog
            // chooses what to show by SelectedIndex, e.g. index 5 is Index Stack.
            Tabs.Clear();
            Tabs.Add("Client");
            Tabs.Add("Index");
            Tabs.Add("Preview");
            Tabs.Add("Processor");
            Tabs.Add("Web");
            Tabs.Add("Index Stack");
            Tabs.Add("Preview Stack");
            Tabs.Add("Processor Stack");
        }

        private void Tabs_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateTabs();
        }

        private string Format(List<string> list)
        {
            return string.Join(Environment.NewLine, list);
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as list boxes, so only the
            // tab control's own change reloads the log.
            if (e.Source is TabControl)
            {
                UpdateLog();
            }
        }
        

        /// <summary>
        /// Called from the constructor and from an event handler; every exception is caught here
        /// and shown as text, since none can reach a caller.
        /// </summary>
        private async void UpdateLog()
        {
            try
            {
                if (tabControl.SelectedIndex == 1)
                {
                    Display(LogEventType.Index);
                    return;
                }
                else if (tabControl.SelectedIndex == 2 && indexService != null)
                {
                    Display(LogEventType.Preview);
                    return;
                }
                else if (tabControl.SelectedIndex == 3 && indexService != null)
                {
                    Display(LogEventType.Process);
                    return;
                }
                else if (tabControl.SelectedIndex == 4)
                {
                    Display(LogEventType.Web);
                    return;
                }
                else if (tabControl.SelectedIndex == 5 && indexService != null)
                {
                    Display(await indexService.GetStack(IndexService.ServiceType.Index));
                    return;
                }
                else if (tabControl.SelectedIndex == 6 && indexService != null)
                {
                    Display(await indexService.GetStack(IndexService.ServiceType.Preview));
                    return;
                }
                else if (tabControl.SelectedIndex == 7 && indexService != null)
                {
                    Display(await indexService.GetStack(IndexService.ServiceType.Process));
                    return;
                }
                else
                    Display(LogEventType.App);
            }
            catch (Exception ex)
            {
                // Errors, including those from GetStack, replace the log text so they are visible
                // in the window.
                Log.Text = ex.ToString();
            }
        }

        void Button_Clear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Empties the box before the model, so the view is blank even if clearing the
                // model throws.
                Display("");
                App.LogModel.Clear();
            }
            catch (Exception ex)
            {
                Log.Text = ex.ToString();
            }
        }
        
        private void Display(string logs)
        {
            Log.Text = logs;
        }

        private void Display(LogEventType eventType, string? logId = null)
        {
            try
            {
                Log.Text = null;
                string log = "";
                var logList = App.LogModel.Logs(eventType);
                //only show the last 1000
                if (logList.Count() > 1000)
                    logList = logList.Skip(logList.Count() - 1000).ToList();
                // Trimmed to the last 1000 entries: with 1500, Skip(500) keeps entries 501 to
                // 1500. A null logId keeps every entry; otherwise only entries whose Source equals
                // it are kept.
                foreach (var logItem in logList)
                    if (logItem.Source == logId || logId == null)
                    {
                        log += logItem.Message + Environment.NewLine;
                    }
                Log.Text = log;
            }
            catch (Exception ex)
            {
                Logger.Error("Error showing log", ex);
            }
        }

        void Button_Console_Click(object sender, RoutedEventArgs e)
        {
            webView.ShowDevTools();
        }

        async void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so a second save cannot start while the dialog or write is running; it is
            // re-enabled on cancel and after the task below returns.
            SaveButton.IsEnabled = false;
            try
            {
                SaveFileDialog sfd = new()
                {
                    OverwritePrompt = true,
                    FileName = "belmetra_log.zip",
                    DefaultExt = ".zip",
                    Filter = "Zip Files (*.zip)|*.zip"
                };

                if (sfd.ShowDialog() != true)
                {
                    SaveButton.IsEnabled = true;
                    return;
                }


                string? filename = sfd.FileName;

                if (filename != null)
                {
                    // The lambda does not await WriteLogAsync, so this task finishes when that
                    // call returns.
                    await Task.Factory.StartNew(() =>
                    {
                        App.LogModel.WriteLogAsync(filename);
                    });
                    SaveButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving log", ex);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps the window, its log text and its handlers
            // alive so it can be shown again.
            Visibility = Visibility.Hidden;
            e.Cancel = true;
        }

    
    }
}
