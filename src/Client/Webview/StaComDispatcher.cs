/*
 * Moves JSON messages from the webview onto one background STA thread, which passes each to
 * Operations.Dispatch in arrival order. Enqueue is the producer side and ProcessLoop is the only
 * consumer. Every message's elapsed time is reported back to the tab. Dispose stops new messages
 * and wakes the consumer so it can exit.
 */
namespace Belmetra.Client.Webview
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Threading;

    using Belmetra.Client.Operations;

    public class StaComDispatcher : IDisposable
    {
        private readonly BlockingCollection<string> queue = new BlockingCollection<string>();
        private readonly Thread processThread;
        private readonly Operations operations;
        private readonly WebViewTab webViewTab;

        private volatile bool running = true;

        /// <summary>
        /// Starts no consumer thread and leaves the operations and tab fields unset.
        /// </summary>
        public StaComDispatcher()
        {
        }

        public StaComDispatcher(Operations ops, WebViewTab webViewTab)
        {
            this.operations = ops;
            this.webViewTab = webViewTab;

            // Start dedicated STA thread
            processThread = new Thread(this.ProcessLoop);
            // Background means the thread does not keep the process alive. The apartment state has
            // to be set before Start.
            processThread.IsBackground = true;
            processThread.SetApartmentState(ApartmentState.STA);
            processThread.Start();
        }

        private void ProcessLoop()
        {
            while (running)
            {
                try
                {
                    if (queue.IsCompleted) break;

                    // After Dispose completes the queue, a blocked Take throws
                    // InvalidOperationException, which ends the loop below. Because running is
                    // already false by then, messages still queued are not processed.
                    var json = queue.Take(); // blocks until item available
                    this.ProcessMessage(json);
                }
                catch (InvalidOperationException)
                {
                    // Queue completed
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error("Error processing message in STA thread", ex);
                }
            }
        }

        private void ProcessMessage(string json)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                this.operations.Dispatch(webViewTab, json);
                // Only messages taking over 100 ms are logged, together with their full JSON.
                if (sw.ElapsedMilliseconds > 100)
                    Logger.Info($"Processed JS message in {sw.ElapsedMilliseconds} ms: {json}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to process JS message in STA thread", ex);
            }
            finally
            {
                // Runs in finally so failed dispatches are recorded with their time too.
                webViewTab.RecordProcessed(json, sw.ElapsedMilliseconds);
            }
        }

        public void Enqueue(string json)
        {
            // After Dispose, messages are dropped. The catch covers a Dispose that lands between
            // this check and Add.
            if (!running) return;
            try
            {
                queue.Add(json);
            }
            catch (InvalidOperationException)
            {
                // dispatcher shutting down
            }
        }

        public void Dispose()
        {
            // Clearing running first stops Enqueue, and CompleteAdding then releases the
            // consumer's Take. The thread is not joined here.
            running = false;
            queue.CompleteAdding();
        }
    }
}
