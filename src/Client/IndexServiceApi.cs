/*
 * The channel from the index processes back to the client: a named pipe whose name they get in
 * com.belmetra.client.pipe. Each line they write is one JSON operation, handled like a message
 * from the web UI by the selected tab's Operations.Dispatch.
 */
using System.IO.Pipes;

namespace Belmetra.Client
{
    public class IndexServiceApi
    {
        private readonly MainWindow mainWindow;
        private readonly string pipeName;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public IndexServiceApi(MainWindow mainWindow, int port)
        {
            this.mainWindow = mainWindow;
            pipeName = "Belmetra_Index_" + port + "_" + Environment.ProcessId;
        }

        public string Pipe()
        {
            return @"\\.\pipe\" + pipeName;
        }

        public void Start()
        {
            Task.Run(Listen);
        }

        public void Stop()
        {
            cancellation.Cancel();
        }

        private async Task Listen()
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    var server = new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(cancellation.Token);
                    _ = Task.Run(() => Read(server));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Error("Error waiting for the index pipe", ex);
                    await Task.Delay(1000);
                }
            }
        }

        private void Read(NamedPipeServerStream server)
        {
            using (server)
            using (var reader = new StreamReader(server))
            {
                string json;
                while ((json = reader.ReadLine()) != null)
                {
                    var tab = mainWindow.model.SelectedTab;
                    if (tab == null)
                    {
                        Logger.Info("No tab for index operation " + json);
                        continue;
                    }
                    tab.Operations.Dispatch(tab, json);
                }
            }
        }
    }
}
