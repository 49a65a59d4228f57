/*
 * Keeps one Belmetra client per user. The first instance holds a per-user mutex and listens on the
 * named pipe that galvetia.BelmetraIpc writes to ("Belmetra_SI_Pipe_" + name + "_" + the user's
 * SID, or the user name where there is no SID). A message is a 4-byte BitConverter length and then
 * the arguments in UTF-8 joined by NUL. Each message raises InstanceInvoked on the thread that
 * created the manager. A later instance forwards its own arguments the same way and exits.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace Belmetra.Client
{
    public sealed class SingleInstanceManager : IDisposable
    {
        private readonly string pipeName;
        private readonly string mutexName;
        private readonly SynchronizationContext context;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private Mutex mutex;

        public event Action<string[]> InstanceInvoked;

        public SingleInstanceManager(string name)
        {
            string userId = null;
            try
            {
                userId = WindowsIdentity.GetCurrent().User?.Value;
            }
            catch (Exception ex)
            {
                Logger.Info("No user SID for the instance pipe: " + ex.Message);
            }
            userId ??= Environment.UserName.Replace('\\', '_');
            pipeName = "Belmetra_SI_Pipe_" + name + "_" + userId;
            mutexName = "Belmetra_SI_Mutex_" + name + "_" + userId;
            context = SynchronizationContext.Current;
        }

        public bool TryClaimFirstInstance()
        {
            mutex = new Mutex(true, mutexName, out bool createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                mutex = null;
                return false;
            }
            new Thread(Listen) { IsBackground = true, Name = "SingleInstanceListener" }.Start();
            return true;
        }

        public void ForwardToFirstInstance(string[] args)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
                client.Connect(3000);
                galvetia.BelmetraIpc.WriteArgs(client, args);
            }
            catch (Exception ex)
            {
                Logger.Error("Error forwarding arguments to the first instance", ex);
            }
        }

        private void Listen()
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    server.WaitForConnectionAsync(cancellation.Token).GetAwaiter().GetResult();
                    byte[] lengthPrefix = ReadExactly(server, 4);
                    byte[] payload = ReadExactly(server, BitConverter.ToInt32(lengthPrefix, 0));
                    string[] args = Encoding.UTF8.GetString(payload).Split('\0');
                    if (context != null)
                        context.Post(_ => InstanceInvoked?.Invoke(args), null);
                    else
                        InstanceInvoked?.Invoke(args);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Error("Error receiving arguments from another instance", ex);
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        public void Dispose()
        {
            cancellation.Cancel();
            try
            {
                mutex?.ReleaseMutex();
            }
            catch (Exception ex)
            {
                Logger.Error("Error releasing the instance mutex", ex);
            }
            mutex?.Dispose();
            mutex = null;
        }
    }
}
