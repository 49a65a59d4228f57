/*
 * Puts text on the Windows clipboard from one background STA thread, which the WinForms clipboard
 * requires, and tells the requesting tab whether it worked. SetClipboard stores the text and tab
 * under a lock and signals the thread. The thread takes the pending pair, writes it with retries
 * and reports back through tab.Message as "ctxCopy".
 */
#region

using Belmetra.Client.Webview;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Clipboard = System.Windows.Forms.Clipboard;
using DataFormats = System.Windows.Forms.DataFormats;

#endregion

namespace Belmetra.Client.Operations;

public static class ClipboardWorker
{
    #region Fields

    private static readonly AutoResetEvent signal;

    private static readonly object _lock;
    /// <summary>
    /// Holds the pending text; a newer SetClipboard call made before the thread wakes replaces it,
    /// so only the latest text is written.
    /// </summary>
    private static object nextData = null;
    private static WebViewTab nextTab = null;
    private static Exception lastError = null;
    private static readonly Thread staThread;

    #endregion

    #region Constructors

    static ClipboardWorker()
    {
        signal = new AutoResetEvent(false);
        _lock = new object();
        nextData = null;
        lastError = null;
        staThread = new Thread(() =>
        {
            while (true)
            {
                signal.WaitOne();
                object toSet = null;
                WebViewTab tab;
                lock (_lock)
                {
                    tab = nextTab;
                    toSet = nextData;
                    // Clearing the slot makes a later wake with no new text skip both the write
                    // and the message.
                    nextData = null;
                    lastError = null;
                }

                if (toSet != null)
                {
                    try
                    {
                        // Retry several times; another app may hold the clipboard open (CLIPBRD_E_CANT_OPEN).
                        // The last failure falls through to the error below.
                        for (int attempt = 0; attempt < 10; attempt++)
                        {
                            try
                            {
                                Clipboard.SetDataObject(toSet, copy: false);
                                break;
                            }
                            catch (ExternalException ex) when (ex.ErrorCode == unchecked((int)0x800401D0) && attempt < 9)
                            {
                                Thread.Sleep(10);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                    }

                    // The flag is true when the write failed, including when every retry hit the
                    // busy-clipboard error.
                    tab?.Message("ctxCopy", lastError is not null);
                }
            }
        });
        staThread.SetApartmentState(ApartmentState.STA);
        // Because this is a background thread, its endless loop does not keep the process alive at
        // exit.
        staThread.IsBackground = true;
        staThread.Start();
    }

    #endregion

    #region Methods

    public static void SetClipboard(WebViewTab tab, string text)
    {
        lock (_lock)
        {
            nextData = text;
            nextTab = tab;
        }
        signal.Set();
    }

    #endregion
}
