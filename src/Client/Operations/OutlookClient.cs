/*
 * Works with classic Outlook through its object model: finds an item by its MAPI IDs, or by its
 * title in the folder at its path, and shows it or applies reply, reply all, forward or delete;
 * makes new mails; picks folders and moves items there. Where Outlook cannot be reached it throws
 * NotConnectedException.
 */
using Belmetra.Client.Webview;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Exception = System.Exception;

namespace Belmetra.Client.Operations;

internal static class OutlookClient
{
    public static bool IsNewOutlookEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Preferences");
            return key != null && "1".Equals(key.GetValue("UseNewOutlook")?.ToString());
        }
        catch (Exception ex)
        {
            Logger.Error("Error reading the new Outlook setting", ex);
            return false;
        }
    }

    public static bool IsOutlookClassic()
    {
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey("Outlook.Application");
            return key != null && !IsNewOutlookEnabled();
        }
        catch (Exception ex)
        {
            Logger.Error("Error checking for classic Outlook", ex);
            return false;
        }
    }

    private static Application Outlook()
    {
        try
        {
            return new Application();
        }
        catch (Exception ex)
        {
            throw new NotConnectedException("Outlook cannot be reached", ex);
        }
    }

    public static bool open(string entryId, string storeEntryId, WebViewTab tab, string title, string type, string recipient,
        ItemAction action, string containerFile, string path, string url, OutlookFolderCache folderCache,
        OutlookHealthManager healthManager, CancellationToken token)
    {
        var started = DateTime.UtcNow;
        bool success = false;
        try
        {
            token.ThrowIfCancellationRequested();
            var session = Outlook().Session;
            object item = FindItem(session, entryId, storeEntryId) ?? FindByTitle(session, path, title, folderCache ?? new OutlookFolderCache());
            if (item == null)
            {
                Logger.Info($"Outlook {type} '{title}' not found by ID {entryId} nor in folder {path}");
                return false;
            }
            success = true;
            if (!Apply(item, action))
            {
                Logger.Info($"Outlook {type} '{title}' is not shown by Outlook here");
                return false;
            }
            return true;
        }
        finally
        {
            healthManager?.RecordOperationResult(url, success, DateTime.UtcNow - started);
        }
    }

    public static void Action(ItemAction action, CancellationToken token)
    {
        if (action == ItemAction.None || action == ItemAction.Open)
        {
            return;
        }
        token.ThrowIfCancellationRequested();
        var item = Outlook().ActiveInspector()?.CurrentItem
            ?? throw new InvalidOperationException("No item is open in Outlook");
        Apply(item, action);
    }

    public static void Create(string subject, List<string> files, CancellationToken token)
    {
        var mail = (MailItem)Outlook().CreateItem(OlItemType.olMailItem);
        mail.Subject = subject;
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            mail.Attachments.Add(file);
        }
        mail.Display();
    }

    public static void Create(string subject, string file, CancellationToken token)
    {
        Create(subject, new List<string> { file }, token);
    }

    public static void CreateTo(string subject, string to, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var mail = (MailItem)Outlook().CreateItem(OlItemType.olMailItem);
        mail.Subject = subject;
        mail.To = to;
        mail.Display();
    }

    public static MAPIFolder SelectFolder()
    {
        return Outlook().Session.PickFolder();
    }

    public static void MoveToFolder(string entryId, string storeEntryId, MAPIFolder folder, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var item = Outlook().Session.GetItemFromID(entryId, storeEntryId);
        if (item is MailItem mail)
            mail.Move(folder);
        else if (item is AppointmentItem appointment)
            appointment.Move(folder);
    }

    private static object FindItem(NameSpace session, string entryId, string storeEntryId)
    {
        if (string.IsNullOrEmpty(entryId))
        {
            return null;
        }
        try
        {
            return session.GetItemFromID(entryId, storeEntryId);
        }
        catch (Exception ex)
        {
            Logger.Info("Outlook item " + entryId + " not found by ID: " + ex.Message);
            return null;
        }
    }

    private static object FindByTitle(NameSpace session, string path, string title, OutlookFolderCache folderCache)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(title))
        {
            return null;
        }
        foreach (var store in folderCache.StoresFor(session.Stores, path))
        {
            var folder = folderCache.GetFolderByPath(session, store, path);
            if (folder == null) continue;
            foreach (object item in folder.Items)
            {
                var subject = item is MailItem mail ? mail.Subject : (item as AppointmentItem)?.Subject;
                if (title.Equals(subject))
                    return item;
            }
        }
        return null;
    }

    /// <summary>Shows or acts on a mail or appointment; false for any other item.</summary>
    private static bool Apply(object item, ItemAction action)
    {
        if (item is MailItem mail)
        {
            switch (action)
            {
                case ItemAction.Reply: mail.Reply().Display(); break;
                case ItemAction.ReplyAll: mail.ReplyAll().Display(); break;
                case ItemAction.Forward: mail.Forward().Display(); break;
                case ItemAction.Delete: mail.Delete(); break;
                default: mail.Display(); break;
            }
            return true;
        }
        else if (item is AppointmentItem appointment)
        {
            if (action == ItemAction.Delete)
                appointment.Delete();
            else
                appointment.Display();
            return true;
        }
        return false;
    }
}
