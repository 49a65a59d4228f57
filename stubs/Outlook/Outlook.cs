// Stand-in for Microsoft.Office.Interop.Outlook (not served here): plain classes holding the data
// that a host fills in, with the members the add-in and the client call. Resolve looks a name up
// among the session's address entries.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        public NameSpace Session { get; set; } = new NameSpace();
    }

    public class NameSpace
    {
        public Recipient CurrentUser { get; set; }

        /// <summary>The address book that Recipient.Resolve searches.</summary>
        public List<AddressEntry> AddressEntries { get; } = new List<AddressEntry>();

        public Recipient CreateRecipient(string recipientName)
        {
            return new Recipient(this, recipientName);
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

    public class MailItem
    {
        public string Subject { get; set; }
        public string SenderEmailType { get; set; }
        public string SenderEmailAddress { get; set; }
        public Recipients Recipients { get; set; } = new Recipients();
    }

    public class AppointmentItem
    {
        public string Subject { get; set; }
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
