/*
 * Builds a plain-text diagnostic report when the frontend stops responding and saves it as a dump_
 * file in the log folder returned by Base.GetPaths(). Write collects a UI-thread liveness probe,
 * thread pool usage, the process's OS threads and the JS call log passed in by the caller, and
 * writes them in that order. It then prunes old reports so that at most MaxReports remain. Every
 * step is wrapped so that a failure is only logged and never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Belmetra.Client
{
    // Writes a "dump_" diagnostic file describing the state of the process when the frontend stopped responding.
    internal static class HangReportWriter
    {
        /// <summary>
        /// Number of newest dump_ files kept by EnforceRetention. The 101st file and every older
        /// one, ordered by last write time, is deleted.
        /// </summary>
        private const int MaxReports = 100;

        /// <summary>
        /// tabHeader becomes part of both the file name and the title line. logId and jsCallLog are
        /// copied into the report exactly as given.
        /// </summary>
        internal static void Write(string tabHeader, string logId, string jsCallLog)
        {
            try
            {
                // EnforceRetention below applies the MaxReports cap to all dump_ files in the log folder.
                string folder = Base.GetPaths().logPath;

                // The timestamp has one-second resolution. Two reports for the same tab within the
                // same second get the same name, and the later WriteAllText replaces the earlier
                // file.
                string fileName = Path.Combine(folder, $"dump_{tabHeader}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

                var sb = new StringBuilder();
                sb.AppendLine($"Hang report for tab '{tabHeader}' (logId={logId})");
                sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine();
                sb.AppendLine("== UI thread liveness ==");
                sb.AppendLine(ProbeUiThread());
                sb.AppendLine();
                sb.AppendLine("== ThreadPool status ==");
                // Threads in use are computed as the maximum minus the available count. For
                // example, a maximum of 32767 with 32760 available is reported as 7/32767.
                ThreadPool.GetAvailableThreads(out int availWorker, out int availIo);
                ThreadPool.GetMaxThreads(out int maxWorker, out int maxIo);
                sb.AppendLine($"Worker threads: {maxWorker - availWorker}/{maxWorker} in use");
                sb.AppendLine($"IO threads: {maxIo - availIo}/{maxIo} in use");
                sb.AppendLine();
                sb.AppendLine("== Our own (C#) process threads ==");
                foreach (var line in DescribeOwnThreads()) sb.AppendLine(line);
                sb.AppendLine();
                sb.AppendLine("== Last JS calls before hang ==");
                sb.AppendLine(jsCallLog);

                File.WriteAllText(fileName, sb.ToString());
                Logger.Error($"HangReportWriter: wrote hang report to {fileName}");
                // Retention runs after the write, so the new report counts toward the limit.
                EnforceRetention(folder);
            }
            catch (Exception e)
            {
                Logger.Error("HangReportWriter: failed to write hang report", e);
            }
        }

        private static string ProbeUiThread()
        {
            try
            {
                Dispatcher? dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null) return "No dispatcher available";
                // Queues an empty operation on the UI thread and waits for it; if it doesn't complete
                // within the timeout, the UI thread is not processing its queue.
                DispatcherOperationStatus status = dispatcher.InvokeAsync(() => { }).Wait(TimeSpan.FromSeconds(2));
                // Any status other than Completed is reported as no response, for example Pending
                // after the 2-second wait expires.
                return status == DispatcherOperationStatus.Completed
                    ? "UI thread responded within 2s"
                    : $"UI thread did NOT respond within 2s (status={status}) — likely blocked/deadlocked";
            }
            catch (Exception e)
            {
                return "Error probing UI thread: " + e.Message;
            }
        }

        /// <summary>
        /// Lists OS-level ProcessThread entries, not managed threads, ordered from most to least
        /// total CPU time. The method is an iterator, so the Process object stays alive until the
        /// caller has finished enumerating.
        /// </summary>
        private static IEnumerable<string> DescribeOwnThreads()
        {
            using Process process = Process.GetCurrentProcess();
            foreach (ProcessThread thread in process.Threads.Cast<ProcessThread>().OrderByDescending(t => t.TotalProcessorTime))
            {
                string waitReason;
                // Reading thread properties can throw, for instance when a thread exits after the
                // snapshot is taken, so any failure falls back to "-". WaitReason is read only for
                // threads in the Wait state.
                try
                {
                    waitReason = thread.ThreadState == System.Diagnostics.ThreadState.Wait
                        ? thread.WaitReason.ToString()
                        : "-";
                }
                catch (Exception)
                {
                    waitReason = "-";
                }
                yield return $"thread {thread.Id}: state={thread.ThreadState} wait={waitReason} cpuTime={thread.TotalProcessorTime}";
            }
        }

        private static void EnforceRetention(string folder)
        {
            // Only the top level of the log folder is searched for files matching dump_*.txt.
            var files = new DirectoryInfo(folder).GetFiles("dump_*.txt");
            foreach (FileInfo file in files.OrderByDescending(f => f.LastWriteTimeUtc).Skip(MaxReports))
            {
                // Each deletion is tried separately, so one locked file does not stop the others
                // from being removed.
                try
                {
                    file.Delete();
                }
                catch (Exception e)
                {
                    Logger.Error($"HangReportWriter: failed to delete old hang report {file.FullName}", e);
                }
            }
        }
    }
}
