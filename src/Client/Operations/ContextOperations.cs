/*
 * Receives context-menu commands from a web view tab as JSON and carries them out. Dispatch runs
 * DispatchSync and then calls tab.Progress() with no arguments. DispatchSync reads the action and
 * handles the clipboard and cancel commands itself. For item actions, it passes the listed items
 * and a shared cancellation token to ItemOperations, choosing the method by action name. openFile
 * and execute start files or Outlook items on separate threads so the caller does not wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belmetra.Client.Webview;

namespace Belmetra.Client.Operations;

internal class ContextOperations
{
    // Holds all the UI related operations (context Menu )
    private CancellationTokenSource? cancellationTokenSource;

    public ContextOperations()
    {
        // One source is shared by every operation started since the last cancel. ctxCancelAction
        // cancels it, which stops all of those operations together, and the next command replaces
        // it.
        cancellationTokenSource = new CancellationTokenSource();
    }

    internal async Task Dispatch(WebViewTab tab, string json, OutlookHealthManager? healthManager = null)
    {
        _ = Operations.Context(json).action;
        // DispatchSync catches its own exceptions, so tab.Progress() runs after every command,
        // including a cancel that returned early.
        await DispatchSync(json, tab, healthManager);
        tab.Progress();
    }

    internal async Task DispatchSync(string json, WebViewTab tab, OutlookHealthManager? healthManager = null)
    {
        try
        {
            var op = Operations.Context(json);
            var action = op.action;
            MessageParams msgParams = new MessageParams();

            Logger.Info("Executing " + op + " " + json);

            // Actions that do not start with "ctx" are logged above and otherwise ignored.
            if (action != null && action.StartsWith("ctx"))
            {
                var names = new List<string>();
                try
                {
                    // ctxCopyText does not return here, but no item branch below matches its name.
                    if ("ctxCopyText".Equals(action))
                    {
                        var text = op.value;
                        clipboardText(tab, text);
                    }

                    if ("ctxCancelAction".Equals(action))
                    {
                        // Cancel only signals the token and sets progress to 100. It neither waits
                        // for the cancelled work nor replaces the source; the next command does
                        // that.
                        cancellationTokenSource!.Cancel();
                        tab.Progress(null, 100d, null);
                        return;
                    }

                    // A running operation keeps its token until a cancel has used it.
                    if (cancellationTokenSource == null || cancellationTokenSource.IsCancellationRequested)
                    {
                        cancellationTokenSource?.Dispose();
                        cancellationTokenSource = new CancellationTokenSource();
                    }
                    CancellationToken token = cancellationTokenSource.Token;

                    // When items are missing or empty, no ItemOperations is created, so an item
                    // action sent without items does nothing.
                    List<Item>? items = null;
                    if (op.items != null && op.items.Any())
                        items = op.items;

                    if (items != null && items.Any())
                    {
                        foreach (Item item in items)
                        {
                            // Names are kept only to label the error message at the end; an item
                            // whose name cannot be read is left out of that list.
                            try
                            {
                                names.Add(item.name);
                            }
                            catch (Exception ex)
                            {
                                Logger.Info("Unable to get item details from " + json);
                            }
                        }

                        if (names.Count == 1)
                        {
                            msgParams.Count = names.Count;
                        }
                        else if (names.Count > 1)
                        {
                            msgParams.Count = names.Count;
                        }

                        ItemOperations ops = new ItemOperations(action, items, tab, token, healthManager, op.range,
                            OutlookClient.IsOutlookClassic());

                        Logger.Info("Starting Item Operation for " + string.Join(",", items.Select(i => i?.id)));

                        // The action strings are distinct, so at most one of the following branch
                        // groups runs for a command even though they are separate ifs.
                        if ("ctxDnd".Equals(action))
                        {
                            ops.DragAndDrop();
                        }

                        if ("ctxSendAsEmail".Equals(action))
                        {
                            ops.SendAsEmail();
                        }

                        if ("ctxSendEmailTo".Equals(action))
                        {
                            ops.SendEmailTo();
                        }

                        if ("ctxMoveToFolder".Equals(action))
                        {
                            ops.MoveToFolder(op.value);
                        }
                        
                        if ("ctxCopy".Equals(action))
                        {
                            ops.Copy();
                        }


                        if ("ctxCopyPath".Equals(action))
                        {
                            ops.CopyPaths();
                        }

                        // These six actions share Open: the first argument is true only for
                        // ctxOpenMail, and the ItemAction stays None for ctxOpen and ctxOpenMail.
                        // Only Open is awaited; the other item methods are called synchronously.
                        if ("ctxOpen".Equals(action) || "ctxOpenMail".Equals(action) || "ctxReply".Equals(action) ||
                            "ctxReplyAll".Equals(action) || "ctxForward".Equals(action) || "ctxDelete".Equals(action))
                        {

                            ItemAction itemAction = ItemAction.None;

                            if ("ctxReply".Equals(action))
                            {
                                itemAction = ItemAction.Reply;
                            }

                            if ("ctxReplyAll".Equals(action))
                            {
                                itemAction = ItemAction.ReplyAll;
                            }

                            if ("ctxForward".Equals(action))
                            {
                                itemAction = ItemAction.Forward;
                            }

                            if ("ctxDelete".Equals(action))
                            {
                                itemAction = ItemAction.Delete;
                            }

                            await ops.Open("ctxOpenMail".Equals(action), itemAction);
                        }

                        if ("ctxSave".Equals(action))
                        {
                            ops.Save();
                        }

                        if ("ctxOpenFolder".Equals(action))
                        {
                            ops.OpenFolders();
                        }

                        if ("ctxRename".Equals(action))
                        {
                            ops.Rename();
                        }
                        if ("ctxZip".Equals(action))
                        {
                            ops.Zip();
                        }
                        if ("ctxZipAndForward".Equals(action))
                        {
                            ops.ZipAndSend();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Cancellation ends quietly in the empty catch above. Any other error is
                    // logged and reported to the tab under the action name, with the first item's
                    // name or "Unknown" if none was read.
                    Logger.Error("error in item actions", ex);
                    tab.Message(action, true, new MessageParams() {Name = names.Count > 0 ? names[0] : "Unknown"});
                }
            }

            return;
        }
        catch (Exception ex)
        {
            // This outer catch covers parsing the JSON and logging, which happen before the inner
            // try.
            Logger.Error("Error executing process " + json, ex);
        }
    }

    public void openFile(string title, string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            Logger.Error("openFile called with null/empty path for '" + title + "'");
            return;
        }

        // Base.Start runs on its own thread so the caller returns immediately, and nothing reports
        // back whether the start worked.
        Thread t = new Thread(() =>
        {
            Base.Start(path);
        });
        t.Start();
    }

    private void execute(string action, string path, string type, string title, long size, string pidTagEntryId, string pidTagStoreEntryId, string recipient, string id, WebViewTab tab, CancellationToken token)
    {
        try
        {
            // FILE and FOLDER entries are opened as paths. Any other type is treated as an Outlook
            // item, identified by its entry id and store entry id and opened with ItemAction.None.
            if ("FILE".Equals(type) || "FOLDER".Equals(type))
            {
                openFile(title, path);
            }
            else
            {
                Thread t = new Thread(() =>
                {
                    // The thread catches its own errors, since an exception escaping a plain
                    // Thread would end the process.
                    try
                    {
                        OutlookClient.open(pidTagEntryId, pidTagStoreEntryId, tab, title, type,
                            recipient, ItemAction.None, null, null, null, null, null, token);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Error executing process ", e);
                    }
                });
                t.Start();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error executing process ", ex);
        }
    }

    public static void clipboardText(WebViewTab tab, string text)
    {
        // Returns as soon as the text is queued; the outcome reaches the tab later as a ctxCopy
        // message from the clipboard thread.
        ClipboardWorker.SetClipboard(tab, text);
    }
}
