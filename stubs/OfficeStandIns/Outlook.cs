// Stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): Outlook can't be had
// here. It holds the members the add-in uses, named and shaped as the real API, with the Outlook
// behaviour the add-in relies on done for real (property-change, write and send events, drafts,
// folders, move, delete and find), plus a few plain builders the Outlook stand-in program and the
// tests use to set up a session (AddAccount, Deliver, ShowInlineResponse, CloseInlineResponse).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDisplayType { olUser = 0, olDistList = 1, olForum = 2, olAgent = 3, olOrganization = 4, olPrivateDistList = 5, olRemoteUser = 6 }

    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry = 0, olExchangeDistributionListAddressEntry = 1,
        olExchangeRemoteUserAddressEntry = 5, olOutlookContactAddressEntry = 10,
        olOutlookDistributionListAddressEntry = 11, olSmtpAddressEntry = 30
    }

    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16 }

    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1 }

    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }

    public delegate void ItemEvents_10_SendEventHandler(ref bool Cancel);
    public delegate void ItemEvents_10_WriteEventHandler(ref bool Cancel);
    public delegate void ItemEvents_10_BeforeAutoSaveEventHandler(ref bool Cancel);
    public delegate void ItemEvents_10_BeforeAttachmentAddEventHandler(Attachment Attachment, ref bool Cancel);
    public delegate void ItemEvents_10_PropertyChangeEventHandler(string Name);
    public delegate void ExplorerEvents_10_InlineResponseEventHandler(object Item);
    public delegate void ExplorerEvents_10_InlineResponseCloseEventHandler();
    public delegate void ExplorerEvents_10_ActivateEventHandler();
    public delegate void InspectorEvents_10_CloseEventHandler();
    public delegate void InspectorEvents_10_ActivateEventHandler();
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_SendEventHandler Send;
        event ItemEvents_10_WriteEventHandler Write;
        event ItemEvents_10_BeforeAutoSaveEventHandler BeforeAutoSave;
        event ItemEvents_10_BeforeAttachmentAddEventHandler BeforeAttachmentAdd;
        event ItemEvents_10_PropertyChangeEventHandler PropertyChange;
    }

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_InlineResponseEventHandler InlineResponse;
        event ExplorerEvents_10_InlineResponseCloseEventHandler InlineResponseClose;
        event ExplorerEvents_10_ActivateEventHandler Activate;
    }

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_CloseEventHandler Close;
        event InspectorEvents_10_ActivateEventHandler Activate;
    }

    /// <summary>A plain collection with Outlook's 1-based indexer.</summary>
    public abstract class OutlookCollection<T> : IEnumerable
    {
        internal readonly List<T> _list = new List<T>();
        public int Count { get { lock (_list) return _list.Count; } }
        /// <summary>
        /// Only numbers work as an index here. A name, which many Outlook collections also accept,
        /// fails in Convert.ToInt32.
        /// </summary>
        public T this[object index] { get { lock (_list) return _list[Convert.ToInt32(index) - 1]; } }
        internal T[] Snapshot() { lock (_list) return _list.ToArray(); }
        internal void AddItem(T item) { lock (_list) _list.Add(item); }
        internal bool RemoveItem(T item) { lock (_list) return _list.Remove(item); }
        public IEnumerator GetEnumerator() => Snapshot().GetEnumerator();
    }

    public class Application
    {
        private readonly Explorer _explorer;
        private Inspector _activeInspector;

        public Application()
        {
            Session = new NameSpace(this);
            _explorer = new Explorer(this);
        }

        public NameSpace Session { get; }
        public Inspectors Inspectors { get; } = new Inspectors();
        public NameSpace GetNamespace(string Type) => Session;
        public Explorer ActiveExplorer() => _explorer;
        public Inspector ActiveInspector() => _activeInspector;

        public object CreateItem(OlItemType ItemType) =>
            ItemType == OlItemType.olMailItem ? new MailItem(this) : (object)new AppointmentItem();

        internal void Activate(Inspector inspector) => _activeInspector = inspector;

        internal void Closed(Inspector inspector)
        {
            Inspectors.RemoveItem(inspector);
            if (_activeInspector == inspector)
                _activeInspector = Inspectors.Snapshot().LastOrDefault();
        }
    }

    public interface _NameSpace
    {
        Accounts Accounts { get; }
        Stores Stores { get; }
    }

    public class NameSpace : _NameSpace
    {
        private readonly Application _app;
        internal NameSpace(Application app) { _app = app; }

        public Accounts Accounts { get; } = new Accounts();
        public Stores Stores { get; } = new Stores();

        /// <summary>Stand-in builder: an account with its own store; port is what its server listens on.</summary>
        public Account AddAccount(string smtpAddress, uint port)
        {
            var store = new Store(smtpAddress);
            Stores.AddItem(store);
            var account = new Account(smtpAddress, store, port, (uint)Accounts.Count + 1);
            Accounts.AddItem(account);
            return account;
        }

        /// <summary>Opens a data file as a store of its own, with no account delivering to it.</summary>
        public void AddStore(object Store) => Stores.AddItem(new Store(System.IO.Path.GetFileNameWithoutExtension((string)Store)));

        /// <summary>Stand-in builder: a message from sender received in the account's Inbox.</summary>
        public MailItem Deliver(Account account, string sender, string subject)
        {
            var item = new MailItem(_app) { _subject = subject, Sent = true, Sender = new AddressEntry(sender, sender) };
            item.PropertyAccessor.SetProperty(PropertyAccessor.InternetMessageId, "<" + Guid.NewGuid().ToString("N") + "@" + sender.Split('@').Last() + ">");
            item.Place(account.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
            return item;
        }
    }

    public interface _Account
    {
        string SmtpAddress { get; }
        string DisplayName { get; }
        string UserName { get; }
        Store DeliveryStore { get; }
    }

    public class Account : _Account
    {
        internal Account(string smtpAddress, Store store, uint port, uint id)
        {
            SmtpAddress = smtpAddress;
            DeliveryStore = store;
            Port = port;
            Id = id;
        }

        public string SmtpAddress { get; }
        public string DisplayName => SmtpAddress;
        public string UserName => SmtpAddress.Split('@')[0];
        public Store DeliveryStore { get; }
        internal uint Port { get; }
        internal uint Id { get; }
    }

    public class Accounts : OutlookCollection<Account> { }

    public class Stores : OutlookCollection<Store> { }

    public class Store
    {
        private readonly Folder _root;

        internal Store(string displayName)
        {
            DisplayName = displayName;
            StoreID = Guid.NewGuid().ToString("N").ToUpperInvariant();
            _root = new Folder("Top of Information Store", this);
            foreach (var name in new[] { "Inbox", "Drafts", "Sent Items", "Deleted Items" })
                _root.Folders.AddItem(new Folder(name, this));
        }

        public string StoreID { get; }
        public string DisplayName { get; }
        public MAPIFolder GetRootFolder() => _root;

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            switch (FolderType)
            {
                case OlDefaultFolders.olFolderInbox: return _root.Folders["Inbox"];
                case OlDefaultFolders.olFolderDrafts: return _root.Folders["Drafts"];
                case OlDefaultFolders.olFolderSentMail: return _root.Folders["Sent Items"];
                // Any other folder kind gives Deleted Items in this stub, whereas Outlook returns
                // the folder of that kind, such as Calendar or Contacts.
                default: return _root.Folders["Deleted Items"];
            }
        }
    }

    public interface MAPIFolder
    {
        string Name { get; }
        string EntryID { get; }
        Store Store { get; }
        Folders Folders { get; }
        Items Items { get; }
    }

    public class Folder : MAPIFolder
    {
        internal Folder(string name, Store store)
        {
            Name = name;
            Store = store;
            Folders = new Folders(store);
        }

        public string Name { get; }
        public string EntryID { get; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
        public Store Store { get; }
        public Folders Folders { get; }
        public Items Items { get; } = new Items();
    }

    public class Folders : OutlookCollection<MAPIFolder>
    {
        private readonly Store _store;
        internal Folders(Store store) { _store = store; }

        /// <summary>
        /// A name with no matching folder throws InvalidOperationException here, where Outlook
        /// raises a COMException.
        /// </summary>
        public MAPIFolder this[string name] => Snapshot().First(f => f.Name == name);

        /// <summary>
        /// A name already in use gives a second folder of the same name here, while Outlook refuses
        /// to create it and raises an error.
        /// </summary>
        public MAPIFolder Add(string Name)
        {
            var folder = new Folder(Name, _store);
            AddItem(folder);
            return folder;
        }
    }

    public class Items : OutlookCollection<object>
    {
        /// <summary>
        /// Only the filter form "[Subject] = 'value'", matched ignoring case. As in Outlook, a string
        /// value must be quoted (single or double quotes).
        /// </summary>
        public dynamic Find(string Filter)
        {
            var parts = Filter.Split(new[] { '=' }, 2);
            string value = parts.Length == 2 ? parts[1].Trim() : "";
            if (parts[0].Trim() != "[Subject]" || value.Length < 2 || "'\"".IndexOf(value[0]) < 0 || value[value.Length - 1] != value[0])
                throw new COMException("Cannot parse condition: " + Filter);
            string subject = value.Substring(1, value.Length - 2);
            return Snapshot().OfType<MailItem>().FirstOrDefault(m => string.Equals(m.Subject, subject, StringComparison.OrdinalIgnoreCase));
        }
    }

    public interface _MailItem
    {
        Recipients Recipients { get; }
        string Subject { get; set; }
        Account SendUsingAccount { get; set; }
        bool Sent { get; }
        string EntryID { get; }
        PropertyAccessor PropertyAccessor { get; }
        void Save();
        void Send();
        object Move(MAPIFolder DestFldr);
        void Delete();
    }

    public class MailItem : _MailItem, ItemEvents_10_Event
    {
        private readonly Application _app;
        internal string _subject;
        private Account _sendUsingAccount;
        private MailItem _draftCopy;
        private ItemEvents_10_SendEventHandler _send;
        private ItemEvents_10_WriteEventHandler _write;
        private ItemEvents_10_PropertyChangeEventHandler _propertyChange;

        internal MailItem(Application app)
        {
            _app = app;
            Recipients = new Recipients(this);
        }

        event ItemEvents_10_SendEventHandler ItemEvents_10_Event.Send { add { _send += value; } remove { _send -= value; } }
        event ItemEvents_10_WriteEventHandler ItemEvents_10_Event.Write { add { _write += value; } remove { _write -= value; } }
        /// <summary>
        /// Handlers added to BeforeAutoSave or BeforeAttachmentAdd are dropped and never run,
        /// unlike Outlook, which raises these events before an AutoSave and before an attachment is
        /// added.
        /// </summary>
        event ItemEvents_10_BeforeAutoSaveEventHandler ItemEvents_10_Event.BeforeAutoSave { add { } remove { } }
        event ItemEvents_10_BeforeAttachmentAddEventHandler ItemEvents_10_Event.BeforeAttachmentAdd { add { } remove { } }
        event ItemEvents_10_PropertyChangeEventHandler ItemEvents_10_Event.PropertyChange { add { _propertyChange += value; } remove { _propertyChange -= value; } }

        public Recipients Recipients { get; }
        public AddressEntry Sender { get; internal set; }
        public bool Sent { get; internal set; }
        public string EntryID { get; private set; } = "";
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        public MAPIFolder Parent { get; private set; }
        internal Explorer InlineExplorer { get; set; }
        internal Inspector Inspector { get; set; }

        public string Subject
        {
            get { return _subject; }
            set { _subject = value; RaisePropertyChange("Subject"); }
        }

        public Account SendUsingAccount
        {
            get { return _sendUsingAccount; }
            set { _sendUsingAccount = value; RaisePropertyChange("SendUsingAccount"); }
        }

        /// <summary>The To line: setting it replaces the recipients and raises one change of "To".</summary>
        public string To
        {
            get { return string.Join("; ", Recipients.Snapshot().Select(r => r.Address)); }
            set { Recipients.Replace(value.Split(';').Select(a => a.Trim()).Where(a => a.Length > 0)); }
        }

        internal void RaisePropertyChange(string name) => _propertyChange?.Invoke(name);

        /// <summary>A reply to the sender, from the account whose store received this message.</summary>
        public MailItem Reply()
        {
            var reply = new MailItem(_app) { _subject = "RE: " + Subject };
            reply._sendUsingAccount = _app.Session.Accounts.Snapshot().FirstOrDefault(a => a.DeliveryStore == Parent?.Store);
            if (Sender != null)
                reply.Recipients.Add(Sender.Address);
            return reply;
        }

        /// <summary>Opens the item in its own inspector window.</summary>
        public void Display()
        {
            var inspector = new Inspector(_app, this);
            Inspector = inspector;
            _app.Inspectors.AddItem(inspector);
            _app.Activate(inspector);
            _app.Inspectors.RaiseNewInspector(inspector);
        }

        /// <summary>
        /// Raises Write, then keeps the draft in the Drafts folder of the sending account's store: an
        /// item already in a folder is saved where it is; a new item leaves a copy there, headers
        /// included, replacing its earlier copy.
        /// </summary>
        public void Save()
        {
            bool cancel = false;
            _write?.Invoke(ref cancel);
            if (cancel || Parent != null)
                return;
            var store = (_sendUsingAccount ?? _app.Session.Accounts[1]).DeliveryStore;
            var drafts = store.GetDefaultFolder(OlDefaultFolders.olFolderDrafts);
            if (_draftCopy == null || _draftCopy.Parent != drafts)
            {
                _draftCopy?.Delete();
                _draftCopy = new MailItem(_app);
                _draftCopy.Place(drafts);
            }
            _draftCopy._subject = _subject;
            _draftCopy._sendUsingAccount = _sendUsingAccount;
            _draftCopy.Recipients.CopyFrom(Recipients);
            _draftCopy.PropertyAccessor.CopyFrom(PropertyAccessor);
            if (EntryID == "")
                EntryID = _draftCopy.EntryID;
        }

        /// <summary>Raises Send, marks the item sent and closes the window that shows it.</summary>
        public void Send()
        {
            bool cancel = false;
            _send?.Invoke(ref cancel);
            if (cancel)
                return;
            // The item is only marked sent: it stays in any folder it is in, its draft copy stays
            // in Drafts and nothing is put in Sent Items. Outlook instead takes the message out of
            // Drafts and by default keeps a copy in Sent Items.
            Sent = true;
            if (InlineExplorer != null)
                InlineExplorer.CloseInlineResponse();
            else
                Inspector?.Close(OlInspectorClose.olDiscard);
        }

        /// <summary>
        /// Returns this same object with its EntryID unchanged, while Outlook returns the moved
        /// item as a new object, whose EntryID can differ from the original's.
        /// </summary>
        public object Move(MAPIFolder DestFldr)
        {
            (Parent as Folder)?.Items.RemoveItem(this);
            Place(DestFldr);
            return this;
        }

        /// <summary>Moves the item to its store's Deleted Items; deleting it there removes it for good.</summary>
        public void Delete()
        {
            if (Parent == null)
                return;
            var deleted = Parent.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            if (Parent == deleted)
            {
                deleted.Items.RemoveItem(this);
                Parent = null;
            }
            else
            {
                Move(deleted);
            }
        }

        internal void Place(MAPIFolder folder)
        {
            Parent = folder;
            folder.Items.AddItem(this);
            if (EntryID == "")
                EntryID = Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }

    public class ReportItem { }

    /// <summary>A non-mail item; Move puts it in any folder.</summary>
    public class AppointmentItem
    {
        /// <summary>
        /// Adds the item to the destination without taking it out of any folder it is already in,
        /// unlike Outlook, where after a move only the destination holds it.
        /// </summary>
        public object Move(MAPIFolder DestFldr)
        {
            DestFldr.Items.AddItem(this);
            return this;
        }
    }

    public class Attachment
    {
        public string FileName { get; set; }
    }

    public class PropertyAccessor
    {
        internal const string InternetMessageId = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();

        public dynamic GetProperty(string SchemaName)
        {
            lock (_props)
            {
                if (_props.TryGetValue(SchemaName, out object value))
                    return value;
            }
            throw new COMException("The property \"" + SchemaName + "\" is unknown or cannot be found.");
        }

        public void SetProperty(string SchemaName, object Value) { lock (_props) _props[SchemaName] = Value; }

        public void DeleteProperty(string SchemaName) { lock (_props) _props.Remove(SchemaName); }

        internal void CopyFrom(PropertyAccessor other)
        {
            lock (other._props) lock (_props)
            {
                _props.Clear();
                foreach (var kv in other._props)
                    _props[kv.Key] = kv.Value;
            }
        }
    }

    public class Recipients : OutlookCollection<Recipient>
    {
        private readonly MailItem _owner;
        internal Recipients(MailItem owner) { _owner = owner; }

        public Recipient Add(string Name) => Add(new AddressEntry(Name, Name));

        /// <summary>Stand-in builder: a recipient already resolved to an address-book entry.</summary>
        public Recipient Add(AddressEntry entry)
        {
            var recipient = new Recipient(entry);
            AddItem(recipient);
            _owner.RaisePropertyChange("To");
            return recipient;
        }

        public void Remove(int Index)
        {
            RemoveItem(this[Index]);
            _owner.RaisePropertyChange("To");
        }

        internal void Replace(IEnumerable<string> addresses)
        {
            lock (_list)
            {
                _list.Clear();
                _list.AddRange(addresses.Select(a => new Recipient(new AddressEntry(a, a))));
            }
            _owner.RaisePropertyChange("To");
        }

        internal void CopyFrom(Recipients other)
        {
            lock (_list)
            {
                _list.Clear();
                _list.AddRange(other.Snapshot());
            }
        }
    }

    public class Recipient
    {
        internal Recipient(AddressEntry entry) { AddressEntry = entry; }
        public AddressEntry AddressEntry { get; }
        public string Name => AddressEntry.Name;
        public string Address => AddressEntry.Address;
        public string AutoResponse { get; set; } = "";
    }

    public class AddressEntry
    {
        /// <summary>A plain SMTP entry, or (with a user type and members) an Outlook distribution list.</summary>
        public AddressEntry(string name, string address,
            OlAddressEntryUserType userType = OlAddressEntryUserType.olSmtpAddressEntry, params AddressEntry[] members)
        {
            Name = name;
            Address = address;
            AddressEntryUserType = userType;
            if (userType == OlAddressEntryUserType.olOutlookDistributionListAddressEntry || members.Length > 0)
                Members = new AddressEntries(members);
        }

        public string Name { get; }
        public string Address { get; }
        public OlAddressEntryUserType AddressEntryUserType { get; }
        public AddressEntries Members { get; }

        public virtual OlDisplayType DisplayType
        {
            get
            {
                switch (AddressEntryUserType)
                {
                    case OlAddressEntryUserType.olOutlookDistributionListAddressEntry: return OlDisplayType.olPrivateDistList;
                    case OlAddressEntryUserType.olExchangeDistributionListAddressEntry: return OlDisplayType.olDistList;
                    default: return OlDisplayType.olUser;
                }
            }
        }

        public virtual ExchangeUser GetExchangeUser() => null;
        public virtual ExchangeDistributionList GetExchangeDistributionList() => null;
    }

    public class ExchangeUser : AddressEntry
    {
        public ExchangeUser(string name, string x500Address, string primarySmtpAddress)
            : base(name, x500Address, OlAddressEntryUserType.olExchangeUserAddressEntry)
        {
            PrimarySmtpAddress = primarySmtpAddress;
        }

        public string PrimarySmtpAddress { get; }
        public override ExchangeUser GetExchangeUser() => this;
    }

    public class ExchangeDistributionList : AddressEntry
    {
        private readonly AddressEntries _members;

        public ExchangeDistributionList(string name, string x500Address, params AddressEntry[] members)
            : base(name, x500Address, OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
        {
            _members = new AddressEntries(members);
        }

        public AddressEntries GetExchangeDistributionListMembers() => _members;
        public override ExchangeDistributionList GetExchangeDistributionList() => this;
    }

    public class AddressEntries : OutlookCollection<AddressEntry>
    {
        internal AddressEntries(IEnumerable<AddressEntry> entries) { _list.AddRange(entries); }
    }

    public class Selection : OutlookCollection<object>
    {
        public new dynamic this[object index] => base[index];
    }

    public class Explorer : ExplorerEvents_10_Event
    {
        private readonly Application _app;
        private ExplorerEvents_10_InlineResponseEventHandler _inlineResponse;
        private ExplorerEvents_10_InlineResponseCloseEventHandler _inlineResponseClose;
        private ExplorerEvents_10_ActivateEventHandler _activate;

        internal Explorer(Application app) { _app = app; }

        event ExplorerEvents_10_InlineResponseEventHandler ExplorerEvents_10_Event.InlineResponse { add { _inlineResponse += value; } remove { _inlineResponse -= value; } }
        event ExplorerEvents_10_InlineResponseCloseEventHandler ExplorerEvents_10_Event.InlineResponseClose { add { _inlineResponseClose += value; } remove { _inlineResponseClose -= value; } }
        event ExplorerEvents_10_ActivateEventHandler ExplorerEvents_10_Event.Activate { add { _activate += value; } remove { _activate -= value; } }

        public Selection Selection { get; private set; } = new Selection();
        public object ActiveInlineResponse { get; private set; }

        public void Activate() => _activate?.Invoke();

        /// <summary>Stand-in builder: selects the original and opens the reply in the reading pane.</summary>
        public void ShowInlineResponse(MailItem original, MailItem response)
        {
            Selection = new Selection();
            Selection.AddItem(original);
            response.InlineExplorer = this;
            ActiveInlineResponse = response;
            _inlineResponse?.Invoke(response);
        }

        /// <summary>Closes the inline response: after a send, or when the user discards it.</summary>
        public void CloseInlineResponse()
        {
            if (ActiveInlineResponse == null)
                return;
            _inlineResponseClose?.Invoke();
            ActiveInlineResponse = null;
        }
    }

    public class Inspector : InspectorEvents_10_Event
    {
        private readonly Application _app;
        private InspectorEvents_10_CloseEventHandler _close;
        private InspectorEvents_10_ActivateEventHandler _activate;

        internal Inspector(Application app, object item)
        {
            _app = app;
            CurrentItem = item;
        }

        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add { _close += value; } remove { _close -= value; } }
        event InspectorEvents_10_ActivateEventHandler InspectorEvents_10_Event.Activate { add { _activate += value; } remove { _activate -= value; } }

        public object CurrentItem { get; }

        public void Activate()
        {
            _app.Activate(this);
            _activate?.Invoke();
        }

        /// <summary>
        /// SaveMode is ignored, so the item is never saved and no prompt appears, unlike Outlook,
        /// which saves for olSave and asks the user for olPromptForSave.
        /// </summary>
        public void Close(OlInspectorClose SaveMode)
        {
            _close?.Invoke();
            _app.Closed(this);
        }
    }

    public class Inspectors : OutlookCollection<Inspector>
    {
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;
        internal void RaiseNewInspector(Inspector inspector) => NewInspector?.Invoke(inspector);
    }
}
