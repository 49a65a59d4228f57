/*
 * Owns the tray icon and its context menu and routes menu choices to the main window. The
 * constructor taking MainWindow builds the full menu, whose entries depend on settings, client
 * mode, server URL, beta status and policy. The parameterless constructor builds an exit-only menu
 * that shuts the application down directly. The icon lives in a static field, so each new instance
 * replaces the shared icon, and Close or OnExit release it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using Belmetra.Client.Log;
using Belmetra.Client.Properties;
using static System.IO.Path;

namespace Belmetra.Client.Operations;

internal class TooltipMenuOperations
{
    /// <summary>
    /// Static, which lets the static OnExit reach and dispose it.
    /// </summary>
    private static NotifyIcon? ni;
    private static EventHandler? balloonTipClicked;
    private LogWindow? logWindow;
    private readonly MainWindow mainWindow;


    public TooltipMenuOperations(MainWindow mainWindow)
    {
        ni = new NotifyIcon();
        ni.Icon = Resources.belmetra;
        ni.Visible = true;
        ni.ContextMenuStrip = new ContextMenuStrip();
        ni.ContextMenuStrip.Items.Add(Resources.open, null, MenuOpen_Click!);
        if (Base.SettingsEnabled())
        {
            ni.ContextMenuStrip.Items.Add(Resources.settings, null, MenuSettings_Click!);
            // DevTools appears only when settings are enabled, the client is not a fat client, and
            // the server URL contains "controller" in any letter case.
            if (Base.IsFatClient() == false && !string.IsNullOrEmpty(Base.GetServerUrl()) &&
                Base.GetServerUrl()!.ToLower().Contains("controller"))
            {
                ni.ContextMenuStrip.Items.Add(new ToolStripSeparator());
                ni.ContextMenuStrip.Items.Add("DevTools", null, MenuConsole_Click!);
                ni.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            }
        }

        ni.ContextMenuStrip.Items.Add(Resources.exit, null, MenuExit_Click!);
        if (Base.IsBeta())
        {
            ni.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            ni.ContextMenuStrip.Items.Add("Open In Browser", null, MenuOpenInBrowser_Click!);
            ni.ContextMenuStrip.Items.Add(Resources.refresh, null, MenuRefresh_Click!);
            // The report entry needs beta mode and either no policy or a policy that does not set
            // DisableReport.
            if (App.Policy == null || !App.Policy.DisableReport)
            {
                ni.ContextMenuStrip.Items.Add(Resources.reportIssue, null, MenuReport_Click!);
            }
        }

        // NotifyIcon passes MouseEventArgs to Click, so the cast tells which button was used. A
        // right click opens the menu; any other button shows the main window.
        ni.Click += (sender, e) =>
        {
            if (((MouseEventArgs)e!).Button == MouseButtons.Right)
                ni.ContextMenuStrip.Show();
            else
            {
                App.Minimize = false;
                mainWindow.UnHide();
            }
        };
        // The field is assigned after the menu handlers are attached; those handlers read it only
        // when an item is clicked.
        this.mainWindow = mainWindow;
    }

    public TooltipMenuOperations()
    {
        ni = new NotifyIcon();
        ni.Icon = Resources.belmetra;
        ni.Visible = true;
        ni.ContextMenuStrip = new ContextMenuStrip();
        ni.ContextMenuStrip.Items.Add(Resources.exit, null, MenuExit2_Click!);
    }

    private void MenuReport_Click(object sender, EventArgs e)
    {
        mainWindow.ShowReport();
    }

    /// <summary>
    /// An empty title falls back to a default title, and the balloon is shown with a 5000 ms
    /// timeout.
    /// </summary>
    public void notify(string title, string text, Action callback)
    {
        ni.BalloonTipTitle = Base.empty(title) ? "Belmetra" : title;
        ni.BalloonTipText = text;
        ni.BalloonTipIcon = ToolTipIcon.Info;
        ni.ShowBalloonTip(5000);
        // The previous handler is removed before the new one is added, so clicking the balloon
        // runs only the latest callback, not every callback passed so far.
        ni.BalloonTipClicked -= balloonTipClicked;
        balloonTipClicked = (sender, e) => { callback?.Invoke(); };
        ni.BalloonTipClicked += balloonTipClicked;
    }

    private void MenuOpen_Click(object sender, EventArgs e)
    {
        App.Minimize = false;
        mainWindow.UnHide();
    }

    private void MenuSettings_Click(object sender, EventArgs e)
    {
        App.Minimize = false;
        mainWindow.UnHide();
        mainWindow.ShowSettings();
    }


    private void MenuExit_Click(object sender, EventArgs e)
    {
        mainWindow.Exit();
    }

    private void MenuExit2_Click(object sender, EventArgs e)
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Hides and disposes the icon but leaves the static field set. Exceptions are printed and
    /// logged, not rethrown.
    /// </summary>
    public void Close()
    {
        try
        {
            if (ni != null)
            {
                ni.Visible = false;
                ni.Icon.Dispose();
                ni.Dispose();
                Logger.Info("exiting");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            // ignored
            Logger.Error("Error closing tooltip", ex);
        }
    }

    private void MenuRefresh_Click(object sender, EventArgs e)
    {
        try
        {
            Logger.Info("Refresh");
            mainWindow.Refresh();
        }
        catch (Exception ex)
        {
            Logger.Error("Error refreshing Belmetra", ex);
        }
    }

    private void MenuAbout_Click(object sender, EventArgs e)
    {
        //~: MessageBox is intentionally kept, so that about window remains independent.
        var about = "Belmetra\n©" + " Belmetra GmbH\nv " + GetType().Assembly.GetName().Version + "\n"
            + "Data: " + Base.GetPaths().dataPath + "\n"
            + "Log: " + Base.GetPaths().logPath + "\n"
            + "Settings: " + Base.GetPaths().settingsPath + "\n"
            + "Index: " + Base.GetPaths().indexPath + "\n"
            + (Base.IsFatClient() ? "" : (Base.GetServerUrl() + "\n"));
        System.Windows.MessageBox.Show(about, "About", MessageBoxButton.OK, MessageBoxImage.Information,
            MessageBoxResult.OK);
    }

    private void MenuLog_Click(object sender, EventArgs e)
    {
        if (logWindow != null)
        {
            logWindow.Show();
            logWindow.Activate();
        }
        else
        {
            logWindow = new LogWindow(mainWindow.model, App.IndexService);
            logWindow.Show();
        }
    }

    /// <summary>
    /// Clears the static field after disposing it, so a second call does nothing; any exception is
    /// ignored.
    /// </summary>
    internal static void OnExit()
    {
        try
        {
            if (ni != null)
            {
                Logger.Info("ContextMenuOperations OnExit");
                ni.Visible = false;
                if (ni.Icon != null) ni.Icon.Dispose();
                ni.Dispose();
                ni = null;
            }
        }
        catch
        {
            // ignored
        }
    }

    private void MenuOpenInBrowser_Click(object sender, EventArgs e)
    {
        // Shell execution hands the localhost URL on the index service's port to the default
        // browser.
        new Process { StartInfo = { UseShellExecute = true, FileName = "http://localhost:" + App.IndexService.getPort() } }.Start();
    }

    private void MenuOpenAdminInBrowser_Click(object sender, EventArgs e)
    {
        new Process { StartInfo = { UseShellExecute = true, FileName = "http://localhost:" + App.IndexService.getPort() + "/admin" } }.Start();
    }

    private void MenuConsole_Click(object sender, EventArgs e)
    {
        mainWindow.model.ShowDevTools();
    }

    /// <summary>
    /// Only "active" selects the active icon; any other value restores the normal one.
    /// </summary>
    internal void SetIcon(string value)
    {
        if (value == "active")
        {
            ni.Icon = Resources.belmetra_active;
        }
        else
        {
            ni.Icon = Resources.belmetra;
        }
    }
}
