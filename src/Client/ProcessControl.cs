/*
 * Launches an external executable and keeps it running: Start creates a background thread that
 * polls the current process every 500 ms under processLock and, once it has exited or been
 * cleared, calls executeSync to start a new one. executeSync passes user identity, install paths,
 * keys and ports to the child through environment variables and command-line arguments, then
 * replaces the shared process field. Stop and Restart kill the current process under the same
 * lock, and Stop also clears running so the loop ends. Redirected output lines become log events,
 * and an out-of-memory message among them triggers Restart.
 */
#pragma warning disable SYSLIB0006

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Windows;
using Encoding = System.Text.Encoding;
using System.Net.Http;
using Belmetra.Client;



namespace Belmetra.Client
{
	class ProcessControl 
	{
		/// <summary>
		/// 1024^3 = 1073741824 still fits in an int; dividing a byte count by it gives whole
		/// gigabytes.
		/// </summary>
		private static readonly int GB = 1024 * 1024 * 1024;
		private string command;
		private Thread thread;
		/// <summary>
		/// Volatile because the supervisor and monitor loops read it while Stop and executeSync
		/// write it from other threads.
		/// </summary>
		private volatile bool running;
		/// <summary>
		/// Shared between the supervisor thread and Stop/Restart; it is only assigned or nulled
		/// while processLock is held.
		/// </summary>
		private Process process;

		private int port;
		private int previewPort;
		private readonly int processPort;
		/// <summary>
		/// True only for the first launch after Start; it is passed to the child as
		/// com.belmetra.initial.
		/// </summary>
		private bool initial = true;
		private readonly object processLock = new object();
		private readonly bool showWindow;
		private readonly bool monitor;
		private readonly Log.LogEventType logEventType;
		private Action OnPortReceived;
		private IndexServiceApi api;
		private bool isPreview;
		private bool isIndex;
		public event EventHandler<Log.LogEvent> LogEventHandler;


		/// <summary>
		/// Only the Index type gets the RAM sizing in executeSync, and the monitor's log label
		/// depends on whether the type is Preview.
		/// </summary>
		public ProcessControl(string command, IndexServiceApi api, int port, int previewPort, int processPort, bool showWindow, bool monitor, Log.LogEventType logEventType)
		{
			this.command = command;
			this.port = port;
			this.previewPort = previewPort;
			this.processPort = processPort;
			this.showWindow = showWindow;
			this.monitor = monitor;
			this.logEventType = logEventType;
			this.api = api;
			this.isPreview = logEventType == Log.LogEventType.Preview;
			this.isIndex = logEventType == Log.LogEventType.Index;
		}

		/// <summary>
		/// A second call returns at once because the thread field is never cleared, so calling
		/// Start again after Stop does not relaunch anything.
		/// </summary>
		public void Start()
		{
			if (thread != null)
			{
				return; 
			}
			int restarts = 0;
			running = true;
			initial = true;

			
			thread = new Thread(() =>
			{
				while (running)
				{
					try {
						//start process and wait for it to either terminate or we terminate it
	                    try
	                    {
	                        // When process is null (the first pass, or after Stop or Restart),
	                        // this wait is skipped and a new process is launched right away. Exit
	                        // code 130 ends the whole host application.
	                        while (running && process != null)
	                        {
	                            lock (processLock)
	                            {
	                                if (process.HasExited)
	                                {
	                                    if (process.ExitCode == 130)
	                                    {
	                                        Environment.Exit(0);
	                                    }
	                                    Logger.Info("Process has exited");
	                                    break;
	                                }
	                            }
	                            //if we are running, we need to wait for the process to exit
	                            Thread.Sleep(500);
	                        }
	                    }
	                    catch (Exception e)
	                    {
	                        Logger.Error("Error waiting for process to exit", e);
	                    }
	
	                    // Launching under the lock keeps a concurrent Stop from interleaving;
	                    // executeSync checks running first, so nothing starts once Stop has run.
	                    lock (processLock)
	                    {
	
	                        executeSync(initial);
	                        initial = false;
	                    }
	
	                    // Check for too many restarts
	                    if (restarts++ >= 1000)
	                    {
	                        Environment.Exit(-1);
	                    }
					} catch(Exception e) {
						Logger.Error("Error in thread execution", e);
					}
				}
			});


		
			thread.IsBackground = true;
			thread.Start();
		}
		public void Stop() {
			// running is cleared before the kill, so when the supervisor wakes to a null process
			// its executeSync call returns without launching.
			lock(processLock) {
				Logger.Info("Stopping process");
				
				//set running to false to stop the thread from restarting (race condition if we don't do this)
				running = false;

				//kill the process
				Base.Kill(process);
				process = null;
			}
		}

		public void Restart() {
			// running stays true, so the supervisor loop sees the null process and starts a fresh
			// one within about 500 ms.
			lock(processLock) {
				Logger.Info("Restarting process");
				
				//kill the process
				Base.Kill(process);
				process = null;
			}
		}


		internal void executeSync(bool initialStart)
		{
			
			if(!running)
			{
				return;
			}
			// This local shadows the field; the field is swapped only after a successful start, at
			// the end of the method.
			var process = new Process();

			process.StartInfo.FileName = Base.GetPaths().indexExePath;
			process.StartInfo.Environment.Add("com.belmetra.client", "true");
			process.StartInfo.Environment.Add("com.belmetra.client.pipe", api.Pipe());
			
			// These defaults remain if the identity lookup below throws.
			string sid = "";
			string user = "user";
			string tokenSids = "";
			//this should work as the logged in user, and try to get the most information about the user, later in the server we can choose the best 

        	try
        	{
				var identity = WindowsIdentity.GetCurrent();
				sid = identity.User.ToString();
				user = identity.Name;
				// Builds entries like "NAME{S-1-...}," with a trailing comma; if Translate throws,
				// the groups gathered so far are kept and the catch runs.
				foreach (var g in identity.Groups)
				{
					var account = g.Translate(typeof(NTAccount)).Value;
					var id = g.Value;
					tokenSids += account +"{"+id+"},";
				}
        	} catch(Exception ignored) {
        		//can happen when we are running as local system;
        		Logger.Error("Error getting identity", ignored);
        		if(!Base.empty(Environment.UserName)) {
        			user = Environment.UserName;
        		}
        	}

			Paths p = Base.GetPaths();

            var runtimeProfile = Base.GetRegistryValue("RuntimeProfile");
			// RuntimeProfile is forwarded only when the registry value is a non-empty string.
			if(runtimeProfile != null && !string.IsNullOrEmpty(runtimeProfile as string)) {
				add(process, "com.belmetra.client.profile", runtimeProfile as string);
			}

			add(process, "com.belmetra.client.sid", sid);
			add(process, "com.belmetra.client.user", user);
			add(process, "com.belmetra.client.groups", tokenSids);
			

			add(process, "com.belmetra.client.config", p.settingsPath);
			add(process, "com.belmetra.client.pid", Environment.ProcessId.ToString());
			add(process, "com.belmetra.java.home", p.installPath);
			add(process, "com.belmetra.ui.path", p.uiPath);
			add(process, "com.belmetra.initial", initialStart ? "true" : "false");
			add(process, "com.belmetra.log.path", p.logPath);
			add(process, "com.belmetra.data", p.dataPath);
			add(process, "com.belmetra.activation", Base.GetActivationCode() != null ? Base.GetActivationCode() : "none");
			if(!Base.HasPolicy()) {
				add(process, "com.belmetra.policy.skip", "true");
			}
			add(process, "com.belmetra.ocr", p.installPath +"\\ocr");
			
			// Keys ending in .token, .key or .activation are logged as *** by add.
			add(process, "com.belmetra.security.token", App.Token);
			add(process, "com.belmetra.key", MasterKeyStore.GetOrCreate());
			add(process, "com.belmetra.version", this.GetType().Assembly.GetName().Version.ToString());
			add(process, "com.belmetra.fontconfig", p.installPath +"\\fontconfig.properties.src");
			process.StartInfo.WorkingDirectory = p.dataPath;

			
			String RAM = $"1G";

			if(isIndex) {
				// Integer division truncates, so 7.9 GB gives 7 and stays at 1G, while 8 GB gives
				// 8 and selects 2G. A configured maximum from getMaxRAM overrides both.
				long totalRAM = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / GB;
				if (totalRAM > 7L) {
					RAM = $"2G";
				}

				//For limited RAM environments and those running multiple applications, this flag ensure that the process does not use an excessive amount of RAM.
				string maxRAM = Base.getMaxRAM();
				if (maxRAM != null) {
					RAM = maxRAM;
				}
				Logger.Info("Starting with a RAM preset of " + RAM + " available " + totalRAM);
				
				// Publishes this instance's port to the registry only when the MCP value is set.
				if(!string.IsNullOrEmpty(Base.GetRegistryValue("MCP") as string)) {
			        Base.SetRegistryValue("IndexPort", this.port.ToString());
				}
			}
	
			// The command text is appended after the ports, so its own arguments come last.
			process.StartInfo.Arguments = $" -Xmx{RAM} -Dnative-image.trace-class-initialization=WToolkit --port=" + port + " --preview-port=" + previewPort + " --process-port=" + processPort + " " + command;
		
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.CreateNoWindow = !showWindow;
			
			
			Logger.Info("Starting process with " + user + " sid "+ sid);
			Logger.Info("Arguments " + String.Join(Environment.NewLine, process.StartInfo.Arguments));

			Logger.Info("Filename " + process.StartInfo.FileName);
			Logger.Info("WorkingDirectory " + process.StartInfo.WorkingDirectory);
			// A missing executable shows a dialog and clears running, so the supervisor loop ends
			// after this pass and the previous process field is left as it was.
			if(!File.Exists(process.StartInfo.FileName)) 
			{
				Logger.Info("File does not exist " + process.StartInfo.FileName);
				MessageBox.Show("Unable to start Belmetra. File does not exist \n"+process.StartInfo.FileName, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.Yes);
				running = false;
				return;
			}
			if(!File.Exists(process.StartInfo.WorkingDirectory))
			{
				// CreateDirectory does nothing if the directory already exists.
				Directory.CreateDirectory(process.StartInfo.WorkingDirectory);
			}
			// Output is captured only outside console mode; the asynchronous reads must begin
			// after Start.
			if(!App.Console)
			{
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardError = true;
				process.OutputDataReceived += Process_OutputDataReceived;
				process.ErrorDataReceived += Process_ErrorDataReceived;
			}

			
			process.Start();
			if(!App.Console)
			{
				process.BeginErrorReadLine();
				process.BeginOutputReadLine();
			}
			process.PriorityClass = ProcessPriorityClass.BelowNormal;
			Logger.Info("Started "+ process.StartInfo.FileName );
			
			// Disposes the old Process object, which has exited or been killed, before the new one
			// replaces it.
			this.process?.Dispose();
			this.process = process;

		}

		/// <summary>
		/// Empty values are skipped. Environment.Add throws when the key is already present, and
		/// the catch logs that and keeps the existing value.
		/// </summary>
		private void add(Process process, string key, string value) {
			try {
				if(!Base.empty(value)) {
					bool secret = key.EndsWith(".key") || key.EndsWith(".token") || key.EndsWith(".activation");
					Logger.Info("Environment: Setting "+key+" to "+(secret ? "***" : value));
					process.StartInfo.Environment.Add(key, value);
				}
			} catch(Exception e) {
				//might already exist
				Logger.Error("Error setting environment value", e);
			}
		}

		private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			// Standard error lines are forwarded at Error level; e.Data is null once the stream
			// closes.
			OnLogUpdated(new Log.LogEvent(this.logEventType, e.Data, Log.LogLevel.Error, DateTime.Now, ""));
		}

		private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			// Standard output lines are forwarded at Info level.
			OnLogUpdated(new Log.LogEvent(this.logEventType, e.Data, Log.LogLevel.Info, DateTime.Now, ""));
		}

		/// <summary>
		/// Only Preview and Process events are checked for an out-of-memory message, and "Array
		/// allocation too large" is excluded. Restart kills the process and the supervisor
		/// relaunches it. The event reaches LogEventHandler in every case.
		/// </summary>
		public void OnLogUpdated(Log.LogEvent e)
		{
			try {
				if(e.Type == Log.LogEventType.Preview || e.Type == Log.LogEventType.Process)
				{
					if(e.Message != null && e.Message.Contains("java.lang.OutOfMemoryError") && !e.Message.Contains("Array allocation too large"))
					{
						Logger.Error("Out of memory error, restarting "+e.Type, new Exception(e.Message));
						Restart();
					}
				}
			} catch(Exception ignore) {
				Logger.Error("Error in OnLogUpdated", ignore);
			}
			LogEventHandler?.Invoke(this, e);
		}

		internal int getPort() {
			return port;
		}

		internal void onPortReceived(Action p)
		{
			this.OnPortReceived = p;
		}

		Thread monitorThread;
		/// <summary>
		/// When previewPort is non-zero, this loop sends a GET to /up once a second with a new
		/// HttpClient and a 10 second timeout. A non-success status or an exception counts as a
		/// failure.
		/// </summary>
		private void startMonitor()
		{
			if(previewPort != 0) {

				Logger.Info("Starting monitor thread at port " + previewPort);
				bool hasBeenUp = false;
				monitorThread = new Thread(() =>
				{
					while (running)
					{
						bool failed = false;

						Thread.Sleep(1000);
						try
						{
							using (var httpClient = new HttpClient())
							{
								httpClient.BaseAddress = new Uri("http://localhost:" + previewPort);
								httpClient.DefaultRequestHeaders.Accept.Clear();
								httpClient.Timeout = TimeSpan.FromSeconds(10);
								HttpResponseMessage response = httpClient.GetAsync("/up").Result;
								try
								{
									if (response.IsSuccessStatusCode)
									{
										hasBeenUp = true;
									}
									else
									{
										failed = true;
										Logger.Info("Error in monitor thread: " + response.StatusCode);
									}
								}
								catch (Exception e)
								{
									Logger.Error("Error in monitor thread ", e);
									failed = true;
								}
							}
						}
						catch (Exception e)
						{
							Logger.Error("Error in monitor thread ", e);
							failed = true;
						}


						try
						{
							// A restart needs a failure after at least one success: for example
							// up, up, then a timeout causes a restart, and hasBeenUp is reset so
							// the next restart needs another success first.
							if (failed &  hasBeenUp )
							{
								string message = isPreview ? "preview" : "index";
								Logger.Info($"Trying to kill {message} at {previewPort}");
								Restart();
								Logger.Info("Closed and disposed the process ");
								hasBeenUp = false;
							}
						}
						catch (Exception ea)
						{
							Logger.Info("Error trying to kill index " + ea.Message, ea);
						}
					}
				});
				monitorThread.IsBackground = true;
				monitorThread.Start();
			} else {
				Logger.Info("Not starting monitor thread port==0");
			}
		}
	}
}
