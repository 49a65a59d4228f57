using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Belmetra.Client.Log;
using Belmetra.Client.Operations;
using Microsoft.Web.WebView2.Core;

namespace Belmetra.Client.Webview;

public class WebViewTab : INotifyPropertyChanged
{

    internal CoreWebView2Controller controller;
    internal readonly WebViewOperations model;
    internal MainWindow window;
    public Operations.Operations Operations { get; }
    private readonly CoreWebView2 webView;
    private string header;
    private bool enabled;
    private Theme theme;
    private bool canCloseTab;
    private StaComDispatcher opsDispatcher;
    private double oldY;
    private double oldX;
    public string LogId { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    public event EventHandler<LogEvent> LogEventHandler;

    public event EventHandler Rendered;

    // Set when the renderer is reported unresponsive, cleared once a message arrives again,
    // so recovery can be logged.
    private DateTime? unresponsiveSince;

    // Breadcrumb of recent WebView2 JSON->.NET message activity, included in the
    // hang report. Bounded ring buffer.
    private const int MaxRecentJsCalls = 100;
    private readonly object recentJsCallsLock = new object();
    private readonly Queue<string> recentJsCalls = new Queue<string>();

    public WebViewTab(MainWindow window, CoreWebView2 webView, CoreWebView2Controller controller, WebViewOperations model, string title, Theme theme, string logId)
    {
        this.window = window;
        this.webView = webView;
        this.controller = controller;
        this.model = model;
        Operations = new Operations.Operations(window);
        opsDispatcher = new StaComDispatcher(Operations, this);

        Header = title;
        this.theme = theme;
        model.Tabs.CollectionChanged += Tabs_CollectionChanged;
        LogId = logId;

        this.webView.NewWindowRequested += NewWindowRequested;
        this.webView.PermissionRequested += WebView_PermissionRequested;
        this.webView.ProcessFailed += WebView_ProcessFailed;
        Operations.StartStoreHealthUpdates(this);
    }

    internal void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // A WebMessage arriving means the renderer is alive again after a flagged hang.
        if (unresponsiveSince != null)
        {
            Logger.Error($"WebView2 tab '{Header}' (logId={LogId}) responsive again after {(DateTime.UtcNow - unresponsiveSince.Value).TotalSeconds:F0}s");
            unresponsiveSince = null;
        }
        RecordJsCall($"{DateTime.UtcNow:HH:mm:ss.fff} recv: {Truncate(e.WebMessageAsJson, 500)}");

        // Diagnostic breadcrumbs ({action:"lkDiag",...}) exist only to reach the record above;
        // they aren't real work, so skip them before they hit the dispatcher.
        if (IsDiagnosticBreadcrumb(e.WebMessageAsJson))
        {
            return;
        }

        opsDispatcher.Enqueue(e.WebMessageAsJson);
    }

    private void RecordJsCall(string entry)
    {
        lock (recentJsCallsLock)
        {
            recentJsCalls.Enqueue(entry);
            while (recentJsCalls.Count > MaxRecentJsCalls)
            {
                recentJsCalls.Dequeue();
            }
        }
    }

    internal void RecordProcessed(string json, long elapsedMs)
    {
        RecordJsCall($"{DateTime.UtcNow:HH:mm:ss.fff} done ({elapsedMs}ms): {Truncate(json, 500)}");
    }

    private static bool IsDiagnosticBreadcrumb(string json)
    {
        try
        {
            JsonNode root = JsonNode.Parse(json);
            return root?["action"]?.GetValue<string>() == "lkDiag";
        }
        catch
        {
            return false;
        }
    }

    private static string Truncate(string s, int max)
    {
        return s.Length > max ? s.Substring(0, max) + "..." : s;
    }

    private void WebView_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            // Renderer hang: no recovery, just a loud breadcrumb.
            bool firstTime = unresponsiveSince == null;
            unresponsiveSince ??= DateTime.UtcNow;
            Logger.Error($"WebView2 tab '{Header}' (logId={LogId}) unresponsive for {(DateTime.UtcNow - unresponsiveSince.Value).TotalSeconds:F0}s so far");
            if (firstTime)
            {
                // Snapshot the breadcrumb now, while the ring buffer still holds the call that
                // preceded the hang; the report is written off this event handler.
                string jsCallLog;
                int callCount;
                lock (recentJsCallsLock)
                {
                    jsCallLog = string.Join("\n", recentJsCalls);
                    callCount = recentJsCalls.Count;
                }
                Logger.Error($"WebView2 tab '{Header}' (logId={LogId}) last {callCount} JS calls before hang:\n" + jsCallLog);
                string header = Header;
                string logId = LogId;
                Task.Run(() => HangReportWriter.Write(header, logId, jsCallLog));
            }
            return;
        }
        Logger.Error($"WebView2 process failed for tab '{Header}' (logId={LogId}): kind={e.ProcessFailedKind}, reason={e.Reason}, exitCode={e.ExitCode}, processDescription={e.ProcessDescription}");
    }

    internal void ExecuteScriptAsync(string cmd)
    {
        Application.Current.Dispatcher.InvokeSafeAsync(() =>
        {
            try
            {
                // Stopwatch to measure execution time, log if it is more than 100ms
                var timer = Stopwatch.StartNew();
                webView.ExecuteScriptAsync(cmd);
                timer.Stop();
                if (timer.ElapsedMilliseconds > 100)
                {
                    Logger.Info($"Executed script in {timer.ElapsedMilliseconds} ms: {cmd}");
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error executing script: " + cmd, e);
            }
        }, DispatcherPriority.Background);
    }
    private void WebView_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
        {
            e.State = CoreWebView2PermissionState.Allow;
            e.Handled = true;
        }
    }
    private void NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        if (controller != null)
        {
            if (e.Uri.StartsWith("http://") || e.Uri.StartsWith("https://"))
            {
                e.Handled = true;
                // Open the URL in the default web browser
                Base.Start(e.Uri);
            }
        }
    }

    public string Header
    {
        get => header;
        set
        {
            if (header != value)
            {
                header = value;
                OnPropertyChanged(nameof(Header));
            }
        }
    }

    public Theme Theme
    {
        get => theme;
        set
        {
            if (theme != value)
            {
                theme = value;
                OnPropertyChanged("Theme");
            }
        }
    }

    public bool Enabled
    {
        get => enabled;
        set
        {
            if (enabled != value)
            {
                enabled = value;
                OnPropertyChanged(nameof(Enabled));
            }
        }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    internal void OpenDevToolsWindow()
    {
        Application.Current.Dispatcher.InvokeSafeAsync(() =>
        {
            webView.OpenDevToolsWindow();
        });
    }

    public void Message(string id, bool error, MessageParams param = null)
    {
        if (param == null)
        {
            param = new MessageParams();
        }
        try
        {
            string completeCmd = "window.BelmetraUI.showMessage( {id:'" +
                                 id + "', error: " +
                                 (error ? "true" : "false") + ", name:'" +
                                 WebViewOperations.EscapeString(param.Name) +
                                 "', Count:" + param.Count.ToString() + "})";
            ExecuteScriptAsync(completeCmd);
        }
        catch (Exception e)
        {
            Logger.Error("Error showing message", e);
        }
    }

    public void Progress(string operation, int total, int count, string name = null)
    {
        int percent = Base.calcPercentage(total, count);
        Progress(operation, percent, name, count == -1);
    }

    public void Progress(string operation = null, double pct = 100, string name = null)
    {
        Progress(operation, pct, name, false);
    }

    public void Progress(string operation, double pct, string name, bool indeterminate)
    {
        Logger.Info("Progress " + pct + "%");
        try
        {
            bool visible = operation != null && pct < 100;
            string nameParam = name == null ? "" : $", name: '{WebViewOperations.EscapeString(name)}'";
            string jsonParams = $"{{visible: {(visible ? "true" : "false")}, id:'{WebViewOperations.EscapeString(operation)}', value: {(int)pct}, indeterminate: {(indeterminate ? "true" : "false")}{nameParam}}}";
            string cmd = string.Format("window.BelmetraUI.showProgress({0})", jsonParams);
            ExecuteScriptAsync(cmd);
        }
        catch (Exception e)
        {
            Logger.Error("Error showing process ", e);
        }
    }

    public void FocusSearch()
    {
        ExecuteScriptAsync("window.BelmetraUI.focusSearch()");
    }

    private void ConsoleMessage(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            if (e != null && e.ParameterObjectAsJson != null)
            {
                var data = e.ParameterObjectAsJson;
                // Avoid gui lockup, move processing to a seperate thread
                Task.Run(() =>
                {
                    HandleConsoleMessage(data);
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error handling console message", ex);
        }
    }

    private void HandleConsoleMessage(string data)
    {
        try
        {

            var root = JsonNode.Parse(data);
            if (root != null && root["args"] != null)
            {
                var args = root["args"];
                foreach (JsonNode arg in args.AsArray())
                {
                    LogLevel level = root["type"] != null && root["type"].ToString().Equals("info", StringComparison.CurrentCultureIgnoreCase) ? LogLevel.Info : LogLevel.Error;
                    string value = arg["value"] == null ? "" : arg["value"].ToString();
                    LogEvent e = new LogEvent(LogEventType.Web, value, level, DateTime.Now, LogId);
                    var stackTrace = root["stackTrace"];
                    if (stackTrace != null && stackTrace["callFrames"] != null)
                    {
                        List<string> stack = new List<string>();
                        foreach (var frame in stackTrace["callFrames"].AsArray())
                        {
                            if (frame["functionName"] != null && frame["lineNumber"] != null)
                            {
                                stack.Add(frame["functionName"]?.ToString() + ": " + frame["lineNumber"]?.ToString());
                            }
                            else
                            {
                                stack.Add("<Unknown location>");
                            }
                        }
                        e.Stack = stack;
                    }
                    LogEventHandler?.Invoke(this, e);
                }
            }
        }
        catch (Exception)
        {
            // ignore
        }
    }

    internal void recalcBounds()
    {
        DpiScale DpiScale = VisualTreeHelper.GetDpi(window);
        var topMargin = 28 + 4 / DpiScale.DpiScaleY;


        double width = window.ActualWidth - (4 * DpiScale.DpiScaleX);
        double height = window.ActualHeight - topMargin;

        double left = 0;
        double top = 28;
        var margin = model.Margin;
        top += margin.Top;
        left += margin.Left;

        controller.BoundsMode = CoreWebView2BoundsMode.UseRawPixels;
        controller.ShouldDetectMonitorScaleChanges = false;
        controller.RasterizationScale = DpiScale.DpiScaleY;

        controller.Bounds =
            new System.Drawing.Rectangle(
                (int)(left * DpiScale.DpiScaleX),
                (int)(top * DpiScale.DpiScaleY),
                (int)(width * DpiScale.DpiScaleX),
                (int)(height * DpiScale.DpiScaleY));
        controller.NotifyParentWindowPositionChanged();
        controller.IsVisible = true;

        if (oldX != 0 && oldY != 0)
        {
            if (oldX != DpiScale.DpiScaleX || oldY != DpiScale.DpiScaleY)
            {
                oldX = DpiScale.DpiScaleX;
                oldY = DpiScale.DpiScaleY;
            }

        }

        oldX = DpiScale.DpiScaleX;
        oldY = DpiScale.DpiScaleY;
    }

    internal void Focus()
    {
        try
        {
            recalcBounds();

            Task.Delay(100).ContinueWith(_ =>
            {

                Application.Current.Dispatcher.Invoke(() =>
            {
                controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
                FocusSearch();
            });
        });

        }
        catch (Exception)
        {

        }
    }

    internal void UnHide()
    {
        int index = model.findTab(this);
        Application.Current.Dispatcher.Invoke(() =>
        {
        }, DispatcherPriority.Background);
        if (index <= 0)
        {
            Application.Current.Dispatcher.Invoke(() =>
                {
                    controller.IsVisible = true;
                    window.UnHide();
                    Focus();
                    model.Loading = false;
                }, DispatcherPriority.Background);
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Focus();
            });
        }

        enabled = true;
        model.Tabs.Add(this);
        model.SelectedIndex = model.Tabs.Count - 1;
        OnRendered();
    }

    internal void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        webView.NavigationCompleted -= CoreWebView2_NavigationCompleted;
        Task.Delay(200).ContinueWith(_ =>
        {
            UnHide();

        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    internal async Task EnableLog()
    {
        this.webView.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived += ConsoleMessage;
        await webView.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
    }

    protected virtual void OnRendered()
    {
        Rendered?.Invoke(this, EventArgs.Empty);
    }

    private void Tabs_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        CanCloseTab = this.model.Tabs.Count > 1;
    }

    public bool CanCloseTab
    {
        get => canCloseTab;
        set
        {
            canCloseTab = value;
            OnPropertyChanged(nameof(CanCloseTab));
        }
    }

    internal void ShowReport()
    {
        ExecuteScriptAsync("window.BelmetraUI.showReport()");
    }

    internal void ShowSettings()
    {
        ExecuteScriptAsync("window.BelmetraUI.showSettings()");
    }

    internal void PostWebMessageAsJson(string json)
    {
        Application.Current.Dispatcher.InvokeSafeAsync(() =>
        {
            try
            {
                webView.PostWebMessageAsJson(json);
            }
            catch (Exception e)
            {
                Logger.Error("Error posting web message as JSON: " + json, e);
            }
        }, DispatcherPriority.Background);
    }

    internal void Reload()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (webView.Profile != null)
            {
                webView.Profile.ClearBrowsingDataAsync();
            }
            webView.Reload();
        });
    }

    internal void Dispose()
    {
        webView.WebMessageReceived -= CoreWebView2_WebMessageReceived;
        webView.NavigationCompleted -= CoreWebView2_NavigationCompleted;
        webView.ProcessFailed -= WebView_ProcessFailed;
        webView.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived -= ConsoleMessage;
        model.Tabs.CollectionChanged -= Tabs_CollectionChanged;
        opsDispatcher?.Dispose();
        Operations?.StopStoreHealthUpdates();
    }

    public async Task<List<Cookie>> GetCookies(string url)
    {
        try
        {
            return await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                var result = new List<Cookie>();
                var cookies = await webView.CookieManager.GetCookiesAsync(url);
                foreach (var cookie in cookies)
                {
                    if( cookie.Name.Equals("jsessionid", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(cookie.ToSystemNetCookie());
                    }
                }
                return result;
            });
        }
        catch (Exception e)
        {
            Logger.Error("Error getting cookies for " + url, e);
            return new List<Cookie>();
        }
    }
    public async Task<List<Cookie>> GetCookiesNoDispatch(string url)
    {
        try
        {
            var result = new List<Cookie>();
            var cookies = await webView.CookieManager.GetCookiesAsync(url);
            foreach (var cookie in cookies)
            {
                if( cookie.Name.Equals("jsessionid", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(cookie.ToSystemNetCookie());
                }
            }
            return result;
        }
        catch (Exception e)
        {
            Logger.Error("Error getting cookies for " + url, e);
            return new List<Cookie>();
        }
    }
}

public class AddTabCommand : ICommand
{
    private readonly WebViewOperations model;
    private bool isExecuting;

    public AddTabCommand(WebViewOperations model)
    {
        this.model = model;
        isExecuting = false;
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter)
    {
        return !isExecuting;
    }

    public async void Execute(object parameter)
    {
        isExecuting = true;
        model.Loading = true;
        OnCanExecuteChanged();

        var tab = await this.model.Add();
        if (tab != null)
        {
            await WaitForRenderedAsync(tab);
        }
        isExecuting = false;
        model.Loading = false;
        OnCanExecuteChanged();
    }

    private static Task WaitForRenderedAsync(WebViewTab tab)
    {
        var tcs = new TaskCompletionSource<bool>();

        EventHandler renderedHandler = null;
        renderedHandler = (sender, args) =>
        {
            tab.Rendered -= renderedHandler;
            tcs.SetResult(true);
        };
        tab.Rendered += renderedHandler;

        return tcs.Task;
    }

    protected virtual void OnCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
