/*
 * Collects log events in memory per event type and packs them, together with several log files and
 * folders, into a zip. LogEvent is the entry point: it appends to a per-type list capped at
 * MAX_EVENTS and passes App events to a bounded queue, which a background thread started in the
 * constructor writes into lc_log.txt. ToZip builds the archive in a MemoryStream and locks
 * logEvents while it writes the lists. The folder steps share totalSize and stop adding files near
 * 800 KB. Clear and Logs also lock logEvents, and Logs hands out copies rather than the live
 * lists.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows;
using System;
using System.Linq;
using Belmetra.Client;

namespace Belmetra.Client.Log;

public class LogModel
{
    // where we store all collected log events
    private Dictionary<LogEventType, List<LogEvent>> logEvents = new();

    /// <summary>
    /// Per-type cap: adding the 10001st event makes LogEvent drop the oldest one, so each list
    /// holds at most 10000.
    /// </summary>
    private readonly int MAX_EVENTS = 10000;

    public IndexService IndexService { get; set; }
    private readonly int MAX_LOG_SIZE = 10485760; // 10 MB

    /// <summary>
    /// Shared between EnqueueLogEvent and the writer thread. The queue object itself is the monitor
    /// for lock, Wait and Pulse.
    /// </summary>
    private Queue<LogEvent> logEventsQueue = new();

    private System.Threading.Thread backgroundWriter;

    public LogModel()
    {
        // Initialize and start the background log-writing task
        backgroundWriter = new Thread(writeEventsToLog);
        // A background thread does not keep the process alive, so the endless writer loop ends
        // when the application exits.
        backgroundWriter.IsBackground = true;
        backgroundWriter.Start();
    }

    // Method to enqueue log events
    public void EnqueueLogEvent(LogEvent logEvent)
    {
        lock (logEventsQueue)
        {
            // An event that arrives while 1000 are already pending is dropped, and the caller is
            // never blocked.
            if (logEventsQueue.Count < 1000)
            {
                logEventsQueue.Enqueue(logEvent);
                // Pulse wakes the writer thread if it is waiting in Monitor.Wait on this same
                // queue.
                Monitor.Pulse(logEventsQueue);
            }
        }
    }

    // Background task to write log entries to the file
    private void writeEventsToLog()
    {
        while (true)
        {
            // The try sits inside the loop, so an exception for one event loses only that event
            // and the thread keeps running.
            try
            {
                LogEvent? logEvent = null;

                // Dequeue a log event
                lock (logEventsQueue)
                {
                    // This is a loop rather than a single check because Wait releases the lock, so
                    // the queue must be tested again after waking.
                    while (logEventsQueue.Count == 0)
                    {
                        Monitor.Wait(logEventsQueue);
                    }

                    logEvent = logEventsQueue.Dequeue();
                }

                if (logEvent != null)
                {
                    var logFilePath = Path.Combine(Base.GetPaths().logPath, "lc_log.txt");
                    // The size is checked before each append. Once the file exceeds 10485760 bytes
                    // it is deleted, and the next entry starts a new file.
                    if (File.Exists(logFilePath) && new FileInfo(logFilePath).Length > MAX_LOG_SIZE)
                    {
                        File.Delete(logFilePath);
                    }
                    // The entry is the event time, the level name in brackets, a dash, then the
                    // message.
                    var logEntry = $"{logEvent.Time} [{logEvent.Level}] - {logEvent.Message}";
                    // The file is opened and closed for each entry, so it is not held open between
                    // events.
                    using (StreamWriter sw = File.AppendText(logFilePath))
                    {
                        sw.WriteLine(logEntry);
                    }
                }
            }
            catch
            {
                //NOP
            }
        }
    }


    // Size limit for compressed log (800 KB)
    private const long MaxCompressedSize = 800 * 1024;

    // Tracks total size of files added to zip
    private long totalSize = 0;

    /// <summary>
    /// Builds the whole archive in memory and returns its bytes: optional service stacks first,
    /// then settings and external log files, the in-memory event lists, and finally the error and
    /// run folders. It returns an empty array if anything outside the inner catches throws.
    /// </summary>
    public byte[] ToZip(bool includeStack)
    {
        try
        {
            // Reset on each call because ZipFolder and ZipDirectory add to this field across both
            // folders.
            totalSize = 0;
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream outlives the archive. ToArray runs after
                // this using block closes, which is when ZipArchive writes its central directory.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    // Stacks are fetched only when requested and only if an IndexService has been
                    // assigned to the property.
                    if (includeStack && IndexService != null)
                    {
                        writeStack(archive, IndexService.ServiceType.Index);
                        writeStack(archive, IndexService.ServiceType.Preview);
                        writeStack(archive, IndexService.ServiceType.Process);
                    }

                    // Each file has its own try, so one failure does not stop the rest; ZipFile
                    // skips paths that do not exist.
                    try { ZipFile(stream, archive, Base.GetPaths().settingsPath); } catch (Exception e) { Logger.Error("Error zipping settings file", e); }

                    try { ZipFile(stream, archive, Path.Combine(Path.GetTempPath(), "Belmetra", "adxregistrator.log")); } catch (Exception e) { Logger.Error("Error zipping adxregistrator.log", e); }
                    try { ZipFile(stream, archive, Path.Combine(Path.GetTempPath(), "Belmetra", "adxloader.log")); } catch (Exception e) { Logger.Error("Error zipping adxloader.log", e); }

                    try { ZipFile(stream, archive, Path.Combine(Base.GetPaths().logPath, "lc_mcp.log")); } catch (Exception e) { Logger.Error("Error zipping lc_mcp.log", e); }
                    try { ZipFile(stream, archive, Path.Combine(Base.GetPaths().logPath, "lc_mapi.log")); } catch (Exception e) { Logger.Error("Error zipping lc_mapi.log", e); }

                    // Holding the lock stops LogEvent from changing the lists while they are
                    // enumerated.
                    lock (logEvents)
                    {
                        writeLog(archive, LogEventType.App);
                        writeLog(archive, LogEventType.Web);
                        writeLog(archive, LogEventType.Index);
                        writeLog(archive, LogEventType.Preview);
                        writeLog(archive, LogEventType.Process);
                    }
                    // Folders are added last, and they are the only content whose files are
                    // checked against MaxCompressedSize.
                    ZipFolder(stream, archive, "error");
                    ZipFolder(stream, archive, "run");
                }

                return stream.ToArray();
            }
        }
        catch (Exception e)
        {
            Logger.Error("Error writing log", e);
            return new byte[0];
        }
    }

    private void writeStack(ZipArchive archive, IndexService.ServiceType type)
    {
        // Blocks on the async GetStack through Result. The stack text goes into an entry named
        // after the service type in lower case, so Index gives index_stack.txt.
        var stack = this.IndexService.GetStack(type).Result;
        using (Stream stream = archive.CreateEntry(type.ToString().ToLower() + "_stack.txt").Open())
        {
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.Write(stack);
            }
        }
    }

    /// <summary>
    /// Adds the file at the archive root under its file name alone, dropping the directory part of
    /// path.
    /// </summary>
    private void ZipFile(MemoryStream memoryStream, ZipArchive archive, String path)
    {
        // skip if not exists
        if (!File.Exists(path))
        {
            Logger.Info("Skipping file " + path + " as it does not exist.");
            return;
        }
        try
        {
            var entryName = Path.GetFileName(path);
            archive.CreateEntryFromFile(path, entryName);
        }
        catch (Exception ex)
        {
            Logger.Error("Error zipping file " + path, ex);
        }
    }

    /// <summary>
    /// Resolves folder against the log path and passes it to ZipDirectory with the folder name as
    /// entry prefix. The folder is skipped if it is missing or if totalSize is already over the
    /// limit.
    /// </summary>
    private void ZipFolder(MemoryStream memoryStream, ZipArchive archive, string folder)
    {
        try
        {
            // Exit early if we've reached the size limit
            if (totalSize > MaxCompressedSize)
            {
                Logger.Info("Skipping folder " + folder + " as it would exceed the max size of the zip archive.");
                return;
            }

            
            var fullPath = Path.Combine(Base.GetPaths().logPath, folder);
            Logger.Info("Zipping folder " + fullPath);
            if (!Directory.Exists(fullPath))
            {
                Logger.Info("Zipping folder " + fullPath + " not found");
                return;
            }
            
            // Zip the directory
            ZipDirectory(memoryStream, archive, fullPath, folder);
        }
        catch (Exception ex)
        {
            Logger.Error("Error zipping folder " + folder, ex);
        }
    }

    /// <summary>
    /// Copies files recursively into entries under entryDir. For example, a.txt in the error folder
    /// becomes error/a.txt, and the same file in its subfolder x becomes error/x/a.txt.
    /// </summary>
    public void ZipDirectory(MemoryStream memoryStream, ZipArchive archive, string sourceDir, string entryDir)
    {
        try
        {
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                // The pre-check uses an estimated gzip size, because the real compressed size is
                // known only after the entry is written.
                var fileSize = calculateCompressedSize(file);
                if (totalSize + fileSize > MaxCompressedSize)
                {
                    Logger.Info("Skipping " + file + " as it would exceed the max size of the zip archive.");
                    // Returning here also skips this directory's subdirectories, but the caller's
                    // loop still goes on to the remaining sibling directories.
                    return; // Stop processing if the limit is reached
                }

                Logger.Info("Adding " + file + " to zip");
                // Add the file to the archive
                var fileName = Path.GetFileName(file);
                var entryName = entryDir + "/" + fileName;
                // FileShare.ReadWrite lets files be copied while another process still has them
                // open for writing.
                using (FileStream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Stream entry = archive.CreateEntry(entryName).Open())
                {
                    source.CopyTo(entry);
                }

                // Check the actual memory stream length to ensure it doesn't exceed the limit
                totalSize = memoryStream.Length;
                // Once the real stream length passes the limit after a copy, no more files or
                // subdirectories of this directory are added.
                if (totalSize > MaxCompressedSize)
                {
                    Logger.Info("Removing " + file + " from zip as it exceeds max size.");
                    return;
                }
                
                Logger.Info($"Current zip size: {totalSize} bytes");
            }


            // Process subdirectories
            foreach (var subDir in Directory.GetDirectories(sourceDir))
            {
                var subDirName = Path.GetFileName(subDir);
                var subEntryDir = entryDir + "/" + subDirName;
                ZipDirectory(memoryStream, archive, subDir, subEntryDir);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error zipping directory " + sourceDir, ex);
        }
    }

    /// <summary>
    /// Estimates the archive cost of a file: 0 for a null or missing path, the on-disk length for
    /// .zip and .gz, and otherwise the length of a full in-memory gzip. The extension test is
    /// case-sensitive, so .ZIP is gzipped too.
    /// </summary>
    private long calculateCompressedSize(string? file)
    {
        if (file == null || !File.Exists(file)) return 0;
        // If the file is already compressed, there's no need to compress it again.
        if (Path.GetExtension(file) == ".zip" || Path.GetExtension(file) == ".gz")
        {
            return new FileInfo(file).Length;
        }

        // Get the size of the file after compression.
        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    fs.CopyTo(gz);
                    // Flush pushes the buffered compressed data into ms so that the length read
                    // next reflects the output so far.
                    gz.Flush();
                    return ms.Length;
                }
            }
        }
    }

    /// <summary>
    /// Web events are split by Source into one entry per source: sources a and b give web_a_log.txt
    /// and web_b_log.txt, and a null Source gives web__log.txt. Other types get one entry such as
    /// app_log.txt, and a type with no events gets no entry.
    /// </summary>
    private void writeLog(ZipArchive archive, LogEventType eventType)
    {
        if (logEvents.ContainsKey(eventType))
        {
            if (eventType == LogEventType.Web)
            {
                // group by source
                var groups = new List<IGrouping<string, LogEvent>>(logEvents[LogEventType.Web].GroupBy(e => e.Source));
                foreach (IGrouping<string, LogEvent> group in groups)
                {
                    var name = "web_" + group.Key + "_log.txt";
                    writeLog(archive, name, group.ToList());
                }
            }
            else
            {
                var name = eventType.ToString().ToLower() + "_log.txt";
                writeLog(archive, name, logEvents[eventType]);
            }
        }
    }

    private void writeLog(ZipArchive archive, String name, List<LogEvent> logs)
    {
        using (Stream stream = archive.CreateEntry(name).Open())
        {
            using (StreamWriter writer = new StreamWriter(stream))
            {
                foreach (var ev in logs)
                {
                    // Only the message text is written, without time or level.
                    writer.WriteLine(ev.Message);
                }
            }
        }
    }

    /// <summary>
    /// Has the (sender, event) handler shape. It stores the event under its type, trims the list to
    /// MAX_EVENTS, and forwards App events to the file-writer queue after the dictionary lock is
    /// released.
    /// </summary>
    internal void LogEvent(object sender, LogEvent e)
    {
        try
        {
            lock (logEvents)
            {
                List<LogEvent>? list = null;
                if (logEvents.ContainsKey(e.Type))
                {
                    list = logEvents[e.Type];
                }
                else
                {
                    list = new List<LogEvent>();
                    logEvents[e.Type] = list;
                }

                list.Add(e);
                if (list.Count > MAX_EVENTS)
                {
                    list.RemoveAt(0);
                }
            }
            
            if (e.Type == LogEventType.App)
            {
                EnqueueLogEvent(e);
            }
        }
        catch (Exception exception)
        {
            //NOP
        }
    }

    internal void Clear()
    {
        lock (logEvents)
        {
            logEvents.Clear();
        }
    }

    internal IEnumerable<LogEvent>? Logs(LogEventType eventType)
    {
        lock (logEvents)
        {
            if (logEvents.ContainsKey(eventType))
            {
                // Returns a copy so callers can enumerate without holding the lock. An unknown
                // type gives an empty list, not null.
                return new List<LogEvent>(logEvents[eventType]);
            }
            return new List<LogEvent>();
        }
    }

    /// <summary>
    /// Writes the zip synchronously on the calling thread, and ToZip(false) leaves out service
    /// stacks. If ToZip fails, the empty array it returns is written as a zero-length file.
    /// </summary>
    internal void WriteLogAsync(string filename)
    {
        try
        {
            var zipBytes = ToZip(false);
            File.WriteAllBytes(filename, zipBytes);
        }
        catch (Exception e)
        {
            Logger.Error("Error saving log", e);
        }
    }
}
