/*
 * The main window's tabs: each tab is a WebView2 controller in the window, below the tab strip,
 * showing the web UI. It also builds the server URLs of the documents API and escapes text for
 * the JavaScript that WebViewTab runs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Belmetra.Client.Log;
using Microsoft.Web.WebView2.Core;

namespace Belmetra.Client.Webview;

public class WebViewOperations : INotifyPropertyChanged
{
    /// <summary>
    /// Static, so every WebViewOperations instance and every tab shares one environment. It is
    /// created on the first successful Add, over the folder from UserDataFolder.
    /// </summary>
    private static CoreWebView2Environment environment;
    private readonly MainWindow window;
    private readonly string url;
    private readonly LogModel logModel;
    /// <summary>
    /// -1 means no tab is selected; SelectedTab then gives null.
    /// </summary>
    private int selectedIndex = -1;
    private bool loading;
    /// <summary>
    /// Only ever incremented, so tab names run "tab1", "tab2" and so on, and a closed tab's name is
    /// never reused.
    /// </summary>
    private int tabCount;

    public WebViewOperations(MainWindow window, string url, LogModel logModel)
    {
        this.window = window;
        this.url = url;
        this.logModel = logModel;
        AddTabCommand = new AddTabCommand(this);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public ObservableCollection<WebViewTab> Tabs { get; } = new ObservableCollection<WebViewTab>();

    public ICommand AddTabCommand { get; }

    public Thickness Margin { get; set; }

    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            selectedIndex = value;
            // Shows only the controller at value and hides the rest. With three tabs, value 1
            // shows the middle one. A value out of range, such as -1, hides them all and leaves
            // SelectedTab null, so nothing takes focus.
            for (int i = 0; i < Tabs.Count; i++)
            {
                Tabs[i].controller.IsVisible = i == value;
            }
            SelectedTab?.Focus();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedIndex)));
        }
    }

    /// <summary>
    /// The bounds check turns -1, or an index left over after tabs were removed, into null instead
    /// of throwing.
    /// </summary>
    public WebViewTab SelectedTab => selectedIndex >= 0 && selectedIndex < Tabs.Count ? Tabs[selectedIndex] : null;

    public bool Loading
    {
        get => loading;
        set
        {
            loading = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Loading)));
        }
    }

    public int findTab(WebViewTab tab)
    {
        // Add does not put its tab into Tabs, so a tab fresh from Add gives -1 here until it has
        // been added.
        return Tabs.IndexOf(tab);
    }

    /// <summary>Opens the web UI in a new tab; the tab joins Tabs once its page has rendered.</summary>
    public async Task<WebViewTab> Add()
    {
        try
        {
            // A null browser folder makes WebView2 use the installed runtime. ??= creates the
            // environment once; later tabs reuse it.
            environment ??= await CoreWebView2Environment.CreateAsync(null, UserDataFolder());
            // EnsureHandle creates the window's HWND if it does not exist yet, so a tab can be
            // hosted before the window is shown.
            var controller = await environment.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(window).EnsureHandle());
            var webView = controller.CoreWebView2;
            // Pre-increment, so the first tab is named "tab1".
            var tab = new WebViewTab(window, webView, controller, this, "Belmetra", Theme.DEFAULT, "tab" + ++tabCount);
            // The handlers are attached before Navigate, so the first page's messages and
            // completion reach the tab.
            webView.WebMessageReceived += tab.CoreWebView2_WebMessageReceived;
            webView.NavigationCompleted += tab.CoreWebView2_NavigationCompleted;
            tab.LogEventHandler += logModel.LogEvent;
            if (App.EnableLog)
            {
                await tab.EnableLog();
            }
            // The bounds are set before navigating, so the page renders at its final size in the
            // window.
            tab.recalcBounds();
            webView.Navigate(url);
            return tab;
        }
        catch (Exception ex)
        {
            Logger.Error("Error adding tab for " + url, ex);
            // Clears the loading state, since no page will finish loading. Callers must handle the
            // null result.
            Loading = false;
            return null;
        }
    }

    public void ShowDevTools()
    {
        SelectedTab?.OpenDevToolsWindow();
    }

    /// <summary>Escapes text for a single-quoted JavaScript string literal.</summary>
    public static string EscapeString(string text)
    {
        if (text == null) return "";
        // Backslashes are doubled first, because a later pass would otherwise double the
        // backslashes added for quotes. For example, a'b becomes a\'b.
        return text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
    }

    /// <summary>
    /// The server URL of path, with each "{name}" placeholder filled from parameters and the other
    /// parameters added as the query string.
    /// </summary>
    public static string DocUrl(string path, Dictionary<string, object> parameters)
    {
        var query = new List<string>();
        foreach (var parameter in parameters)
        {
            // Booleans become lowercase "true"/"false", where Convert.ToString would give "True".
            // Other values use the invariant culture, so 1.5 stays "1.5" rather than "1,5", and a
            // null value becomes "". The value is then URL-escaped.
            string value = Uri.EscapeDataString(parameter.Value is bool b ? (b ? "true" : "false") : Convert.ToString(parameter.Value, CultureInfo.InvariantCulture));
            string placeholder = "{" + parameter.Key + "}";
            // With path "/docs/{id}" and the parameters id=7 and open=true, id fills the
            // placeholder and open goes into the query, giving "/docs/7?open=true". Every
            // occurrence of a placeholder is replaced.
            if (path.Contains(placeholder))
                path = path.Replace(placeholder, value);
            else
                query.Add(Uri.EscapeDataString(parameter.Key) + "=" + value);
        }
        // The "?" is added only when some parameter had no placeholder.
        return Base.GetServerUrl() + path + (query.Count > 0 ? "?" + string.Join("&", query) : "");
    }

    public static void ClearCache()
    {
        try
        {
            // Deletes recursively. Any failure, for example a folder in use or not there, is only
            // logged.
            Directory.Delete(UserDataFolder(), true);
            Logger.Info("WebView2 cache cleared");
        }
        catch (Exception ex)
        {
            Logger.Error("Error clearing the WebView2 cache", ex);
        }
    }

    private static string UserDataFolder()
    {
        return Path.Combine(Base.GetPaths().dataPath, "WebView2");
    }
}
