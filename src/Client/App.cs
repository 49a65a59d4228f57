using Belmetra.Client.Log;
using Belmetra.Client.Operations;
using Belmetra.Client.Policies;
using Belmetra.Client.Update;
using Belmetra.Client.Webview;
using galvetia;
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Controls;
using System.Linq;
using System.Net.Http;
using System.Windows;
using static galvetia.BelmetraIpc;
using Microsoft.Web.WebView2.Wpf;
using System.Management;

namespace Belmetra.Client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public class App : Application
    {

        private static SingleInstanceManager _singleInstance;

        private bool _contentLoaded;


        internal static BelmetraParams SearchParams { get; private set; }

        private BelmetraIpc belmetraIpc = new BelmetraIpc();

        public static bool Minimize { get; set; } = false;

        public static bool Debug { get; private set; } = false;

        public static bool EnableLog { get; private set; } = true;

        public static bool Console { get; private set; } = false;

        public static bool ClearCache { get; set; } = false;

        public static bool ForceSoftwareRendering { get; private set; } = false;

        public static int RenderingTier { get; private set; } = 0;

        public static IndexService IndexService { get; private set; }

        public static UpdateManager UpdateManager { get; private set; }

        public static string ClientToken { get; private set; }

        private static MainWindow mainWindow { get; set; }


        public static bool InWizard { get; private set; } = false;

        public static Policy Policy { get; private set; } = null;

        public static LogModel LogModel { get; private set; } = null;
        public static string Token { get; private set; }

        public App()
        {

            string[] args = Environment.GetCommandLineArgs();



            SearchParams = new BelmetraParams(args);

            foreach (string arg in args)
            {
                if (arg.StartsWith("--minimize", StringComparison.OrdinalIgnoreCase)) App.Minimize = true;
                if (arg.StartsWith("--debug", StringComparison.OrdinalIgnoreCase)) App.Debug = true;
                if (arg.StartsWith("--console", StringComparison.OrdinalIgnoreCase)) App.Console = true;

            }

            Logger.Info("Starting with parameters " + SearchParams?.ToString());

        }

        public void OnInstanceInvoked(string[] args)
        {
            var runningArgs = new BelmetraParams(args.Where(a => !a.StartsWith("--minimize", StringComparison.OrdinalIgnoreCase)).ToArray());
            Logger.Info("OnInstanceInvoked with params" + runningArgs);

            if (!string.IsNullOrEmpty(runningArgs.Command))
            {
                if (runningArgs.Command == COMMAND_SETTINGS)
                {
                    mainWindow.ShowSettings();
                }
            } else
                mainWindow.Query(runningArgs);

            


           
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Generate session token
            Token = Base.GenerateRandomString(10);
            LogModel = new LogModel();
            Logger.Info("OnStartup");



            _singleInstance = new SingleInstanceManager("belmetra_InstanceIPC");
            _singleInstance.InstanceInvoked += OnInstanceInvoked;

            if (!_singleInstance.TryClaimFirstInstance())
            {
                Logger.Info("Additional instance is shutting down, forwarding args");
                _singleInstance.ForwardToFirstInstance(Environment.GetCommandLineArgs());
                Application.Current.Shutdown();
                return;
            }

            if (!SetProcessShutdownParameters(0x3FF, 0))
            {
                int error = Marshal.GetLastWin32Error();
                System.Console.WriteLine($"Failed to set shutdown parameters. Error code: {error}");
            }

            System.Console.WriteLine("============================================== On Startup ==============================================");

            var captureStdout = new ConsoleCapture(System.Console.OpenStandardOutput(), LogLevel.Info);
            captureStdout.LogEventHandler += LogModel.LogEvent;
            System.Console.SetOut(captureStdout);
            var captureStderr = new ConsoleCapture(System.Console.OpenStandardError(), LogLevel.Error);
            captureStderr.LogEventHandler += LogModel.LogEvent;
            System.Console.SetError(captureStderr);

            if (File.Exists("C:\\Users\\devuser\\source\\repos\\belmetra-enterprise\\belmetra\\policies.json"))
            {
                Policy = new RegistryReader().Read("C:\\Users\\devuser\\source\\repos\\belmetra-enterprise\\belmetra\\policies.json");
            }
            else
            {
                Policy = new RegistryReader().Read();
            }

            Logger.Info("Initalizing Belmetra Client");


            Logger.Info(GetSystemInfo());

            if (Base.IsFatClient())
            {
                UpdateManager.UpdateVersionIfNewer();
            }

            try
            {
                var ver = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();

                Logger.Info("Found webview2 " + ver);


            }
            catch (WebView2RuntimeNotFoundException e1)
            {
                Base.Critical("Unable to find webview2.", e1);
            }


            WizardMode wizard = Base.ShouldShowWizard() ? WizardMode.ShowSplash : WizardMode.SearchWindow;
            Logger.Info("Starting in wizard mode " + wizard.ToString());

            BeforeInitializeComponents();
            AppDomain.CurrentDomain.UnhandledException += (s, y) => { dumpUncaught(y.ExceptionObject); };
            TaskScheduler.UnobservedTaskException += (s, ar) => { dumpUncaught(ar.Exception); ar.SetObserved(); };

            Logger.Info("OnStartup");

            Logger.Info("Starting with parameters " + SearchParams?.ToString());



            if (Base.IsFatClient())
            {
                Logger.Info("Starting in fat client mode wizard " + wizard.ToString());
                Base.SetServerUrl("http://127.0.0.1:" + IndexService.getPort().ToString());
                mainWindow = new MainWindow("http://127.0.0.1:" + IndexService.getPort().ToString(), wizard, LogModel);
                Application.Current.MainWindow = mainWindow;

                IndexService.LogEventHandler += LogModel.LogEvent;
                LogModel.IndexService = IndexService;

                IndexService.StartIndex(mainWindow);



                UpdateManager = new UpdateManager(IndexService);




            }
            else
            {
                Logger.Info("Starting in thin client mode");
                Task.Run(() =>
                {
                    ConnectionChecker.CheckConnection(() => {
                        mainWindow = new MainWindow(Base.GetServerUrl(), WizardMode.SearchWindow, LogModel);
                        Application.Current.MainWindow = mainWindow;
                    });
                });

            }

            AfterInitializeComponents();


        }

        private static void dumpUncaught(object e)
        {
            try
            {
                string filePath = Path.Combine(Base.GetPaths().dataPath, "log", "error", $"unhandled_AppDomain{Environment.ProcessId}.error.txt");
                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }
                using (StreamWriter writer = new StreamWriter(filePath, true))
                {
                    writer.WriteLine("Unhandled exception in AppDomain: " + e.ToString());
                    writer.WriteLine("Time: " + DateTime.Now.ToString());
                    writer.WriteLine("Process ID: " + Environment.ProcessId.ToString());
                }
                Logger.Info("Unhandled exception in AppDomain: " + e.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error("Error writing unhandled exception to file", ex);
            }
        }
        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info("OnExit");
            Base.SetIndexPort(-1);

            if(IndexService != null)
            {
                IndexService.Stop();
            }

            ItemOperations.OnExit();
            TooltipMenuOperations.OnExit();


            if (ClearCache)
            {
                WebViewOperations.ClearCache();
            }

            CookieManager.Shutdown();
            _singleInstance?.Dispose();

            base.OnExit(e);
        }

        private void BeforeInitializeComponents()
        {

            if (Base.IsFatClient())
            {
                try
                {
                    IndexService = new IndexService(App.Debug || App.Console);
                    Base.SetServerUrl("http://127.0.0.1:" + IndexService.getPort().ToString() + "/");
                }
                catch (Exception e)
                {
                    MessageBox.Show("Unable to start Belmetra\n" + e, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.Yes);
                    Environment.Exit(-1);
                }
            }

        }

        private void AfterInitializeComponents()
        {

            if (Base.IsFatClient())
            {
                IndexService.StartPreview(1000);
                IndexService.StartProcessor(1000);
            }

            try
            {
                Version ver = typeof(UpdateManager).Assembly.GetName().Version;
                Logger.Info("Starting Belmetra " + ver);

            }
            catch (Exception e)
            {
                Logger.Error("Error getting version ", e);
            }

        }

        public static bool IsDebug()
        {
            return App.Debug;
        }

        internal static string GetSystemInfo()
        {
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine("========== System Information ==========");
                
                // OS info
                sb.AppendLine($"OS: {Environment.OSVersion.VersionString}");
                sb.AppendLine($"Machine Name: {Environment.MachineName}");
                sb.AppendLine($"User: {Environment.UserDomainName}\\{Environment.UserName}");
                sb.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
                sb.AppendLine($"64-bit Process: {Environment.Is64BitProcess}");
                
                // CPU info using WMI
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
                    {
                        foreach (var item in searcher.Get())
                        {
                            sb.AppendLine($"CPU: {item["Name"]}");
                            sb.AppendLine($"CPU Cores: {item["NumberOfCores"]} physical, {item["NumberOfLogicalProcessors"]} logical");
                            sb.AppendLine($"CPU Max Speed: {item["MaxClockSpeed"]} MHz");
                            break; // Just get the first one
                        }
                    }
                }
                catch (Exception)
                {
                    // Fallback to basic info if WMI fails
                    sb.AppendLine($"CPU Cores: {Environment.ProcessorCount}");
                }
                
                // Memory info
                sb.AppendLine($"CLR Version: {Environment.Version}");
                sb.AppendLine($"Working Set: {Base.FormatSize(Environment.WorkingSet)}");
                
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                    {
                        foreach (var item in searcher.Get())
                        {
                            var totalMemory = Convert.ToInt64(item["TotalVisibleMemorySize"]) * 1024;
                            var freeMemory = Convert.ToInt64(item["FreePhysicalMemory"]) * 1024;
                            sb.AppendLine($"Total Physical Memory: {Base.FormatSize(totalMemory)}");
                            sb.AppendLine($"Available Physical Memory: {Base.FormatSize(freeMemory)}");
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Memory info collection failed, but we already have working set
                }
                
                sb.AppendLine("=========================================");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error collecting system info: {ex.Message}");
            }
            
            return sb.ToString();
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Belmetra;V14.1.169.0;component/app.xaml", System.UriKind.Relative);

#line 1 "..\..\App.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
#line hidden
        }

        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        public static void Main()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessShutdownParameters(uint dwLevel, uint dwFlags);
    }
}
