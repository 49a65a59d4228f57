/*
 * Starts and stops three local helper processes (index, preview and processor) and hands out the
 * loopback ports they use. The constructor picks the ports first, so getPort is valid before
 * StartIndex runs. StartIndex creates the IndexServiceApi object that StartPreview and
 * StartProcessor pass to their ProcessControl instances, so it has to run before them. Log events
 * from each ProcessControl are re-raised through LogEventHandler with this service as the sender.
 * In debug mode fixed ports are used and no processes are launched, so the ProcessControl fields
 * stay null.
 */
using Belmetra.Client.Log;
using galvetia;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using static System.Net.WebRequestMethods;

namespace Belmetra.Client
{
    public class IndexService
    {
        public event EventHandler<LogEvent> LogEventHandler;
        private IndexServiceApi indexServiceApi;
        private ProcessControl indexService;
        private ProcessControl previewService;
        private ProcessControl processService;
        /// <summary>
        /// These defaults are always overwritten by GetTcpPorts in the constructor, in debug mode
        /// as well.
        /// </summary>
        private int indexPort = 7575;
        private int previewPort = 7576;
        private int processPort = 7577;
        /// <summary>
        /// Passed to every ProcessControl; App sets it from App.Debug or App.Console.
        /// </summary>
        private readonly bool showWindow;


        public IndexService(bool showWindow)
        {
            Stopwatch timer = Stopwatch.StartNew();
            GetTcpPorts();
            Console.WriteLine("got port after " + timer.Elapsed.ToString());
            this.showWindow = showWindow;
        }

        /// <summary>
        /// Kills running processes named "belmetra" or "preview" whose file version company name
        /// contains one of three listed strings. Any exception, such as being denied access to
        /// another process's MainModule, is swallowed so the loop carries on.
        /// </summary>
        internal void killExisting()
        {
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (process.ProcessName.Equals("belmetra") || process.ProcessName.Equals("preview"))
                    {
                        if (process.MainModule != null && process.MainModule.FileVersionInfo != null && process.MainModule.FileVersionInfo.CompanyName != null)
                        {
                            String companyName = process.MainModule.FileVersionInfo.CompanyName;
                            if (companyName.Contains("Melridor") || companyName.Contains("Adoptium") || companyName.Contains("Belmetra"))
                                process.Kill();
                        }
                    }
                }
                catch (Exception e) { }
            }
        }

        public void StartIndex(MainWindow mainWindow)
        {
            Console.WriteLine("starting index service");
            indexServiceApi = new IndexServiceApi(mainWindow, indexPort);
            indexServiceApi.Start();

            // In debug mode only the API object is started: no index process is launched and the
            // index port is not published to Base.
            if (!App.IsDebug())
            {
                indexService = new ProcessControl("start",
                  indexServiceApi,
                  indexPort, previewPort, processPort, this.showWindow,
                  false,
                  LogEventType.Index);
                indexService.LogEventHandler += ProcessControl_LogEventHandler;
                indexService.Start();
                Base.SetIndexPort(indexPort);
            }

        }

        public void StartPreview(int delay)
        {
            // A second call restarts the existing control instead of creating a new one.
            if (previewService != null)
            {
                previewService.Start();
                return;
            }
            if (!App.IsDebug())
            {
                Console.WriteLine("starting preview service");

                // Runs on a background thread so startup does not block during the delay and the
                // thread cannot keep the process alive. AfterInitializeComponents passes 1000, so
                // the preview process starts about one second later.
                new Thread(() =>
                {
                    if (previewService == null)
                    {
                        System.Threading.Thread.Sleep(delay);
                        // Unlike StartIndex, this call passes 0 as the index port and true for the
                        // flag before the log type.
                        previewService = new ProcessControl("start-preview",
                        indexServiceApi,
                        0, previewPort, processPort, this.showWindow,
                        true,
                        LogEventType.Preview);
                        previewService.LogEventHandler += ProcessControl_LogEventHandler;
                        Console.WriteLine("starting preview service 2");
                        previewService.Start();
                    }
                })
                { IsBackground = true, Priority = System.Threading.ThreadPriority.Highest }.Start();



            }
        }

        public void StartProcessor(int delay)
        {
            if (processService != null)
            {
                processService.Start();
                return;
            }
            if (!App.IsDebug())
            {
                Console.WriteLine("starting processor service");

                new Thread(() =>
                {
                    if (processService == null)
                    {
                        System.Threading.Thread.Sleep(delay);
                        // Same pattern as the preview launch, with its own argument and log type.
                        processService = new ProcessControl("start-processor",
                        indexServiceApi,
                        0, processPort, processPort, this.showWindow,
                        true,
                        LogEventType.Process);
                        processService.LogEventHandler += ProcessControl_LogEventHandler;
                        Console.WriteLine("starting processor service 2");
                        processService.Start();
                    }
                })
                { IsBackground = true, Priority = System.Threading.ThreadPriority.Highest }.Start();


            }
        }

        private void ProcessControl_LogEventHandler(object sender, LogEvent e)
        {
            // Forwards the event with this service as the sender, so subscribers such as LogModel
            // see one source for all three processes.
            LogEventHandler?.Invoke(this, e);
        }



        internal void GetTcpPorts()
        {
            if (!App.IsDebug())
            {

                // Binding to port 0 lets the OS choose a free loopback port, which is read back
                // from LocalEndpoint after Start.
                var indexListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                indexListener.Start();
                this.indexPort = ((System.Net.IPEndPoint)indexListener.LocalEndpoint).Port;


                var previewListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                previewListener.Start();
                this.previewPort = ((System.Net.IPEndPoint)previewListener.LocalEndpoint).Port;

                var processListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                processListener.Start();
                this.processPort = ((System.Net.IPEndPoint)processListener.LocalEndpoint).Port;


                // All three listeners stay open until every port has been read, so the OS cannot
                // hand out the same port twice.
                indexListener.Stop();
                previewListener.Stop();
                processListener.Stop();
            }
            else
            {
                // Debug mode uses fixed ports instead of probing.
                this.indexPort = 8080;
                this.previewPort = 7576;
                this.processPort = 7576;
            }
        }

        public int getPort()
        {
            return indexPort;
        }

        /// <summary>
        /// Each stop has its own try block, so a failure in one does not skip the rest. The order
        /// is index process, API, preview, then processor.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (indexService != null)
                {
                    indexService.Stop();
                }
            }
            catch (Exception e) { }
            try
            {
                if (indexServiceApi != null)
                {
                    indexServiceApi.Stop();
                }
            }
            catch (Exception e) { }

            try
            {
                if (previewService != null)
                {
                    previewService.Stop();
                }
            }
            catch (Exception e) { }

            try
            {
                if (processService != null)
                {
                    processService.Stop();
                }
            }
            catch (Exception e) { }
        }

        internal async Task<string> GetStack(ServiceType type)
        {

            using (var client = new HttpClient())
            {
                // The index port is the default, so any other type value uses it too.
                var port = indexPort;
                if (type == ServiceType.Preview) port = previewPort;
                else if (type == ServiceType.Process) port = processPort;

                client.BaseAddress = new Uri("http://localhost:" + port);
                client.DefaultRequestHeaders.Accept.Clear();
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/plain"));

                // Sends a GET to /api/s with a 30-second timeout. A non-success status returns the
                // literal string "error" rather than throwing.
                HttpResponseMessage sitesResponse = client.GetAsync("/api/s").Result;
                if (sitesResponse.IsSuccessStatusCode)
                {
                    return await sitesResponse.Content.ReadAsStringAsync();
                }

                return "error";

            }

        }

        internal void RestartPreview()
        {
            Logger.Info("Restarting preview");
            if (!App.IsDebug())
            {
                // Needs previewService to have been created by StartPreview first.
                this.previewService.Restart();
            }
        }
        internal void RestartProcess()
        {
            Logger.Info("Restarting process");
            if (!App.IsDebug())
            {
                this.processService.Restart();
            }
        }

        public enum ServiceType
        {
            Index, Preview, Process
        }
    }
}
