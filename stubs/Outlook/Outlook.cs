// Stand-in for Microsoft.Office.Interop.Outlook (not served here): plain classes holding the data
// that a host fills in, with the members the add-in and the client call. Resolve looks a name up
// among the session's address entries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }

    public enum OlExchangeStoreType
    {
        olExchangePublicFolder = 2,
        olNotExchange = 3,
        olAdditionalExchangeMailbox = 4
    }

    public class Application
    {
        public NameSpace Session { get; set; } = new NameSpace();

        /// <summary>The inspector window that is open in front, or null.</summary>
        public Inspector Inspector { get; set; }

        public Inspector ActiveInspector()
        {
            return Inspector;
        }

        public object CreateItem(OlItemType itemType)
        {
            // itemType is ignored and a MailItem always comes back. Outlook creates the kind of
            // item that itemType names.
            return new MailItem();
        }
    }

    public class Inspector
    {
        public object CurrentItem { get; set; }
    }

    public class NameSpace
    {
        public Recipient CurrentUser { get; set; }

        /// <summary>The address book that Recipient.Resolve searches.</summary>
        public List<AddressEntry> AddressEntries { get; } = new List<AddressEntry>();

        public Stores Stores { get; } = new Stores();

        /// <summary>The folder the user picks in Outlook's folder picker, or null when cancelled.</summary>
        public MAPIFolder PickedFolder { get; set; }

        public Recipient CreateRecipient(string recipientName)
        {
            return new Recipient(this, recipientName);
        }

        public MAPIFolder PickFolder()
        {
            // No dialog is shown here; the preset PickedFolder is returned. Outlook shows its
            // folder picker and returns the user's choice.
            return PickedFolder;
        }

        public object GetItemFromID(string entryIDItem, object entryIDStore = null)
        {
            foreach (var folder in AllFolders(entryIDStore as string))
                foreach (var item in folder.Items)
                    if (item is OutlookItem outlookItem && outlookItem.EntryID == entryIDItem)
                        return item;
            throw new ArgumentException("No item with ID " + entryIDItem);
        }

        public MAPIFolder GetFolderFromID(string entryIDFolder, object entryIDStore = null)
        {
            foreach (var folder in AllFolders(entryIDStore as string))
                if (folder.EntryID == entryIDFolder)
                    return folder;
            throw new ArgumentException("No folder with ID " + entryIDFolder);
        }

        private IEnumerable<MAPIFolder> AllFolders(string storeId)
        {
            foreach (var store in Stores)
                if (string.IsNullOrEmpty(storeId) || store.StoreID == storeId)
                    foreach (var folder in store.GetRootFolder().AllFolders())
                        yield return folder;
        }
    }

    public class Recipient
    {
        private readonly NameSpace session;

        public Recipient(NameSpace session, string name)
        {
            this.session = session;
            Name = name;
            Address = name;
        }

        public string Name { get; set; }
        public string Address { get; set; }
        public AddressEntry AddressEntry { get; set; }
        public bool Resolved { get; private set; }

        /// <summary>Finds the entry whose name or address is this recipient's name.</summary>
        public bool Resolve()
        {
            foreach (var entry in session?.AddressEntries ?? new List<AddressEntry>())
            {
                if (string.Equals(entry.Name, Name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.Address, Name, StringComparison.OrdinalIgnoreCase))
                {
                    AddressEntry = entry;
                    Address = entry.Address;
                    Resolved = true;
                    break;
                }
            }
            return Resolved;
        }
    }

    public class Recipients : List<Recipient>
    {
    }

    public class AddressEntry
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Address { get; set; }

        /// <summary>The Exchange user behind an "EX" entry, or null.</summary>
        public ExchangeUser ExchangeUser { get; set; }

        public ExchangeUser GetExchangeUser()
        {
            return ExchangeUser;
        }
    }

    public class ExchangeUser
    {
        public string PrimarySmtpAddress { get; set; }
    }

    public class Stores : List<Store>
    {
    }

    public class Store
    {
        public string StoreID { get; set; }
        public OlExchangeStoreType ExchangeStoreType { get; set; } = OlExchangeStoreType.olNotExchange;
        public MAPIFolder RootFolder { get; set; } = new MAPIFolder();

        public MAPIFolder GetRootFolder()
        {
            return RootFolder;
        }
    }

    public class Folders : List<MAPIFolder>
    {
    }

    public class Items : List<object>
    {
    }

    public class MAPIFolder
    {
        public string Name { get; set; }
        public string EntryID { get; set; }
        public Folders Folders { get; } = new Folders();
        public Items Items { get; } = new Items();

        internal IEnumerable<MAPIFolder> AllFolders()
        {
            yield return this;
            foreach (var child in Folders)
                foreach (var folder in child.AllFolders())
                    yield return folder;
        }
    }

    public class Attachments : List<object>
    {
    }

    /// <summary>What Outlook's items share here: an ID, a folder, and being shown, moved or deleted.</summary>
    public abstract class OutlookItem
    {
        public string EntryID { get; set; }
        public string Subject { get; set; }
        public bool Displayed { get; private set; }
        public MAPIFolder Parent { get; set; }

        public void Display(object modal = null)
        {
            // This stub only sets a flag, while Outlook opens the item in an inspector window.
            Displayed = true;
        }

        public void Delete()
        {
            // The item just leaves its folder here. Outlook's Delete moves it to the Deleted Items
            // folder.
            Parent?.Items.Remove(this);
            Parent = null;
        }

        public object Move(MAPIFolder destFldr)
        {
            Delete();
            destFldr.Items.Add(this);
            Parent = destFldr;
            // Returns the same object with its EntryID unchanged. Outlook returns the item that
            // now sits in the target folder.
            return this;
        }
    }

    public class MailItem : OutlookItem
    {
        public string SenderEmailType { get; set; }
        public string SenderEmailAddress { get; set; }
        public string To { get; set; }
        public Recipients Recipients { get; set; } = new Recipients();
        public Attachments Attachments { get; } = new Attachments();

        public MailItem Reply()
        {
            return new MailItem { Subject = "RE: " + Subject, To = SenderEmailAddress };
        }

        public MailItem ReplyAll()
        {
            return new MailItem { Subject = "RE: " + Subject, To = string.Join(";", new[] { SenderEmailAddress }.Concat(Recipients.Select(r => r.Address))) };
        }

        public MailItem Forward()
        {
            var forward = new MailItem { Subject = "FW: " + Subject };
            forward.Attachments.AddRange(Attachments);
            return forward;
        }
    }

    public class AppointmentItem : OutlookItem
    {
    }

    public class Explorer
    {
        public Selection Selection { get; set; } = new Selection();
    }

    /// <summary>The selected items, indexed from 1 as in Outlook.</summary>
    public class Selection
    {
        public List<object> Items { get; } = new List<object>();

        public int Count => Items.Count;

        public object this[object index] => Items[Convert.ToInt32(index) - 1];
    }
}
