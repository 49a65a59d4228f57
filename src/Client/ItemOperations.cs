/*
 * Carries out file and mail actions on a selection of indexed items for one web view tab, and
 * reports progress and result messages back to that tab. Most actions first turn each item into a
 * local file. An item whose file: URL points at an existing file is used where it lies; otherwise
 * its content is fetched from the server's document content endpoint into a per-operation temp
 * folder, through downloadItems, DownloadToFile and DownloadFileAsync, using cookies copied from
 * the web view. Mail-like items are opened or moved through Outlook when the document's extended
 * attributes carry entry ids, and are downloaded otherwise. Temp folders are recorded in a static
 * list so Save, Zip, RemoveTempDirectories or OnExit can delete them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Net.Http;
using System.Threading;
using System.Collections.Concurrent;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using Belmetra.Client.Util;
using Belmetra.Client.Webview;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Belmetra.Client.Operations;
using System.Text.Json;

namespace Belmetra.Client
{
    /// <summary>
    /// One instance serves one action: the operation name, item list, tab and token are fixed at
    /// construction, while the temp folder and the download semaphore live in fields that the
    /// action's helper methods share.
    /// </summary>
    public class ItemOperations
    {
        /// <summary>
        /// Static and shared by every instance. InitTempDirectory appends to it on each call,
        /// including the fallback to the shared Temp root, and nothing removes entries, so
        /// RemoveTempDirectories and OnExit see every folder handed out in this process.
        /// </summary>
        static List<string> tmpDirectories = new List<string>();

        // Protect concurrent updates to download progress for the single item case
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Read by names(), ids() and the single-item progress checks in DownloadToFile and
        /// DownloadFileAsync. Those checks look at this list even when downloadItemsSync is given a
        /// different list.
        /// </summary>
        private List<Belmetra.Client.Operations.Item> items;
        private CancellationToken cancellationToken;

        private readonly WebViewTab tab;
        private readonly Belmetra.Client.Operations.OutlookHealthManager healthManager;


        /// <summary>
        /// Null until InitTempDirectory or GetTempDirectory runs. Each InitTempDirectory call
        /// replaces it with a fresh random folder, so files downloaded before a second call stay in
        /// the earlier folder.
        /// </summary>
        private string? tmpDirectory;

        private readonly string operation;
        private readonly DocumentOperations documentOperations;
        /// <summary>
        /// A non-empty value disables every local-file shortcut, because the range is sent to the
        /// server as the "range" query parameter; Save also puts it into the suggested file name.
        /// </summary>
        private string? range;
        /// <summary>
        /// When true, downloadItems adds includeTnef=true to the content request.
        /// </summary>
        private bool includeTnef;

        // Progress milestone constants
        private const int PROGRESS_METADATA_END = 20;
        /// <summary>
        /// Single-item progress runs in three phases: 0 to 20 while Open waits for metadata, 20 to
        /// 80 while DownloadToFile waits for the server, and 80 to 100 while DownloadFileAsync
        /// writes bytes.
        /// </summary>
        private const int PROGRESS_PREDOWNLOAD_END = 80;
        private const int PROGRESS_DOWNLOAD_END = 100;

        /// <summary>
        /// The static DownloadItemSync passes a null tab, which is why the download path reports
        /// progress through tab?. calls. DocumentOperations is built here from the same tab and
        /// token, so metadata lookups stop on the same cancellation.
        /// </summary>
        public ItemOperations(string operation, List<Belmetra.Client.Operations.Item> items, WebViewTab tab, CancellationToken token, Belmetra.Client.Operations.OutlookHealthManager? healthManager = null, string? range = null, bool includeTnef = false)
        {
            this.items = items;
            this.cancellationToken = token;
            this.tab = tab;
            this.operation = operation;
            this.documentOperations = new DocumentOperations(tab, token);
            this.healthManager = healthManager;
            this.range = range;
            this.includeTnef = includeTnef;
        }

        /// <summary>
        /// Blocks until the downloads finish, then places the files on the clipboard as a file
        /// drop. The files stay in a temp folder that Copy does not delete, so a later paste can
        /// still read them.
        /// </summary>
        public void Copy()
        {
            InitTempDirectory();

            // Downloads that fail are dropped rather than returned as nulls, so the clipboard may
            // hold fewer files than there are items.
            List<string> files = downloadItemsSync(items, true);
            // Clipboard calls must run on the WPF UI thread, so this step is marshalled through
            // the dispatcher and waits for it to finish.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Logger.Info("Copying " + string.Join(",", files) + " to Clipboard");
                    // Set data on UI thread
                    System.Windows.Clipboard.SetDataObject(new System.Windows.DataObject(System.Windows.DataFormats.FileDrop, files.ToArray()));

                    tab.Message("ctxCopy", false, MessageParams.from(names()));
                }
                catch (Exception e)
                {
                    Logger.Error("Error executing process ", e);
                    tab.Message("ctxCopy", true, MessageParams.from(names()));
                }
                finally
                {
                    // Runs whether the clipboard step succeeded or not, after the result message
                    // has been sent; most other actions end with the same call in a finally block.
                    tab.Progress(null, 100);
                }
            });
        }

        /// <summary>
        /// Builds the document path of each item through DocumentOperations without downloading
        /// anything, then puts the paths on the clipboard as newline-separated text.
        /// </summary>
        public void CopyPaths()
        {
            try
            {
                // hashset to prevent duplicates if 2 items in different containers have the same management info
                HashSet<string> paths = new HashSet<string>();
                for (int i = 0; i < items.Count; i++)
                {
                    string path = documentOperations.DocumentPath(items[i]);
                    // A path that is already present is not added again, so the text holds each
                    // path once and follows the set's enumeration order.
                    paths.Add(path);
                    // Reports i, which starts at 0, so the last report is Count - 1; the finally
                    // block then sets the bar to 100.
                    tab.Progress(operation, items.Count, i, items[i].name);
                }

                // A clipboard failure here is only logged; no error message goes to the tab.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        Logger.Info("Copying Paths " + string.Join(",", paths) + " to Clipboard");
                        // Set data on UI thread
                        System.Windows.Clipboard.SetDataObject(new System.Windows.DataObject(System.Windows.DataFormats.Text, string.Join("\n", paths)));

                        tab.Message("ctxCopyPath", false, MessageParams.from(names()));
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Error executing process ", e);
                    }
                });
            }
            finally
            {
                tab.Progress(null, 100);
            }
        }

        /// <summary>
        /// Sorts each item into one of four routes: handled on disk (FILE items), opened as a
        /// browser or Teams link, opened through Outlook COM, or queued in itemsToDo for download.
        /// The queued items are then downloaded and started on a separate thread. For Delete, only
        /// local FILE items are acted on and the queue is not downloaded. The work is synchronous,
        /// so the returned task is already complete.
        /// </summary>
        public Task Open(bool openContainingMail, ItemAction action)
        {
            // With one item its name is shown from the start; with several the name is left out
            // until the per-item reports.
            tab.Progress(operation, items.Count, 0, items.Count == 1 ? items[0].name : null);
            try
            {
                // Ensure temp root directory once
                InitTempDirectory();

                List<Belmetra.Client.Operations.Item> itemsToDo = new List<Belmetra.Client.Operations.Item>();
                // Counts items opened through Outlook and, later, downloaded items; FILE items
                // opened on disk do not add to it.
                int complete = 0;

                bool isSingleItem = items.Count == 1;

                // Cancellation is checked at the top of each pass, outside the per-item catch. It
                // therefore aborts the whole of Open instead of queueing the item, and the finally
                // block still resets progress.
                for (int i = 0; i < items.Count; i++)
                {
                    //cancel requested
                    cancellationToken.ThrowIfCancellationRequested();

                    Belmetra.Client.Operations.Item item = items[i];
                    try
                    {
                        bool finished = false;

                        if (item.itemType == "FILE")
                        {
                            // Try to open file directly first
                            try
                            {
                                // Returns a path only for items with a file: URL whose file exists
                                // on disk, and null in every other case.
                                String? filePath = GetLocalFilePath(item.name, item.url, item.originalId);

                                // A non-empty range sends even existing local files to the
                                // download route, because the page extraction happens on the
                                // server.
                                if (filePath != null && File.Exists(filePath) && string.IsNullOrEmpty(range))
                                {
                                    // A delete that fails is rethrown into the catch below, which
                                    // queues the item. Delete skips the download phase, so that
                                    // item then ends with only the log entry.
                                    if (action == ItemAction.Delete)
                                    {
                                        try
                                        {
                                            Logger.Info("Deleting file: " + filePath);
                                            File.Delete(filePath);
                                            Logger.Info("Successfully deleted file: " + filePath);
                                        }
                                        catch (Exception deleteEx)
                                        {
                                            Logger.Error("Failed to delete file: " + filePath, deleteEx);
                                            throw;
                                        }
                                    }
                                    else
                                    {
                                        Logger.Info("Opening file directly " + filePath);
                                        Base.Start(filePath);
                                    }
                                    // File handled - don't add to itemsToDo
                                }
                                else if (action == ItemAction.Delete && filePath != null)
                                {
                                    // File doesn't exist locally - log but don't try to delete from server
                                    Logger.Info("File not found for deletion: " + filePath);
                                }
                                else
                                {
                                    // Not a local file or file doesn't exist - handle via download
                                    itemsToDo.Add(item);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Error opening file", ex);
                                itemsToDo.Add(item);
                            }
                        }
                        else
                        {
                            // When the policy disables opening through Outlook, a non-FILE item is
                            // neither opened nor queued, so it is skipped without a message.
                            if (App.Policy == null || !App.Policy.DisableOpenOutlook)
                            {
                                // Start a timer to simulate progress while waiting for server response
                                System.Threading.Timer? metadataTimer = null;
                                // These locals are captured by the timer callback, which runs on a
                                // thread-pool thread; each 200 ms tick adds one point, so the bar
                                // takes about 4 seconds to reach 20.
                                int metadataProgress = 0;
                                bool metadataReceived = false;
                                if (isSingleItem)
                                {
                                    metadataTimer = new System.Threading.Timer(_ =>
                                    {
                                        if (!metadataReceived && metadataProgress < PROGRESS_METADATA_END)
                                        {
                                            metadataProgress++;
                                            tab?.Progress(operation, metadataProgress, item.name);
                                        }
                                    }, null, 0, 200); // Update every 200ms, from 0% to 20%
                                }

                                // Blocks on the metadata request. A failure arrives wrapped in an
                                // AggregateException and reaches the per-item catch, which queues
                                // the item for download.
                                Dictionary<string, object> doc = documentOperations.Document(item.id).Result;

                                if (isSingleItem)
                                {
                                    // Server responded - move bar to 20% and stop timer
                                    metadataReceived = true;
                                    metadataTimer?.Dispose();
                                    // The bar jumps straight to 20 however far the timer got.
                                    tab.Progress(operation, PROGRESS_METADATA_END, item.name);
                                }

                                if (doc != null)
                                {
                                    // Both ids are read from the extendedAttributes element; a
                                    // missing attribute gives null, and either id alone is enough
                                    // for the Outlook route.
                                    String entryId = extendedAttribute(doc, "pidTagEntryId");
                                    String storeEntryId = extendedAttribute(doc, "pidTagStoreEntryId");
                                    Logger.Info($"document {item.id} pidTagEntryId {entryId} pidTagStoreEntryId {storeEntryId}");

                                    // Check for browser/teams preferences (from attributeFinder)
                                    string openWith = extendedAttribute(doc, "openWith");
                                    // An outlink is used only if it parses as an absolute http or
                                    // https URI; once started, finished is set, so Outlook and
                                    // download are both skipped.
                                    if (openWith == "browser" || openWith == "teams")
                                    {
                                        if (doc.ContainsKey("outlink"))
                                        {
                                            string outlink = jsonString(doc, "outlink");
                                            if (!string.IsNullOrEmpty(outlink)
                                                && Uri.TryCreate(outlink, UriKind.Absolute, out Uri? outlinkUri)
                                                && (outlinkUri.Scheme == Uri.UriSchemeHttps || outlinkUri.Scheme == Uri.UriSchemeHttp))
                                            {
                                                // Convert https to msteams for teams if Teams is installed
                                                if (openWith == "teams" && IsTeamsInstalled())
                                                {
                                                    // Only the https prefix is replaced, so an https
                                                    // link becomes the same link under the msteams
                                                    // scheme, and an http link is started unchanged.
                                                    outlink = outlink.Replace("https://", "msteams://");
                                                }
                                                
                                                Base.Start(outlink);
                                                finished = true;
                                            }
                                        }
                                    }

                                    // Check if new Outlook is enabled - skip COM operations if it is
                                    bool isNewOutlook = Belmetra.Client.Operations.OutlookClient.IsNewOutlookEnabled();
                                    
                                    // Check if enhanced support is required via health manager
                                    bool storeHealthy = healthManager == null || healthManager.IsStoreHealthy(item.url);
                                    // A null healthManager counts as healthy; an unhealthy store
                                    // only changes the logging here and disables the Outlook route
                                    // through canOpenInOutlook.
                                    if (!storeHealthy)
                                    {
                                        Logger.Info($"Store is not healthy for {item.id} - {item.url} - skipping COM, will use EML download");
                                    }
                                    else
                                    {
                                        Logger.Info("Store is healthy for " + item.id + " - " + item.url);
                                    }
                                    
                                    // All three must hold: classic Outlook rather than the new
                                    // one, at least one non-empty entry id, and a healthy store.
                                    bool canOpenInOutlook = !isNewOutlook && (Base.notEmpty(entryId) || Base.notEmpty(storeEntryId)) && storeHealthy;
                                    
                                    if (isNewOutlook)
                                    {
                                        Logger.Info("New Outlook detected for item " + item.id + " - skipping COM, will use EML download");
                                    }

                                    // Attachments take this route only when openContainingMail is
                                    // set; other non-attachment types take it whenever Outlook can
                                    // be used and no outlink was opened.
                                    if (!finished && ((openContainingMail && item.itemType == "ATTACHMENT") || (item.itemType != "FILE" && item.itemType != "ATTACHMENT")) && canOpenInOutlook)
                                    {
                                        String title = jsonString(doc, "title");
                                        String recipient = jsonString(doc, "recipient");
                                        String? containerFile = null;
                                        String? path = null;
                                        String? url = null;
                                        // Extract metadata for workaround
                                        try
                                        {
                                            // containerFile, path and url are handed to
                                            // OutlookClient.open as extra data. Any exception
                                            // while reading them is swallowed, and the values stay
                                            // null.
                                            if (doc.TryGetValue("extendedAttributes", out object? attrsObj) && attrsObj is JsonElement attrsElement)
                                            {
                                                if (attrsElement.TryGetProperty("containerFile", out JsonElement containerFileElement))
                                                {
                                                    containerFile = containerFileElement.GetString();
                                                }
                                            }
                                            if (doc.TryGetValue("path", out object? pathObj))
                                            {
                                                path = pathObj.ToString();
                                            }
                                            if (doc.TryGetValue("url", out object? urlObj))
                                            {
                                                url = urlObj.ToString();
                                            }
                                        }
                                        catch (Exception) { }
                                        // A false result sends the item to the fallback below.
                                        // complete is counted whichever way open returned.
                                        finished = Belmetra.Client.Operations.OutlookClient.open(entryId, storeEntryId, tab, title, item.itemType, recipient, action, containerFile, path, url, null, healthManager, cancellationToken);
                                        complete++;
                                    }
                                    if (!finished)
                                    {

                                        // An appointment that Outlook did not open is reported as
                                        // an error and is not downloaded.
                                        if (item.itemType == "APPOINTMENT")
                                        {
                                            tab.Message(operation, true, MessageParams.from(item.name));
                                        }
                                        else if (openContainingMail)
                                        {
                                            // The parent id replaces the item's id so that the
                                            // containing mail is downloaded. The new Item keeps
                                            // the attachment's name and type, so the downloaded
                                            // file is named after the attachment.
                                            string? parentId = jsonString(doc, "parentId");
                                            if (parentId != null)
                                            {
                                                // Preserve originalId for workaround mechanism
                                                itemsToDo.Add(new Belmetra.Client.Operations.Item(parentId, item.name, item.itemType, item.url, item.originalId));
                                            }
                                            else
                                            {
                                                itemsToDo.Add(item);
                                            }
                                        }
                                        else
                                        {
                                            itemsToDo.Add(item);
                                        }
                                    }
                                }
                                else
                                {
                                    // With no metadata returned, the item goes to the download
                                    // route.
                                    itemsToDo.Add(item);
                                }

                                metadataTimer = null;
                            }
                        }

                        Console.WriteLine("progress open " + items.Count + "/" + complete);
                        // Several items are reported as counts after each one; a single item is
                        // shown through the percentage phases instead.
                        if (!isSingleItem)
                        {
                            tab.Progress(operation, items.Count, complete, item.name);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error getting doc ", ex);
                        itemsToDo.Add(item);
                    }

                }

                // handle remaining items via download
                if (action != ItemAction.Delete)
                {
                    // Items queued during a Delete are never downloaded; only the progress reset
                    // in finally follows.
                    List<string> emailFiles = new List<string>();
                    for (int i = 0; i < itemsToDo.Count; i++)
                    {
                        Belmetra.Client.Operations.Item item = itemsToDo[i];
                        // Download each item synchronously (often single item)
                        string downloadResult = downloadItemSync(item);
                        emailFiles.Add(downloadResult);
                        if (!isSingleItem)
                        {
                            // The post-increment reports the count before this item is added to
                            // it.
                            tab.Progress(operation, items.Count, complete++, item.name);
                        }
                    }

                    Logger.Info("Opening items " + string.Join(",", emailFiles));

                    // Runs as a background STA thread, so the starts, sleeps and Outlook calls
                    // happen after Open has returned, and the thread does not keep the process
                    // alive at exit.
                    Thread thread = new Thread(() =>
                    {
                        foreach (String file in emailFiles)
                        {
                            Base.Start(file);
                            // Handle email actions with proper timing for Outlook
                            if (action != ItemAction.Open)
                            {
                                bool succeeded = false;
                                // OutlookClient.Action is given no file or item, so each wait
                                // gives the file just started time to open. Attempts follow waits
                                // of 500, 750 and 1000 ms, up to 2250 ms in all; a plain open just
                                // waits 500 ms before the next file.
                                foreach (int waitMs in new[] { 500, 750, 1000 })
                                {
                                    Thread.Sleep(waitMs);
                                    try
                                    {
                                        Belmetra.Client.Operations.OutlookClient.Action(action, cancellationToken);
                                        succeeded = true;
                                        break;
                                    }
                                    catch (Exception retryEx)
                                    {
                                        Logger.Info($"Email action retry after {waitMs}ms wait: {retryEx.Message}");
                                    }
                                }
                                if (!succeeded)
                                {
                                    Logger.Error($"Failed to execute email action {action} after multiple retries for {file}");
                                }
                            }
                            else
                            {
                                // Just a small delay for simple open operations
                                Thread.Sleep(500);
                            }
                        }
                    });
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            finally
            {
                // This reset runs while the background thread may still be starting files.
                tab.Progress(null, 100);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks only whether the Teams key exists under the current user's registry hive; any
        /// exception during the lookup counts as not installed.
        /// </summary>
        private bool IsTeamsInstalled()
        {
            try
            {
                // Check for Teams in common installation locations
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Teams"))
                {
                    return key != null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error checking if Teams is installed", ex);
                return false;
            }
        }

        // Helper functions for safe JSON value extraction
        private string? jsonString(Dictionary<string, object>? doc, string key)
        {
            // Returns null when the dictionary is null, the key is missing or the value is null. A
            // JsonElement is read with GetString, which throws for numbers, objects and arrays;
            // that exception is caught, logged and turned into null. Any other object is returned
            // through ToString.
            try
            {
                if (doc != null && doc.ContainsKey(key))
                {
                    object value = doc[key];
                    if (value != null)
                    {
                        if (value is System.Text.Json.JsonElement element)
                        {
                            return element.GetString();
                        }
                        else
                        {
                            return value.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error getting json value for " + key, ex);
            }
            return null;
        }

        /// <summary>
        /// Casts extendedAttributes straight to JsonElement and reads the property with GetString.
        /// An exception from the cast or from a non-string attribute goes to the caller, and in
        /// Open it lands in the per-item catch, which queues the item.
        /// </summary>
        private String? extendedAttribute(Dictionary<string, object>? doc, string key)
        {
            if (doc != null && doc.ContainsKey("extendedAttributes"))
            {
                object value = doc["extendedAttributes"];
                if (value != null)
                {
                    JsonElement attrs = (JsonElement)value;
                    if (attrs.TryGetProperty(key, out JsonElement attr))
                    {
                        return attr.GetString();
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Acts only on FILE items. An existing file is selected in its folder; otherwise its
        /// parent folder is opened. All other item types are passed over.
        /// </summary>
        public void OpenFolders()
        {
            try
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if ("FILE".Equals(items[i].itemType))
                    {
                        // Local System File (i.e. outlook not installed)
                        string? path = documentOperations.DocumentPath(items[i], true);

                        if (path != null && File.Exists(path))
                        {
                            Base.Select(path);
                            continue;
                        }

                        // GetDirectoryName gives null for a null path or a root path, and that
                        // case is logged here.
                        string? folder = System.IO.Path.GetDirectoryName(path);
                        if (folder == null)
                        {
                            Logger.Error($"OpenFolders: could not determine directory for item {items[i].id}, path='{path}'");
                        }
                        Base.Start(folder);
                    }
                }
            }
            finally
            {
                tab.Progress(null, 100);
            }
        }

        /// <summary>
        /// Renames the single local FILE item to its newName within its own folder. Every failed
        /// check sends a ctxRename error and stops; cancellation ends it with no message.
        /// </summary>
        public void Rename()
        {
            try
            {
                // Validate we have exactly one FILE item
                if (items == null || items.Count != 1 || items[0].itemType != "FILE")
                {
                    Logger.Error("Rename operation requires exactly one FILE item");
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                    return;
                }

                var item = items[0];

                // Validate we have a new name
                if (string.IsNullOrEmpty(item.newName))
                {
                    Logger.Error("New name is required for rename operation");
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                    return;
                }

                // Validate new name doesn't contain path separators or traversal patterns (security)
                if (item.newName.Contains("..") ||
                    item.newName.Contains(Path.DirectorySeparatorChar) ||
                    item.newName.Contains(Path.AltDirectorySeparatorChar) ||
                    item.newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    // The check above rejects "..", either directory separator and any invalid
                    // file-name character. For example "a/b.txt" and "a..b.txt" both fail, so the
                    // result can only be a sibling file in the same folder.
                    Logger.Error("Security: Invalid file name contains path separators or invalid characters: " + item.newName);
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                    return;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Get the local file path (uses file:// URL directly or checks local management)
                String? filePath = GetLocalFilePath(item.name, item.url, item.originalId);

                // Only files reachable through a file: URL can be renamed; downloads are never
                // used here.
                if (filePath == null || !File.Exists(filePath))
                {
                    Logger.Error("File not found for rename: " + filePath);
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                    return;
                }

                // Build the new full path
                string? directory = System.IO.Path.GetDirectoryName(filePath);
                if (string.IsNullOrEmpty(directory))
                {
                    Logger.Error("Could not determine directory for file: " + filePath);
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                    return;
                }

                string newPath = System.IO.Path.Combine(directory, item.newName);

                // Validate the resulting path is within the original directory (additional security check)
                string fullNewPath = System.IO.Path.GetFullPath(newPath);
                string fullDirectory = System.IO.Path.GetFullPath(directory);

                // The second condition covers a directory whose full path already ends in a
                // separator, such as a drive root. "C:\" plus a separator fails the StartsWith
                // check, but Combine gives exactly "C:\" followed by the new name.
                if (!fullNewPath.StartsWith(fullDirectory + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    !fullNewPath.Equals(System.IO.Path.Combine(fullDirectory, item.newName), StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Error("Security: Attempted path traversal blocked. NewPath: " + fullNewPath + ", Directory: " + fullDirectory);
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                    return;
                }

                // Perform the rename
                try
                {
                    Logger.Info("Renaming file from " + filePath + " to " + newPath);
                    // With overwrite false, an existing target raises IOException. The catches
                    // below are tried in order, so the file-exists filter comes before the
                    // sharing-violation filter and the general catch comes last.
                    File.Move(filePath, newPath, overwrite: false);
                    Logger.Info("Successfully renamed file to " + newPath);
                    tab.Message("ctxRename", false, MessageParams.from(names()));
                }
                catch (IOException fileExistsEx) when (File.Exists(newPath))
                {
                    Logger.Error("File already exists: " + newPath, fileExistsEx);
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                }
                catch (IOException lockEx) when (lockEx.HResult == -2147024864) // ERROR_SHARING_VIOLATION
                {
                    Logger.Error("File is currently in use and cannot be renamed: " + filePath, lockEx);
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                }
                catch (UnauthorizedAccessException accessEx)
                {
                    Logger.Error("Access denied while renaming file: " + filePath, accessEx);
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                }
                catch (Exception renameEx)
                {
                    Logger.Error("Failed to rename file from " + filePath + " to " + newPath, renameEx);
                    tab.Message("ctxRename", true, MessageParams.from(names()));
                }
            }
            catch (OperationCanceledException)
            {
                // Operation was cancelled, don't show error message
                return;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in rename operation", ex);
                tab.Message("ctxRename", true, MessageParams.from(names()));
            }
            finally
            {
                tab.Progress(null, 100);
            }
        }


        /// <summary>
        /// Items with empty names are skipped, so the list in a message can be shorter than the
        /// selection.
        /// </summary>
        private List<string> names()
        {
            List<string> titles = new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                if (Base.notEmpty(items[i].name))
                    titles.Add(items[i].name);
            }
            return titles;
        }

        /// <summary>
        /// Empty ids are skipped; SendEmailTo joins these values with commas into its recipient
        /// argument, and DragAndDrop logs them on failure.
        /// </summary>
        private List<string> ids()
        {
            List<string> titles = new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                if (Base.notEmpty(items[i].id))
                    titles.Add(items[i].id);
            }
            return titles;
        }

        /// <summary>
        /// Returns the target when it is free; otherwise it counts upward from 1 until a name is
        /// free. For example, if "report.pdf" and "report (1).pdf" exist, it returns "report
        /// (2).pdf".
        /// </summary>
        private string UniqueFilePath(string target)
        {
            if (!File.Exists(target))
                return target;

            string directory = Path.GetDirectoryName(target);
            string nameWithoutExt = Path.GetFileNameWithoutExtension(target);
            string ext = Path.GetExtension(target);

            int counter = 1;
            string newPath;

            do
            {
                newPath = Path.Combine(directory, $"{nameWithoutExt} ({counter}){ext}");
                counter++;
            }
            while (File.Exists(newPath));

            return newPath;
        }

        /// <summary>
        /// Only file: URLs qualify. The originalId is tried first as a literal path; after that,
        /// the folder parsed from the URL is combined with the item name. If neither exists, or the
        /// URL has any other scheme, null is returned.
        /// </summary>
        private String? GetLocalFilePath(String itemName, String itemUrl, String? originalId)
        {
            // Use the file:// URL directly if available (set when file was added to index)
            if (itemUrl != null && itemUrl.StartsWith("file://"))
            {
                // First check using originalId as file path  (backward compatibility)
                if (originalId!=null && File.Exists(originalId))
                {
                    Logger.Info("Opening file directly from original id " + originalId);
                    return originalId;
                }

                // Try to get file path from management URL (from /d/FILE/path/name)
                string filePath = System.IO.Path.Combine(Belmetra.Client.Util.BelmetraUrlParser.Path(itemUrl), itemName);

                if (File.Exists(filePath))
                {
                    Logger.Info("Opening file directly " + filePath);
                    return filePath;
                }
                else
                {
                    Logger.Info("Local File not found " + filePath);
                }
            }

            return null;
        }

        /// <summary>
        /// One item gets a save dialog with a suggested name. Several items get a folder picker,
        /// and each file is copied in under a unique name. In both cases the current temp folder is
        /// deleted in finally, which is safe because every file has already been copied out of it.
        /// </summary>
        public void Save()
        {
            try
            {
                InitTempDirectory();
                if (items.Count == 1)
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    String item = items[0].name;

                    // The extension comes from the item name and only when the name contains a
                    // dot; it decides both the range suffix and the dialog filter.
                    String? ext = item.Contains('.') ? System.IO.Path.GetExtension(item) : null;
                    string defaultFileName = asName(item, items[0].itemType, null);

                    // Strip extension before adding range to avoid "filename.pdf (1-2).pdf"
                    if (!string.IsNullOrEmpty(range) && ext != null)
                    {
                        string baseFileName = System.IO.Path.GetFileNameWithoutExtension(defaultFileName);
                        string cleanRange = range.Replace(" ", "");
                        // For example, the name "report.pdf" with range "1 - 2" becomes
                        // "report_1-2.pdf": spaces are removed and the range goes before the
                        // extension.
                        defaultFileName = baseFileName + "_" + cleanRange + ext;
                        Logger.Info("Updated filename with range: " + defaultFileName);
                    }

                    saveFileDialog.FileName = System.IO.Path.GetFileName(defaultFileName);

                    String filter = null;
                    String type = items[0].itemType;

                    // A .msg name is handled as a plain file, so it keeps the .msg extension
                    // instead of being switched to .eml.
                    if (ext == ".msg")
                        type = "FILE";

                    if ("MAIL" == type)
                    {
                        ext = ".eml";
                        filter = Belmetra.Client.Properties.Resources.EMail;
                    }
                    else if ("APPOINTMENT" == type)
                    {
                        ext = ".ics";
                        filter = Belmetra.Client.Properties.Resources.Calendar;
                    }
                    else if ("PERSON" == type)
                    {
                        ext = ".vcf";
                        filter = Belmetra.Client.Properties.Resources.Contact;
                    }
                    else if ("TASK" == type)
                    {
                        ext = ".ics";
                        filter = Belmetra.Client.Properties.Resources.Task;
                    }
                    

                    // The leading dot is removed for DefaultExt and the filter pattern. For ".eml"
                    // this gives DefaultExt "eml" and a filter of the form "<description>
                    // (*.eml)|*.eml|<all files> (*.*)|*.*"; a bare "." is skipped by the length
                    // test.
                    if (ext != null && ext.Length > 1)
                    {
                        ext = ext.Substring(1);
                        saveFileDialog.DefaultExt = ext;

                        filter = filter != null ? filter : Base.GetFileDescription(ext);
                        saveFileDialog.Filter = $"{filter} (*.{ext})|*.{ext}|{Belmetra.Client.Properties.Resources.AllFiles} (*.*)|*.*";
                    }
                    

                    bool? result = saveFileDialog.ShowDialog();
                    if (result == true)
                    {
                        String? path = saveFileDialog.FileName;

                        // Inline content takes priority and is written as UTF-8 text with no
                        // download.
                        if (!string.IsNullOrEmpty(items[0].content))
                        {
                            File.WriteAllText(path, items[0].content, System.Text.Encoding.UTF8);
                        }
                        else
                        {
                            //check if we can read the file
                            string msg_path = null;
                            // A non-empty range skips the local copy, because the page range must
                            // be cut by the server.
                            if (String.IsNullOrEmpty(range))
                            {
                                msg_path = GetLocalFilePath(items[0].name, items[0].url, items[0].originalId);
                            }
                            if (msg_path == null)
                            {
                                msg_path = downloadItemSync(items[0]);
                            }
                            // Overwrites an existing file only once the source is there.
                            System.IO.File.Copy(msg_path, path, true);
                        }

                        tab.Message("ctxSave", false, MessageParams.from(path));
                        tab.Progress(null, 100);
                        // The folder holding the saved file is opened after the success message.
                        Base.Start(System.IO.Path.GetDirectoryName(path));
                    }
                }
                else
                {
                    VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog();
                    if (folderBrowserDialog.ShowDialog() == true)
                    {
                        String folder = folderBrowserDialog.SelectedPath;

                        // avoid file saving for local files
                        List<Belmetra.Client.Operations.Item> itemsToDo = new List<Belmetra.Client.Operations.Item>();
                        // Local files are copied straight from their place on disk, and only the
                        // other items are downloaded.
                        Dictionary<Belmetra.Client.Operations.Item, String> localFiles = new Dictionary<Belmetra.Client.Operations.Item, String>();
                        for (int i = 0; i < items.Count; i++)
                        {
                            string? file = GetLocalFilePath(items[i].name, items[i].url, items[i].originalId);
                            if (file != null)
                            {
                                localFiles.Add(items[i], file);
                            }
                            else
                            {
                                itemsToDo.Add(items[i]);
                            }
                        }

                        // The results hold only successful downloads, in the order they finished.
                        // The loop below pairs them with the non-local items by position alone;
                        // since each copy is named after its own downloaded file, the pairing does
                        // not change the names.
                        List<string> results = downloadItemsSync(itemsToDo, true);

                        int download = 0;
                        bool success = false;

                        for(int i=0; i < items.Count; i++)
                        {
                            string file;
                            if (localFiles.ContainsKey(items[i]))
                            {
                                file = localFiles[items[i]];
                            }
                            else if (download < results.Count)
                            {
                                file = results[download++];
                            }
                            else
                            {
                                continue;
                            }


                            // The copy keeps the source's file name, and UniqueFilePath adds "
                            // (n)" when that name is already taken in the chosen folder.
                            string newfile = UniqueFilePath(System.IO.Path.Combine(folder, System.IO.Path.GetFileName(file)));
                            System.IO.File.Copy(file, newfile);
                            success = true;
                        }
                        if(success)
                        {
                        Base.Start(folder);
                        }
                        // The error flag is set when fewer downloads succeeded than were
                        // requested.
                        tab.Message("ctxSave", results.Count < itemsToDo.Count, MessageParams.from(names()));
                    }
                }
            }
            finally
            {
                // cleanup
                if (tmpDirectory != null)
                {
                    try
                    {
                        // When InitTempDirectory fell back to the shared Temp root, this deletes
                        // that whole root.
                        Directory.Delete(tmpDirectory,true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error deleting temporary directory " + tmpDirectory, ex);
                    }
                }
                tab.Progress(null, 100);
            }
            
        }

        /// <summary>
        /// Builds a zip at a path the user chooses. Each item is downloaded in turn and streamed
        /// into an entry named after the downloaded file. On cancellation the unfinished archive is
        /// deleted before the exception is rethrown.
        /// </summary>
        public void Zip()
        {
            InitTempDirectory();
            string? tempFile = null; // Track temp file for cleanup
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.FileName = "Belmetra Archive";
                saveFileDialog.DefaultExt = ".zip";
                saveFileDialog.Filter = "Zip Files(.zip)|*.zip";

                if (saveFileDialog.ShowDialog() == true)
                {
                    tab.Progress(operation, PROGRESS_DOWNLOAD_END, 1);
                    tempFile = saveFileDialog.FileName;
                    // The archive is opened in Create mode, which fails on an existing file, so
                    // any file already at the chosen path is deleted first.
                    if (File.Exists(tempFile))
                    {
                        // Zip.Open with write mode would throw if we don't delete the file
                        System.IO.File.Delete(tempFile);
                    }

                    String path;
                    using (var zipToOpen = ZipFile.Open(tempFile, ZipArchiveMode.Create))
                    {
                        for (int i = 0; i < items.Count; i++)
                        {
                            tab.Progress(operation, items.Count, i - 1, items[i].name);
                            cancellationToken.ThrowIfCancellationRequested();
                            // Uses showProgress false, so a single item's bar follows the timed
                            // phases in DownloadToFile, and the count reports around this line
                            // cover several items.
                            path = downloadItemSync(items[i]);
                            cancellationToken.ThrowIfCancellationRequested();
                            if (path != null)
                            {
                                using (var stream = zipToOpen.CreateEntry(System.IO.Path.GetFileName(path)).Open())
                                {
                                    using (var srcStream = File.OpenRead(path))
                                    {
                                        srcStream.CopyTo(stream);
                                    }
                                }
                                tab.Progress(operation, items.Count, i, path);
                            }
                        }
                    }


                    // open explorer
                    try
                    {
                        Base.Start(System.IO.Path.GetDirectoryName(tempFile));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error executing process ", ex);
                    }
                    tab.Message("ctxZip", false, MessageParams.from(names()));
                }
            }
            catch (OperationCanceledException)
            {
                // in multi-part files: downloading task is canceled => remove temp file
                //                      zipped file is not complete => remove it
                if (tempFile != null) File.Delete(tempFile);
                // Rethrown so the caller sees the cancellation; finally still deletes the temp
                // folder and resets progress.
                throw;
            }
            finally
            {

                // cleanup
                if (tmpDirectory != null)
                {
                    try
                    {
                        Directory.Delete(tmpDirectory, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error deleting temporary directory " + tmpDirectory, ex);
                    }
                }
                tab.Progress(null, 100);
            }

        }

        /// <summary>
        /// Downloads every item and passes the successful files to OutlookClient.Create with the
        /// resource text; failed downloads are simply missing from the list it receives.
        /// </summary>
        public void SendAsEmail()
        {
            try
            {
                InitTempDirectory();

                List<string> files = downloadItemsSync(items, true);

                Logger.Info("Forwarding " + string.Join(",", files) + " to Clipboard");
                Belmetra.Client.Operations.OutlookClient.Create(Belmetra.Client.Properties.Resources.sentFromBelmetra, files, cancellationToken);
                tab.Message("ctxSendAsEmail", false, MessageParams.from(names()));
            }
            finally
            {
                tab.Progress(null, 100);
            }
        }

        /// <summary>
        /// Sends no progress reset; the item ids, joined with commas, are the recipients passed to
        /// CreateTo.
        /// </summary>
        public void SendEmailTo()
        {
            Logger.Info("Opening mails with TO as " + string.Join(",", ids()));
            Belmetra.Client.Operations.OutlookClient.CreateTo("", string.Join(",", ids()), cancellationToken);

        }

        public void MoveToFolder()
        {
            MoveToFolder(null);
        }

        /// <summary>
        /// Mails are moved through an Outlook folder picker, and files through targetPath or a
        /// folder dialog, so a mixed selection runs both. targetPath applies only to files.
        /// </summary>
        public void MoveToFolder(string? targetPath)
        {
            bool hasMails = false;
            bool hasFiles = false;
            bool failed = false;
            List<string> failedItems = new List<string>();
            try
            {
                // check if exists mails
                for (int i = 0; i < items.Count; i++)
                {
                    if ("MAIL" == items[i].itemType)
                        hasMails = true;
                    if ("FILE" == items[i].itemType)
                        hasFiles = true;
                    // The scan stops early once both kinds have been seen.
                    if (hasMails & hasFiles)
                    {
                        break;
                    }
                }

                if (hasMails)
                {
                    failedItems.AddRange(MoveToFolderOutlook());
                }

                if (hasFiles)
                {
                    failed = !MoveToFolderFiles(targetPath);
                }
            }
            catch (Exception ex)
            {
                failed = true;
                Logger.Error("Error selecting folder ", ex);
                tab.Message(operation, true, MessageParams.from(names()));
            }
            finally
            {
                // Names of mails that failed in Outlook take priority. The success message is sent
                // only when nothing failed; when MoveToFolderFiles returns false, no message is
                // sent from here.
                if (failedItems.Count > 0)
                {
                    tab.Message(operation, true, MessageParams.from(failedItems));
                }
                else if (!failed)
                    tab.Message("ctxMoveToFolder", false, MessageParams.from(names()));
                tab.Progress(null, 100);
            }
        }

        public void MoveToFolderFiles()
        {
            MoveToFolderFiles(null);
        }

        /// <returns>False when no folder was chosen or a file could not be moved.</returns>
        public bool MoveToFolderFiles(string? targetFolderPath)
        {
            // With no path given, the folder dialog is shown on the UI thread through the
            // dispatcher. A folder that is missing or not chosen returns false without a tab
            // message.
            string? targetFolder = targetFolderPath;
            if (string.IsNullOrEmpty(targetFolder))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var folderPicker = new CommonOpenFileDialog
                    {
                        IsFolderPicker = true
                    };
                    if (folderPicker.ShowDialog() == CommonFileDialogResult.Ok)
                    {
                        targetFolder = folderPicker.FileName;
                    }
                });
            }
            if (string.IsNullOrEmpty(targetFolder) || !System.IO.Directory.Exists(targetFolder))
            {
                Console.WriteLine("Invalid folder path.");
                return false;
            }

            // The count includes non-FILE items, so the progress total can be larger than the
            // number of files moved.
            int count = items.Count;
            int done = 0;
            bool moved = true;

            foreach (Belmetra.Client.Operations.Item item in items)
            {
                if (item.itemType == "FILE")
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string? file = GetLocalFilePath(item.name, item.url, item.originalId);
                    // A FILE item whose local file cannot be found is skipped without making the
                    // result false.
                    if (file != null && File.Exists(file))
                    {
                        string targetPath = Path.Combine(targetFolder, Path.GetFileName(file));
                        try
                        {
                            // Overwrite is true, so a same-named file in the target folder is
                            // replaced.
                            System.IO.File.Move(file, targetPath, true);
                            done++;
                            tab.Progress(operation, count, done, item.name);
                        }
                        catch (Exception ex)
                        {
                            moved = false;
                            tab.Message(operation, true, MessageParams.from(names()));
                            Logger.Error("Error moving file: " + item.name + " to " + targetPath, ex);
                        }
                    }
                }
            }
            return moved;
        }

        /// <summary>
        /// If no Outlook folder is chosen, every item name is returned as failed. A mail without
        /// entry ids is added to the failed list, while an exception for a mail is only logged and
        /// does not add it.
        /// </summary>
        public List<string> MoveToFolderOutlook()
        {
            Microsoft.Office.Interop.Outlook.MAPIFolder folder = Belmetra.Client.Operations.OutlookClient.SelectFolder();
            List<string> failedItems = new List<string>();
            if (folder != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].itemType == "MAIL")
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string id = items[i].id;
                        try
                        {
                            tab.Progress(operation, items.Count, i - 1, items[i].name);

                            // Blocks on the metadata request for each mail; the entry ids come
                            // from extendedAttributes, as they do in Open.
                            var doc = documentOperations.Document(id).Result;

                            if (doc != null)
                            {
                                String entryId = extendedAttribute(doc, "pidTagEntryId");
                                String storeEntryId = extendedAttribute(doc, "pidTagStoreEntryId");
                                if (Base.notEmpty(entryId) || Base.notEmpty(storeEntryId))
                                {
                                    Belmetra.Client.Operations.OutlookClient.MoveToFolder(entryId, storeEntryId, folder, cancellationToken);
                                }
                                else
                                {
                                    failedItems.Add(items[i].name);
                                }
                                tab.Progress(operation, items.Count, i, items[i].name);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Error selecting folder ", ex);
                        }
                    }
                }
            }
            else
            {
                failedItems.AddRange(names());
            }
            return failedItems;
        }

        /// <summary>
        /// Zips every item into a file in the temp folder and attaches it to a new Outlook mail.
        /// The temp folder is not deleted here; it remains in the static list for later cleanup.
        /// </summary>
        public void ZipAndSend()
        {
            try
            {
                InitTempDirectory();

                // create file
                string tempFile = System.IO.Path.Combine(GetTempDirectory(), "Belmetra Archive.zip");
                // Because InitTempDirectory has just made a fresh empty folder, the fixed archive
                // name is normally free when the zip is created.
                try
                {
                    using (var zipToOpen = ZipFile.Open(tempFile, ZipArchiveMode.Create))
                    {
                        for (int i = 0; i < items.Count; i++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            String path = downloadItemSync(items[i]);
                            cancellationToken.ThrowIfCancellationRequested();
                            if (path != null)
                            {
                                using (var stream = zipToOpen.CreateEntry(System.IO.Path.GetFileName(path)).Open())
                                {
                                    using (var srcStream = File.OpenRead(path))
                                    {
                                        srcStream.CopyTo(stream);
                                    }
                                }
                                tab.Progress(operation, items.Count, i, path);
                            }
                        }
                    }

                    Belmetra.Client.Operations.OutlookClient.Create(Belmetra.Client.Properties.Resources.sentFromBelmetra, tempFile, cancellationToken);
                    tab.Message("ctxZipAndSend", false, MessageParams.from(names()));
                }
                catch (OperationCanceledException opcancel)
                {
                    // in multi-part files: downloading task is canceled => remove temp file
                    //                      zipped file is not complete => remove it
                    File.Delete(tempFile);
                    throw opcancel;
                }
            }
            finally
            {
                tab.Progress(null, 100);
            }
        }

        /// <summary>
        /// Downloads every item, then starts a copy drag of the files from the main window on the
        /// UI thread. DoDragDrop does not return until the drop ends, and only then is the success
        /// message sent.
        /// </summary>
        public void DragAndDrop()
        {
            InitTempDirectory();

            List<string> files = downloadItemsSync(items, true);

            Logger.Info("D&D'ing " + string.Join(",", files) + " to Clipboard");
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    System.Windows.DragDrop.DoDragDrop(Application.Current.MainWindow, new System.Windows.DataObject(System.Windows.DataFormats.FileDrop, files.ToArray()), System.Windows.DragDropEffects.Copy);
                    tab.Message("ctxDnd", false, MessageParams.from(names()));
                }
                catch (Exception e)
                {
                    Logger.Error("Error executing process " + string.Join(Environment.NewLine, ids()), e);
                    tab.Message("ctxDnd", true, MessageParams.from(names()));
                }
                finally
                {
                    tab.Progress(null, 100);
                }
            });
        }

        /// <summary>
        /// Treats a null path like a missing file, so callers can pass DocumentPath results
        /// directly.
        /// </summary>
        bool canRead(String? file)
        {
            return file != null && File.Exists(file);
        }

        public List<String> downloadItemsSync()
        {
            return downloadItemsSync(items, true);
        }

        /// <summary>
        /// Runs the list download for one item without count reports; returns null when that
        /// download failed or was cancelled.
        /// </summary>
        public String downloadItemSync(Belmetra.Client.Operations.Item item)
        {
            var results = downloadItemsSync(new List<Belmetra.Client.Operations.Item>() { item }, false);
            if (results == null || results.Count == 0)
                return null;
            return results[0];
        }



        /// <summary>
        /// Builds a one-off instance with a null tab and the operation name "download". It gets its
        /// own temp folder through GetTempDirectory, and its single-item progress timer calls tab?.
        /// so it reports nothing.
        /// </summary>
        public static String DownloadItemSync(Belmetra.Client.Operations.Item item, CancellationToken cancellationToken)
        {
            var ops = new ItemOperations("download", new List<Belmetra.Client.Operations.Item>() { item }, null, cancellationToken);
            return ops.downloadItemSync(item);
        }



        /// <summary>
        /// Copies web view cookies first and waits for that to finish, then starts every download
        /// and collects the tasks as each completes. The results are in completion order, not item
        /// order, and failed or cancelled downloads, which return null, are left out.
        /// </summary>
        public List<String> downloadItemsSync(List<Belmetra.Client.Operations.Item> items, bool showProgress)
        {
            try
            {
                CookieManager.SyncFromWebView2(tab, Base.GetServerUrl(),cancellationToken).GetAwaiter().GetResult();
                var tasks = downloadItems(operation, items);
                List<String> results = new List<string>();
                int complete = 0;
                while (tasks.Count > 0)
                {
                    // Blocks on the next finished task. DownloadToFile catches its own errors and
                    // returns null, so a task finishing here usually carries a value rather than
                    // an exception.
                    Task<String> finishedTask = Task.WhenAny(tasks).Result;
                    tasks.Remove(finishedTask);
                    if (finishedTask.Result != null)
                        results.Add(finishedTask.Result);

                    complete++;
                    if (showProgress)
                    {
                        // With showProgress true, the bar shows completed downloads against the
                        // list size, for example 2 of 3 after the second download finishes.
                        tab.Progress(operation, items.Count, complete);
                    }
                }
                return results;
            }
            finally
            {
                if (showProgress)
                {
                    tab.Progress(null, 100);
                }
            }

        }

        /// <summary>
        /// Fills a new container from CookieManager for the given URL; when no cookies come back,
        /// the container stays empty and the request goes out without cookies.
        /// </summary>
        internal static CookieContainer cookieContainer(string url)
        {
            CookieContainer container = new CookieContainer();

            List<System.Net.Cookie> cookies = CookieManager.GetCookies(url);

            if (cookies != null)
            {
                foreach (System.Net.Cookie cookie in cookies)
                {
                    container.Add(cookie);
                }
            }
            else
            {
                Logger.Error("CookieManager returned NULL cookies for " + url);
            }

            return container;
        }






        /// <summary>
        /// Returns one task per item. A readable local file becomes an already-completed task
        /// holding its path. Everything else becomes a request to the content endpoint, with id,
        /// client=true and the optional range and includeTnef values.
        /// </summary>
        public List<Task<String>> downloadItems(string operation, List<Belmetra.Client.Operations.Item> items)
        {
            // Ensures a temp folder exists before any task starts, so all downloads of this call
            // land in the same folder.
            GetTempDirectory();


            List<Task<String>> tasks = new List<Task<String>>();
            for (int i = 0; i < items.Count; i++)
            {
                Belmetra.Client.Operations.Item item = items[i];
                Console.WriteLine("Getting " + item.name);

                bool done = false;

                if (String.IsNullOrEmpty(range))
                {
                    // Applies to FILE items and to any item with a file: URL, but only when no
                    // range is set.
                    if ("FILE" == item.itemType || (item.url != null && item.url.StartsWith("file://")))
                    {
                        // Local file - use path from management URL
                        string? p = documentOperations.DocumentPath(item, true);

                        if (canRead(p))
                        {
                            tasks.Add(Task.FromResult(p));
                            done = true;
                            Logger.Info("Using direct copy for " + p);
                        }
                    }
                }

                if (!done)
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>
                    {
                        { "id", item.id }, { "client", true }
                    };

                    if (!string.IsNullOrEmpty(range))
                    {
                        parameters.Add("range", range);
                        Logger.Info("Adding range parameter for PDF extraction: " + range);
                    }

                    if (includeTnef)
                    {
                        parameters.Add("includeTnef", true);
                    }

                    string url = WebViewOperations.DocUrl("/api/v1/documents/{id}/content", parameters);
                    Logger.Info("downloading from " + url);

                    //progress
                    double progress = ((double)i / (items.Count)) * 100;
                    // progress is the item's position as a percentage: the second of four items (i
                    // = 1) gives 25.
                    tasks.Add(DownloadToFile(operation, url, item.name, item.itemType, progress));
                }
            }
            return tasks;
        }

        /// <summary>
        /// Picks the file name for a download. A .msg title or the Outlook message content type
        /// always gives .msg. Otherwise the type decides: MAIL gives .eml, APPOINTMENT and TASK
        /// give .ics, PERSON gives .vcf and NOTE gives .zip; any other title goes through
        /// Base.AsFileName unchanged.
        /// </summary>
        private String asName(String? title, String? type, String? contentType)
        {

            String ext = null;

            try
            {
                // If GetExtension throws on the title, the error is logged and ext stays null, so
                // the choice falls to the type alone.
                ext = System.IO.Path.GetExtension(title);

            }
            catch (Exception ex)
            {
                Logger.Error("error getting extension for " + title, ex);
            }

            if ("application/vnd.ms-outlook".Equals(contentType) || ".msg" == ext)
            {
                return Base.AsFileNameNoExtension(title) + ".msg";
            }
            else if ("MAIL".Equals(type))
            {
                return Base.AsFileNameNoExtension(title) + ".eml";
            }
            else if ("APPOINTMENT".Equals(type))
            {
                return Base.AsFileNameNoExtension(title) + ".ics";
            }
            else if ("PERSON".Equals(type))
            {
                return Base.AsFileNameNoExtension(title) + ".vcf";
            }
            else if ("TASK".Equals(type))
            {
                return Base.AsFileNameNoExtension(title) + ".ics";
            }
            else if ("NOTE".Equals(type))
            {
                return Base.AsFileNameNoExtension(title) + ".zip";
            }
            else
            {
                return Base.AsFileName(title);
            }
        }


        //open/close processes
        public string InitTempDirectory()
        {
            // Picks a random name under the data path's Temp folder and draws again while that
            // folder exists. If creation fails, it falls back to the Temp root itself. The result
            // is stored in the field and added to the static list either way.
            try
            {
                do
                {
                    tmpDirectory = System.IO.Path.Combine(Base.GetPaths().dataPath, "Temp", System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName()));

                } while (Directory.Exists(tmpDirectory));

                Directory.CreateDirectory(tmpDirectory);
            }
            catch (Exception ex)
            {
                Logger.Error("Error creating temp dir", ex);
                tmpDirectory = System.IO.Path.Combine(Base.GetPaths().dataPath, "Temp");
            }
            tmpDirectories.Add(tmpDirectory);
            return tmpDirectory;
        }

        /// <summary>
        /// Deletes every recorded folder. A folder that is already gone throws and is logged, and
        /// the list is not cleared, so a later call tries the same folders again.
        /// </summary>
        public static void RemoveTempDirectories()
        {
            foreach (String dir in tmpDirectories)
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error deleting "+dir, ex);
                }
            }
        }

        /// <summary>
        /// Creates a folder only when none exists yet; unlike InitTempDirectory, repeated calls
        /// return the same folder.
        /// </summary>
        public string? GetTempDirectory()
        {
            if (tmpDirectory == null)
            {
                tmpDirectory = InitTempDirectory();
            }

            return tmpDirectory;
        }



        /// <summary>
        /// Downloads one URL into the temp folder and returns the saved path, or null. It makes up
        /// to two attempts, each holding the instance semaphore. Any non-success status, including
        /// a redirect (because redirects are not followed), is logged and retried. Cancellation
        /// returns null at once; after both attempts fail, an error message names the title.
        /// </summary>
        private async Task<String?> DownloadToFile(string? action, string url, string? title, string? type, double progress)
        {
            // Start a timer to simulate progress while waiting for the server
            System.Threading.Timer? progressTimer = null;
            int timerProgress = PROGRESS_METADATA_END;
            bool serverResponded = false;

            if (items != null && items.Count == 1)
            {
                // Each 300 ms tick adds one point from 20 up to 80; the 60 steps take about 18
                // seconds, unless the server answers first.
                progressTimer = new System.Threading.Timer(_ =>
                {
                    if (!serverResponded && timerProgress < PROGRESS_PREDOWNLOAD_END)
                    {
                        timerProgress++;
                        tab?.Progress(operation, timerProgress, items[0].name);
                    }
                }, null, 0, 300); // Update every 300ms, from 20% to 80%
            }

            try
            {
                HttpClientHandler handler = new HttpClientHandler()
                {
                    UseCookies = true,
                    CookieContainer = cookieContainer(url),
                    AllowAutoRedirect = false,  // Controlled-origin API - NEVER follow redirects
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };
                using (handler)
                using (HttpClient client = new HttpClient(handler))
                {
                    // GetAsync with its default completion option buffers the whole body before
                    // returning, so this 89-second limit covers the full transfer. A timeout
                    // surfaces as a TaskCanceledException, which the cancellation catch below
                    // turns into a null result without a retry or tab message.
                    client.Timeout = TimeSpan.FromSeconds(89);
                    HttpResponseMessage? response = null;

                    for (int retries = 0; retries < 2; retries++)
                    {
                        try
                        {
                            SetHeaders(client);

                            // The permit is released in finally only after the file has been
                            // written, because the return below awaits DownloadFileAsync inside
                            // this try.
                            await _semaphore.WaitAsync();
                            response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);

                            // Server responded - stop the timer and clean up
                            if (items != null && items.Count == 1)
                            {
                                serverResponded = true;
                                progressTimer?.Dispose();
                                progressTimer = null;
                            }

                            // Check for 403 Forbidden specifically
                            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                Logger.Error($"*** 403 FORBIDDEN *** Likely authentication issue - cookie may be expired or invalid for {url}");
                            }

                            // Log detailed response for failed requests
                            if (!response.IsSuccessStatusCode)
                            {
                                Logger.Info("Retrying " + url + ": " + response.StatusCode.ToString() + " (" + response.ReasonPhrase + ")");
                            }

                            if (response != null && response.IsSuccessStatusCode == false)
                            {
                                throw new IOException("error getting " + url + " " + response.StatusCode.ToString() + " (" + response.ReasonPhrase + ")");
                            }

                            if (response == null)
                            {
                                throw new IOException($"error getting {url} no response");
                            }

                            // Validate response content type before extracting data
                            string? contentType = response.Content.Headers.TryGetValues("Content-Type", out var contentTypes)
                                ? contentTypes.FirstOrDefault()
                                : null;

                            var contentLength = response.Content.Headers.ContentLength;
                            Logger.Info("Response Content-Type: " + (contentType ?? "null") + ", Content-Length: " + (contentLength?.ToString() ?? "unknown"));

                            // Detect HTML responses which might indicate authentication redirect or error page
                            if (contentType != null && contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase))
                            {
                                // An HTML response is only logged; it is still saved under the
                                // name chosen from the title and type.
                                Logger.Error($"WARNING: Received HTML content for {title} (type: {type}). This may indicate an authentication redirect or error page.");
                            }

                            // extract data from Http Response
                            String tmpFile = GetTempDirectory() + "\\" + asName(title, type, contentType);
                            Logger.Info("Downloaded " + url + " to " + tmpFile);
                            return await DownloadFileAsync(response, tmpFile).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            return null; // ONLY place that returns null on cancellation
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Error downloading " + url, ex);
                        }
                        finally
                        {
                            _semaphore.Release();
                        }
                    }

                    // Only reached after all attempts fail (cancellation returns earlier)
                    Logger.Info("Error downloading " + url);
                    // Reached only when both attempts failed without being cancelled.
                    tab?.Message(action, true, new MessageParams() { Name = title });
                    return null;
                }
            }
            finally
            {
                // Clean up timer if it's still running
                progressTimer?.Dispose();
            }
        }

        public async System.Threading.Tasks.Task<string> DownloadFileAsync(
        HttpResponseMessage response, string outputPath)
        {
            // The path is first made unique, and FileMode.CreateNew then fails rather than
            // overwrite a file created in the meantime.
            outputPath = Base.MakeUniqueFilePath(outputPath);

            using (var fileStream = new FileStream(outputPath, FileMode.CreateNew))
            {
                Logger.Info("Saving file to " + outputPath);
                var contentStream = response.Content;
                // A missing Content-Length gives -1, and with that the byte-based progress below
                // is never reported.
                long totalBytes = contentStream.Headers.ContentLength ?? -1;
                byte[] buffer = new byte[8192];

                int bytesRead;
                long totalRead = 0;
                int oldProgress = 0;

                using (var stream = await contentStream.ReadAsStreamAsync())
                {
                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        totalRead += bytesRead;

                        // Update progress for single item during download phase (PROGRESS_PREDOWNLOAD_END% to 100%)
                        if (items != null && items.Count == 1 && totalBytes > 0)
                        {
                            // Calculate download progress (0.0 to 1.0)
                            double downloadProgress = (double)totalRead / totalBytes;
                            // Map to PROGRESS_PREDOWNLOAD_END-PROGRESS_DOWNLOAD_END% range
                            int progress = PROGRESS_PREDOWNLOAD_END + (int)(downloadProgress * (PROGRESS_DOWNLOAD_END - PROGRESS_PREDOWNLOAD_END));

                            if (oldProgress != progress)
                            {
                                tab?.Progress(operation, progress, items[0].name);
                                oldProgress = progress;
                            }
                        }
                    }
                }
            }

            return outputPath;
        }

        /// <summary>
        /// Adds keep-alive, a fixed User-Agent, gzip and deflate encodings and en-US with en at
        /// quality 0.9 to the client's default headers; DownloadToFile calls it again on each
        /// attempt.
        /// </summary>
        void SetHeaders(System.Net.Http.HttpClient client)
        {
            client.DefaultRequestHeaders.Connection.Add("keep-alive");
            client.DefaultRequestHeaders.Add("User-Agent", "Belmetra Client/1.0");

            client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));

            client.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("en-US"));
            client.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("en", 0.9));
        }


        /// <summary>
        /// Deletes every recorded folder that still exists and writes the outcome of each one to
        /// the console; the list itself is left as it is.
        /// </summary>
        internal static void OnExit()
        {
            foreach (string directory in tmpDirectories)
            {
                try
                {
                    if (System.IO.Directory.Exists(directory))
                    {
                        System.IO.Directory.Delete(directory, true);
                        Console.WriteLine("Temporary directories deleted successfully.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error deleting temporary directories: " + ex.Message);
                }
            }
        }

    }



}
