/*
 * Tracks one inline-response mail item in an Outlook explorer and keeps its encryption state, its
 * sending account and a non-member banner in step with its recipients, subject and sender. Item
 * events (property change, save, autosave, send) feed handlers that decode recipients through
 * _recipDecode and pass the address list to _memberChecker.ProcessEmails on a background task. A
 * System.Timers.Timer started by TryDisplayNonMembers then polls OnCheckRecipients, which reads
 * the checker's counts and shows, updates or hides the window in Global._customWindow. The
 * encryption state lives in _encryptionOn, _canToggleAccounts and _autoEnabled, is derived from
 * the Global._gAccounts entry for _startingAccount, and SwapModes pushes it to the banner pane,
 * the ribbon and SendUsingAccount. Once _discarded is set, the timer callback and the property
 * handler return at once.
 */
using HttpAsync;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using OutlookAccountLib;
using OutlookAddIn1.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using System.Diagnostics;

namespace OutlookAddIn1
{
    public partial class InlineWrapper : IDisposable
    {
        /// <summary>
        /// The mail item this wrapper follows; every handler reads recipients, sender, subject or
        /// send state from it.
        /// </summary>
        public readonly MailItem _item;
        /// <summary>
        /// Flag shown by SetPaneMode; SetBanner shows _encryptionOn through the same banner handler
        /// instead.
        /// </summary>
        bool _galterexSelected;
        string _accountAddress;
        string _selectionEntryId;
        /// <summary>
        /// Current encryption mode, also exposed through EncryptionOn. ToggleButtonState flips it,
        /// the sender and account handlers set it from the account table, and CanAccountToggle
        /// forces it false when the account has no encrypted variant.
        /// </summary>
        public bool _encryptionOn;
        /// <summary>
        /// Address used as the key into Global._gAccounts. PropertyChangeHandler stores it
        /// lower-cased, while HandleSenderChange stores the address as it was passed in.
        /// </summary>
        string _startingAccount;
        long _startingAccountId;
        /// <summary>
        /// True only when the account entry holds both an encrypted and an unencrypted account, so
        /// the send account can be switched between them.
        /// </summary>
        bool _canToggleAccounts;
        /// <summary>
        /// Set by a subject keyword hit, so the timer or FormatCustomWindow may switch encryption
        /// on by itself once; cleared after that switch, on a button click, or when the account has
        /// only one variant.
        /// </summary>
        bool _autoEnabled;
        BannerResourceHandler _bannerHandler;
        /// <summary>
        /// Id of the last SendUsingAccount seen by PropertyChangeHandler; together with
        /// _startingAccount it lets a repeated event for the same account return early.
        /// </summary>
        long _accountCurrentId;
        readonly string _entryId;
        /// <summary>
        /// Set when the inline response closes; the timer callback, FormatCustomWindow and
        /// PropertyChangeHandler check it and stop work.
        /// </summary>
        bool _discarded;
        Explorer _explorer;
        MemberChecker _memberChecker;
        RecipientDecode _recipDecode;
        string _wrapperUniqueId;
        bool disposed = false;
        /// <summary>
        /// Window handle passed to the custom window calls; the close path, the empty-recipient
        /// path and the subject path pass 0 instead.
        /// </summary>
        int _explorerWindowHandle;
        string _accountAddressTmp;
        bool _initRibbon = false;
        /// <summary>
        /// When true, NonMembersFor only hides the banner and returns; HandleInlineResponse resets
        /// it to false.
        /// </summary>
        bool _inhibitRecipientCallback = false;
        RecipientMgr _recipientMgr;
        FastLogger _logger;
        Microsoft.Office.Tools.CustomTaskPane _taskPane;

        /// <summary>
        /// Last non-member string that FormatCustomWindow displayed or cleared.
        /// </summary>
        string _lastNonMemberString;
        /// <summary>
        /// Polling timer whose Elapsed event runs OnCheckRecipients on a thread-pool thread; it is
        /// created lazily by TryDisplayNonMembers and set back to null on close.
        /// </summary>
        System.Timers.Timer _timer;
        /// <summary>
        /// Non-member count last shown in the banner; OnCheckRecipients compares it with the
        /// checker's current count to notice a change.
        /// </summary>
        int _lastNonMemberCount = 0;
        /// <summary>
        /// True while the subject contains a configured keyword; OnCheckRecipients can auto-enable
        /// encryption on it even when there are no member hits.
        /// </summary>
        bool _keywordHit;

        System.Timers.Timer _timerDraftSaveTimer;
        /// <summary>
        /// Value written as the item's header on encrypted saves.
        /// </summary>
        string _userDeleteid;

        /// <summary>
        /// These five fields are the snapshot that StateChange compares against, so a state is
        /// logged only when something in it moved.
        /// </summary>
        protected bool _encryptionState = false;
        protected long _controlCount = 0;
        protected int _cacheNonMemCount = 0;
        protected int _numRecips = 0;
        protected int _cacheTotalCount = 0;
        /// <summary>
        /// Number of addresses from the latest recipient decode; OnCheckRecipients compares it with
        /// the checker's total to decide whether to recheck.
        /// </summary>
        protected int _recipientCount = 0;

        /// <summary>
        /// Finalizer of InlineWrapper class
        /// </summary>
        ~InlineWrapper()
        {
            // Runs only if Dispose() was never called, because Dispose suppresses finalization.
            Dispose(false);
        }

        /// <summary>
        /// Dispose process of InlineWrapper object
        /// </summary>
        public void Dispose() {
            Dispose(true);
            // Keeps the finalizer from running a second cleanup pass after explicit disposal.
            GC.SuppressFinalize(this);
        }

        public string EntryId {
            get { return _entryId; }
        }

        public bool EncryptionOn {
            get { return _encryptionOn; }
        }

        public string WrapperId {
            get { return _wrapperUniqueId; }
        }

        private void HandleInlineResponse(object Item)
        {
            // Lets NonMembersFor process recipient callbacks again for the newly active response.
            _inhibitRecipientCallback = false;
        }

        private void HandleInlineResponseClose() {
            // The add-in flag is cleared first, so the rest of the add-in stops treating an inline
            // response as open even if later steps throw.
            Globals.ThisAddIn._inlineActive = false;
            // Cleanup Timer
            if (_timer != null) {
                _timer.Stop();
                _timer.Close();
                // Setting the field to null makes a later TryDisplayNonMembers build a fresh timer
                // and makes ToggleButtonState return early.
                _timer = null;
            }
            // Cleanup Handlers
            Explorer activeExplorer = Globals.ThisAddIn.Application.ActiveExplorer();
            if (null != activeExplorer) {
                // Closing a reply.
                if (activeExplorer.ActiveInlineResponse != null &&
                    (activeExplorer.ActiveInlineResponse is MailItem || activeExplorer.ActiveInlineResponse is ReportItem)) {
                    try {
                        MailItem item = activeExplorer.ActiveInlineResponse as MailItem;
                        if (item != null) {
                            // Done sending
                            if (item.Sent) {
                                // A sent item needs only its COM reference released; no banner
                                // work is done for it here.
                                Marshal.ReleaseComObject(item);
                            }
                            // If the item isn't sent and we've reached here, the item has been discarded.
                            else {
                                Marshal.ReleaseComObject(item);
                                // Hide our window/banner
                                Global._customWindow.HideNonMemberWindow(true, _explorer, 0);
                            }
                        }
                    } catch (Exception) { }
                }
            }
            // Set whether the item was sent or discarded, so any timer tick or property event
            // still in flight returns without touching the window.
            _discarded = true;
            // Hide our window/banner
            Global._customWindow.HideNonMemberWindow(true, _explorer, 0);
        }

        private void BeforeAttachmentAddHandler(Attachment attachment, ref bool cancel)
        {
        }

        /// <summary>
        /// Writes the header only when encryption is on, a MAPI helper exists and the item has no
        /// header yet, so repeated saves keep the first value written.
        /// </summary>
        private void HandleXheader() {
            if (_encryptionOn) {
                if (Global._mapi != null) {
                    string xHeader = Global._mapi.GetHeader(_item);
                    if (String.IsNullOrEmpty(xHeader)) {
                        // Add header
                        _logger.Log.Info("Inline wrapper! Set item with x-header id of " + _userDeleteid);
                        Global._mapi.SetHeader(_item, _userDeleteid);
                    }
                }
            }
        }

        /// <summary>
        /// Exceptions from the header write are printed and swallowed, and cancel is never set, so
        /// a failed write never blocks the save.
        /// </summary>
        private void SaveHandler(ref bool cancel) {
            try {
                HandleXheader();
            } catch(Exception e) {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Autosave takes the same header path as a manual save, guarded by the same encryption and
        /// MAPI checks.
        /// </summary>
        private void BeforeAutoSaveHandler(ref bool cancel) {
            if (_encryptionOn) {
                if (Global._mapi != null) {
                    HandleXheader();
                }
            }
        }

        /// <summary>
        /// Runs whatever the encryption mode; any header present is stripped from the outgoing item
        /// and its value is queued for the draft handler.
        /// </summary>
        private void SendHandler(ref bool cancel) {
            // We need to update our xheader removal queue
            if (Global._mapi != null) {
                string header = Global._mapi.GetHeader(_item);
                if(!String.IsNullOrEmpty(header)) {
                    // Remove header
                    Global._mapi.RemoveHeader(_item);
                    // Push our item on our queue so the draft handler can delete it later.
                    if (!DraftHandler._gDraftStack.Contains(header)) {
                        // The Contains check means the same header value is pushed at most once,
                        // even if send fires twice.
                        _logger.Log.Info("Inline wrapper! Pushing x-header id of " + header + ", for deletion");
                        DraftHandler._gDraftStack.Push(header);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing but refresh the banner when the item has no recipients. Otherwise it clears
        /// the recipient manager so the next Changed call compares against an empty list, starts a
        /// background check, and starts the polling timer, creating it on first use and re-enabling
        /// it if it was stopped.
        /// </summary>
        public void TryDisplayNonMembers() {
            try {
                // First, update the items recip count variable so our timer can read it.
                if (_item.Recipients.Count > 0) {
                    _recipientMgr.Clear();
                    HandleRecipients(_item);
                    if (_timer == null) {
                        _timer = new System.Timers.Timer();
                        // Global.NonMemberTimerDuration sets the poll period in milliseconds;
                        // ToggleButtonState also waits this long before flipping the mode.
                        _timer.Interval = Global.NonMemberTimerDuration;
                        _timer.Enabled = true;
                        _timer.Elapsed += OnCheckRecipients;
                    } else {
                        if (!_timer.Enabled)
                            _timer.Enabled = true;
                    }
                }
            } catch (Exception) {
            }
            // Force banner back when viewing a send dialog.
                     SetBanner();
        }

        /// <summary>
        /// Recipients already on the item are sent for checking again; an item with no recipients
        /// is left alone.
        /// </summary>
        private void InspectorActivateHandler() {
            // Send any pending recipients.
            if (_item.Recipients.Count > 0) {
                HandleRecipients(_item);
            }
        }

        /// <summary>
        /// The parameter _encryptionOn shadows the field of the same name. Any difference from the
        /// stored snapshot replaces all five values and returns true; for example, the first call
        /// after construction with encryption on returns true because the snapshot starts false and
        /// zero.
        /// </summary>
        private bool StateChange(bool _encryptionOn, long controlCount, int cacheNonMemberCount, int NumberRecips, int cacheTotalCount) {
            if (this._encryptionState != _encryptionOn ||
                controlCount != this._controlCount ||
                _cacheNonMemCount != cacheNonMemberCount ||
                 NumberRecips != this._numRecips ||
                 cacheTotalCount != this._cacheTotalCount) {
                this._encryptionState = _encryptionOn;
                this._controlCount = controlCount;
                this._cacheNonMemCount = cacheNonMemberCount;
                this._numRecips = NumberRecips;
                this._cacheTotalCount = cacheTotalCount;
                return true;
            }

            return false;

        }

        // This method will be called when the thread is cleared
        private async void OnCheckRecipients(System.Object sender, System.Timers.ElapsedEventArgs e) {
            try {
                // We've discarded this window, we don't need to listen for events anymore.
                if (_discarded) {
                    return;
                }

                // The stored explorer is used, not the currently active one, so the window calls
                // always target the explorer this wrapper was built for.
                Explorer active = _explorer;
                if (active == null) {
                    return;
                }
                // update if banner has changed
                CanAccountToggle();
                if (!_encryptionOn && !_canToggleAccounts) {
                    _logger.Log.Info("\nINLINE OnCheckRecipients = encryption off - can't toggle ");
                    // Hide our window/banner
                    Global._customWindow.HideNonMemberWindow(true, active, _explorerWindowHandle);
                } else {
                    // Shared Mailbox complaint - with no galterex we can only encrypt all recipients
                    // OR NO recipients
                    if ((_memberChecker.NumberOfGalterexMembers > 0 && _autoEnabled && !_encryptionOn)
                        || (_keywordHit && _autoEnabled && !_encryptionOn)) {

                        _logger.Log.Info("INLINE FormatCustomWindow #3");
                        // Cleared before the toggle so the next tick cannot enter this branch
                        // again while ToggleButtonState is still waiting.
                        _autoEnabled = false;		// Don't auto-enable again
                        // ToggleButtonState is async void; it stops the timer, waits one timer
                        // period, then flips the mode, so _encryptionOn is still false for the
                        // rest of this tick.
                        ToggleButtonState(false);
                        if (_canToggleAccounts)
                            SetSendingAccount();

                        // The count is captured before the await so the banner shows the count
                        // that matched when the list was requested.
                        _lastNonMemberCount = this._memberChecker.NumberOfNonMembers;
                        var result = await _memberChecker.GetCurrentNonMembers();

                        Global._customWindow.ShowNonMemberWindow(true, active, _explorerWindowHandle);
                        Global._customWindow.SetMemberText(true, active, _explorerWindowHandle, result, _lastNonMemberCount);

                    } else if (!this._encryptionOn) {
                        _logger.Log.Info("\nINLINE OnCheckRecipients - encryption off ");
                        if (_canToggleAccounts)
                            SetSendingAccount();
                        // Hide our window/banner
                        Global._customWindow.HideNonMemberWindow(true, active, _explorerWindowHandle);
                    } else {
                        if (this._encryptionOn) {
                            // Number the window itself currently displays, compared below with the
                            // checker's cached count.
                            long controlNonMemberCount = Global._customWindow.GetNonMemberCount(true, active, _explorerWindowHandle);
                            bool changed = false;

                            // The assignment keeps the result so the log lines below are written
                            // only on ticks where the state actually changed.
                            if (changed = StateChange(_encryptionOn, controlNonMemberCount, _memberChecker.NumberOfNonMembers, _recipientCount, _memberChecker.MemberCount)) {
                                _logger.Log.InfoFormat("\nINLINE OnCheckRecipients - State Change. Encrypt = {0} \nControlNonCount = {1} Cache Non Count = {2} \nRecip Count = {3} CacheTotalCount = {4}", _encryptionOn, controlNonMemberCount, _memberChecker.NumberOfNonMembers, _recipientCount, _memberChecker.MemberCount);
                            }

                            // Another hack. If there are no NonMembers, the CustomWindow can sometimes continue to display the last nonmember list.
                            // To get around this, we hide our Banner window.
                            // This problem occurs when a user deletes a non member from a recipient list. (ie someone is using recipient->Remove)
                            if (_memberChecker.NumberOfNonMembers != _lastNonMemberCount ||
                                controlNonMemberCount != _memberChecker.NumberOfNonMembers) {

                                if (this._memberChecker.NumberOfNonMembers == 0) {
                                    if (changed)
                                        _logger.Log.Info("\nINLINE Nonmembers = 0, hidding custom window");
                                    _lastNonMemberCount = 0;
                                    Global._customWindow.HideNonMemberWindow(true, active, _explorerWindowHandle);
                                } else {
                                    if (changed)
                                        _logger.Log.Info("\nINLINE Setting non-member window");
                                    _lastNonMemberCount = this._memberChecker.NumberOfNonMembers;
                                    var cachedResult = await _memberChecker.GetCurrentNonMembers();
                                    Global._customWindow.ShowNonMemberWindow(true, active, _explorerWindowHandle);
                                    Global._customWindow.SetMemberText(true, active, _explorerWindowHandle, cachedResult, _lastNonMemberCount);
                                }
                            } else {
                                // At this point we're returning how many checked recipients were rejected by galterex. This count should of course equal the number of recips.

                                RecipData data = await _memberChecker.GetCurrentNonMemberStatus();

                                // No non-members and not marked Ignore means there is nothing to
                                // show.
                                if (string.IsNullOrEmpty(data.NonMembers) && !data.Ignore) {
                                    if (changed)
                                        _logger.Log.Info("\nINLINE hode custom window - no cache members");
                                    Global._customWindow.HideNonMemberWindow(true, active, _explorerWindowHandle);
                                } else {
                                    _lastNonMemberCount = data.NonMemberCount;
                                    // With 3 decoded recipients but a total of 2 from the checker,
                                    // the list is checked again and the banner keeps its current
                                    // content until a later tick.
                                    if (_recipientCount != data.TotalCount) {
                                        Debug.WriteLine(string.Format("Recipcount does not equal Total Count!\r\n\tRecipCount = {0}\r\n\tTotalCount = {1}", _recipientCount, data.TotalCount));
                                        if (changed)
                                            _logger.Log.Info("\nINLINE count descrepency, refresh cache members");
                                        try {
                                            await GenerateRecipCheck();
                                        } catch (Exception w) {
                                            Trace.WriteLine(w);
                                        }
                                      
                                    } else {
                                        if (changed)
                                            _logger.Log.Info("\nINLINE count satisfied");
                                        Global._customWindow.ShowNonMemberWindow(true, active, _explorerWindowHandle);
                                        Global._customWindow.SetMemberText(true, active, _explorerWindowHandle, data.NonMembers, data.NonMemberCount);
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception x) {
                // Frame 0 of the exception's trace is the throw site; its file line number is 0
                // when no symbol file is available.
                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(x, true);
                System.Diagnostics.StackFrame frame = stackTrace.GetFrame(0);
                int line = frame.GetFileLineNumber();
                var t = frame.GetMethod();

                _logger.Log.ErrorFormat("OnCheckRecipients  --- InlineWrapper = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", x, x.Message, t, line , x.StackTrace);
            }
        }

        /// <summary>
        /// Decodes the item's recipients, records their count, and awaits ProcessEmails on the
        /// thread pool, so the caller resumes only after the check has finished.
        /// </summary>
        private async Task GenerateRecipCheck() {
            List<string> lst = new List<string>();
            Recipients recips = _item.Recipients;
            try {
                _recipDecode.GetRecipients(recips, ref lst);
                _recipientCount = lst.Count;

                using (RequestMgr g = new RequestMgr()) {
                    // We are using this construct to avoid the annoying Thread.CurrentCulture warning.
                    await Task.Run(async () => {
                        // This wasn't catching with try/catch, so we will do it here.
                        return await _memberChecker.ProcessEmails(lst);
                    });
                }
            } catch (Exception e) {
                // On failure the error is logged and, when encryption is on, the error text is
                // handed to FormatCustomWindow as the non-member string so the user sees it in the
                // banner.
                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(e, true);
                System.Diagnostics.StackFrame frame = stackTrace.GetFrame(0);
                int line = frame.GetFileLineNumber();
                var method = frame.GetMethod();

                _logger.Log.ErrorFormat("INLINE GenerateRecipCheck  = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", e, e.Message, method, line , e.StackTrace);

                if (_encryptionOn)
                    FormatCustomWindow("INLINE INVALID RECIPIENTS DETECTED - check your email addresses", true);
            }
            finally
            {
                // The Recipients collection is released in finally, so the COM reference is
                // dropped on both success and failure.
                Marshal.ReleaseComObject(recips);
            }
        }

        /// <summary>
        /// Handles three groups of item properties: the sender or sending account, the To, CC and
        /// BCC fields, and the subject. Each group can change the encryption mode, the recipient
        /// checks or the banner.
        /// </summary>
        private void PropertyChangeHandler(string propertyName) {
            if (_discarded) return;

            // These two names are compared case-sensitively, while the recipient and subject names
            // below are lower-cased first.
            if (propertyName == "SendUsingAccount" || propertyName == "SentOnBehalfOfName") {
                if (_item.Sender != null) {
                    Microsoft.Office.Interop.Outlook.OlAddressEntryUserType type = _item.Sender.AddressEntryUserType;

                    // Exchange senders are resolved to their primary SMTP address, because Address
                    // would not give an SMTP form for them.
                    if (type == Microsoft.Office.Interop.Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry ||
                        type == Microsoft.Office.Interop.Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry) {
                        Microsoft.Office.Interop.Outlook.ExchangeUser exchUser = _item.Sender.GetExchangeUser();
                        if (exchUser != null) {
                            string address = exchUser.PrimarySmtpAddress;
                            HandleSenderChange(address);
                        }
                    } else {
                        string address = _item.Sender.Address;
                        HandleSenderChange(address);
                    }
                } else {
                    // With no Sender set, the send account's SMTP address is used instead.
                    Microsoft.Office.Interop.Outlook.Account account = _item.SendUsingAccount;
                    if (account != null) {
                        long cachedID = GetAccountID(account);
                        string tmpAddress = account.SmtpAddress;
                        if (tmpAddress != null) {
                            string address = tmpAddress.ToLower();

                            // The same address with the same account id means nothing changed, so
                            // the event is ignored; this also stops SwapModes below from
                            // recomputing when it writes back the account already chosen.
                            if (_startingAccount == address &&
                                 _accountCurrentId == cachedID) {
                                return;
                            } else {
                                _startingAccount = address;
                            }

                            Accounts a;
                            // When the address is not in the account table, _startingAccount is
                            // still updated but the mode and banner stay as they were.
                            if (Global._gAccounts.TryGetValue(_startingAccount, out a)) {
                                _accountCurrentId = cachedID;
                                bool hasEC = a.HasEncryptedAccount();
                                bool hasNEC = a.HasUnencryptedAccount();

                                // With both variants present, encryption follows the chosen
                                // account: on when the send account's id equals the encrypted
                                // account's id, off otherwise.
                                if (hasEC && hasNEC) {
                                    if (_item.SendUsingAccount != null) {
                                        Microsoft.Office.Interop.Outlook.Account encryptedAccount = a.GetAccount(true);
                                        if (GetAccountID(encryptedAccount) == cachedID) {
                                            _encryptionOn = true;
                                        } else {
                                            _encryptionOn = false;
                                        }
                                        _canToggleAccounts = true;
                                    }
                                } else if (hasEC && !hasNEC) {
                                    _encryptionOn = true;
                                    _autoEnabled = false;
                                    _canToggleAccounts = false;
                                } else if (!hasEC && hasNEC) {
                                    _encryptionOn = false;
                                    _autoEnabled = false;
                                    _canToggleAccounts = false;
                                }

                                // Pushes the new mode out to the banner, the ribbon and
                                // SendUsingAccount.
                                SwapModes();
                            }

                        }
                    }
                }
            } else if (propertyName.ToLower() == "to" || propertyName.ToLower() == "cc" || propertyName.ToLower() == "bcc") {
                // First, update the items recip count variable so our timer can read it.
                if (_item.Recipients.Count > 0) {
                    List<string> lst = new List<string>();
                    Recipients recips = _item.Recipients;
                    if (recips != null) {
                        try {
                            _recipDecode.GetRecipients(recips, ref lst);
                            _recipientCount = lst.Count;

                            using (RequestMgr g = new RequestMgr()) {
                                // Changed filters out events that leave the address list the same,
                                // so no duplicate check is started.
                                if (_recipientMgr.Changed(lst)) {
                                    _logger.Log.InfoFormat("INLINE recips changed. Recips are {0}", string.Join(", ", lst.ToArray()));
                                    // We are using this construct to avoid the annoying Thread.CurrentCulture warning.
                                    Task.Run(async () => {
                                        // This wasn't catching with try/catch, so we will do it here.
                                        return await _memberChecker.ProcessEmails(lst);
                                    });
                                }
                            }
                        } catch (Exception e) {
                            System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(e, true);
                            System.Diagnostics.StackFrame frame = stackTrace.GetFrame(0);
                            int line = frame.GetFileLineNumber();
                            var method = frame.GetMethod();

                            _logger.Log.ErrorFormat("INLINE GetRecipients  = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", e, e.Message, method, line, e.StackTrace);

                            if (_encryptionOn)
                                FormatCustomWindow("INLINE INVALID RECIPIENTS DETECTED - check your email addresses", true);
                        }
                        finally {
                            Marshal.ReleaseComObject(recips);
                        }
                        // Returns here so the subject branch and anything after it are skipped for
                        // recipient events.
                        return;
                    }
                } else {
                    // Clear caches
                    _memberChecker.ClearQueues();
                    _recipientMgr.Clear();
                    _lastNonMemberCount = 0;
                    // Hide
                    Global._customWindow.HideNonMemberWindow(true, _explorer, 0);
                }
            } else if (propertyName.ToLower() == "subject") {
                // A keyword in the subject arms auto-enable and restarts the recipient check, so
                // the next timer tick can switch encryption on.
                if (Global._keywords.KeywordHit(_item.Subject)) {
                    _autoEnabled = true;
                    _keywordHit = true;

                    // First, update the items recip count variable so our timer can read it.
                    if (_item.Recipients.Count > 0) {
                        List<string> lst = new List<string>();
                        Recipients recips = _item.Recipients;
                        if (recips != null) {
                            try {
                                _recipDecode.GetRecipients(recips, ref lst);
                                // The queues are cleared before the new check so earlier results
                                // do not mix with the new ones; _recipientCount is not updated in
                                // this branch.
                                _memberChecker.ClearQueues();
                                using (RequestMgr g = new RequestMgr()) {
                                    // We are using this construct to avoid the annoying Thread.CurrentCulture warning.
                                    Task.Run(async () => {
                                        // This wasn't catching with try/catch, so we will do it here.
                                        return await _memberChecker.ProcessEmails(lst);
                                    });
                                }
                            } catch (Exception e) {
                                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(e, true);
                                System.Diagnostics.StackFrame frame = stackTrace.GetFrame(0);
                                int line = frame.GetFileLineNumber();
                                var method = frame.GetMethod();

                                _logger.Log.ErrorFormat("INLINE GetRecipients  = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", e, e.Message, method, line, e.StackTrace);

                                if (_encryptionOn)
                                    FormatCustomWindow("INLINE INVALID RECIPIENTS DETECTED - check your email addresses", true);
                            }
                            finally {
                                Marshal.ReleaseComObject(recips);
                            }
                        }
                    } else {
                        // So we have a keyword and now no recips - so we need to kill any prior cached requests
                        Global._customWindow.HideNonMemberWindow(true, _explorer, 0);
                    }
                } else {
                    // Losing the keyword clears only _keywordHit; _autoEnabled stays as it was.
                    _keywordHit = false;
                }
            }

        }

        /// <summary>
        /// Returns true only when the account has both variants and a send account is set. With
        /// both variants but no send account, _canToggleAccounts is left unchanged and false is
        /// returned; an address missing from the table also gives false.
        /// </summary>
        private bool CanCurrentAccountToggle() {
            Accounts a;
            if (Global._gAccounts.TryGetValue(_startingAccount, out a)) {
                bool hasEC = a.HasEncryptedAccount();
                bool hasNEC = a.HasUnencryptedAccount();

                if (hasEC && hasNEC) {
                    if (_item.SendUsingAccount != null) {
                        _canToggleAccounts = true;
                        return true;
                    }
                } else if (hasEC && !hasNEC) {
                    _canToggleAccounts = false;
                } else if (!hasEC && hasNEC) {
                    _canToggleAccounts = false;
                }
            }
            return false;

        }

        /// <summary>
        /// Same decision as the SendUsingAccount branch of PropertyChangeHandler, keyed only on the
        /// address: a repeated address returns early, with no account-id check and no lower-casing.
        /// </summary>
        private void HandleSenderChange(string address) {
            if (address == _startingAccount)
                return;

            _startingAccount = address;

            Accounts a;
            if (Global._gAccounts.TryGetValue(_startingAccount, out a)) {
                bool hasEC = a.HasEncryptedAccount();
                bool hasNEC = a.HasUnencryptedAccount();

                if (hasEC && hasNEC) {
                    if (_item.SendUsingAccount != null) {
                        long cachedID = GetAccountID(_item.SendUsingAccount);
                        Microsoft.Office.Interop.Outlook.Account encryptedAccount = a.GetAccount(true);
                        if (GetAccountID(encryptedAccount) == cachedID) {
                            _encryptionOn = true;
                        } else {
                            _encryptionOn = false;
                        }
                        _canToggleAccounts = true;
                    }
                } else if (hasEC && !hasNEC) {
                    _encryptionOn = true;
                    _autoEnabled = false;
                    _canToggleAccounts = false;
                } else if (!hasEC && hasNEC) {
                    _encryptionOn = false;
                    _autoEnabled = false;
                    _canToggleAccounts = false;
                }

                SwapModes();
            }
        }

        /// <summary>
        /// Decides what the banner shows from the non-member string s, the encryption mode and
        /// auto-enable. It is async void, so callers continue before it finishes, and the code
        /// after each ConfigureAwait(false) await runs on a thread-pool thread.
        /// </summary>
        private async void FormatCustomWindow(string s, bool encryptedMembersPresent) {
            _logger.Log.Info("INLINE FormatCustomWindow ENTER");

            if (_discarded) return;

            Explorer active = _explorer;
            if (active == null) {
                return;
            }
            // Refreshes the toggle flags first, and may turn encryption off, before the branches
            // test them.
            CanAccountToggle();
            if (_encryptionOn == false && _canToggleAccounts == false) {
                _logger.Log.Info("INLINE FormatCustomWindow #1");
                // No extra work - this account is not enabled for encryption toggles
                // Hide our window/banner
                Global._customWindow.HideNonMemberWindow(true, active, _explorerWindowHandle);
            } else {
                // Ok first, what if we're the sending account and we have NO non-members?
                if (_encryptionOn == true && string.IsNullOrEmpty(s)) {
                    _logger.Log.Info("INLINE FormatCustomWindow #2");
                    _logger.Log.Info("\n\nFormatCustomWindow  encryption is on and we do not have non members\n");

                    string nonMemberNonBlock = await _memberChecker.GetCurrentNonMembers().ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(nonMemberNonBlock)) {
                        _logger.Log.Info("\n\nInline FormatCustomWindow  doing recheck\n");
                        _lastNonMemberString = nonMemberNonBlock;
                        // The non-member string is separated by ';' (or ','), so "a@x; b@y" gives
                        // a count of 2. An empty entry from a trailing separator is counted too.
                        List<String> arrayByTag = nonMemberNonBlock.Split(';', ',').ToList();
                        Global._customWindow.ShowNonMemberWindow(true, active, _explorerWindowHandle);
                        Global._customWindow.SetMemberText(true, active, _explorerWindowHandle, nonMemberNonBlock, arrayByTag.Count);
                    } else {
                        _lastNonMemberString = "";
                        // Hide our window/banner
                        Global._customWindow.HideNonMemberWindow(true, active, _explorerWindowHandle);
                    }
                } else if (encryptedMembersPresent == true && _autoEnabled == true && _encryptionOn == false) {
                    _logger.Log.Info("INLINE FormatCustomWindow #3");
                    ToggleButtonState(false);
                    if (_canToggleAccounts)
                        SetSendingAccount();

                    if (string.IsNullOrEmpty(s)) {
                        // Set non-member display only
                        _logger.Log.InfoFormat("Inline FormatCustomWindow Hiding encryptedMembersPresent = {0} _autoEnabled = {1} _encryptionOn = {2}", encryptedMembersPresent, _autoEnabled, _encryptionOn);
                        // Hide our window/banner
                        Global._customWindow.HideNonMemberWindow(true, active, _explorerWindowHandle);
                    } else {
                        // For example, s = "a@x,b@y" gives a count of 2 in the banner.
                        List<String> arrayByTag = s.Split(';', ',').ToList();
                        Global._customWindow.ShowNonMemberWindow(true, active, _explorerWindowHandle);
                        Global._customWindow.SetMemberText(true, active, _explorerWindowHandle, s, arrayByTag.Count);
                    }
                } else if (_encryptionOn == true) {
                    _logger.Log.Info("INLINE FormatCustomWindow #4");
                    _lastNonMemberString = s;
                    if (_canToggleAccounts)
                        SetSendingAccount();

                    if (string.IsNullOrEmpty(s)) {
                        _logger.Log.Info("INLINE FormatCustomWindow #5");
                        if (_memberChecker.MemberCount != _item.Recipients.Count) {
                            List<string> lst = new List<string>();
                            Recipients recips = _item.Recipients;
                            try {
                                _recipDecode.GetRecipients(recips, ref lst);
                                _recipientCount = lst.Count;

                                using (RequestMgr g = new RequestMgr()) {
                                    // We are using this construct to avoid the annoying Thread.CurrentCulture warning.
                                    await Task.Run(async () => {
                                        // This wasn't catching with try/catch, so we will do it here.
                                        return await _memberChecker.ProcessEmails(lst);
                                    });
                                }
                            } catch (Exception e) {
                                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(e, true);
                                System.Diagnostics.StackFrame frame = stackTrace.GetFrame(0);
                                int line = frame.GetFileLineNumber();
                                var method = frame.GetMethod();

                                _logger.Log.ErrorFormat("INLINE GetRecipients  = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", e, e.Message, method, line, e.StackTrace);

                                if (_encryptionOn)
                                    FormatCustomWindow("INLINE INVALID RECIPIENTS DETECTED - check your email addresses", true);
                            }
                            finally {
                                Marshal.ReleaseComObject(recips);
                            }
                        }
                    } else {
                        // The checker's cached list is shown rather than s, so the banner reflects
                        // the latest completed check.
                        _logger.Log.Info("INLINE FormatCustomWindow #6");
                        string nonMemberNonBlock = await _memberChecker.GetCurrentNonMembers().ConfigureAwait(false);
                        if (string.IsNullOrEmpty(nonMemberNonBlock)) {
                            // Hide our window/banner
                            Global._customWindow.HideNonMemberWindow(true, active, _explorerWindowHandle);
                        } else {
                            List<String> arrayByTag = nonMemberNonBlock.Split(';', ',').ToList();
                            Global._customWindow.ShowNonMemberWindow(true, active, _explorerWindowHandle);
                            Global._customWindow.SetMemberText(true, active, _explorerWindowHandle, nonMemberNonBlock, arrayByTag.Count);
                        }
                    }
                } else if (_encryptionOn == false) {
                    // If we're here we should reset the button. Otherwise, if we type something a little later then it kicks in.
                        _logger.Log.Info("INLINE FormatCustomWindow #7");
                    if (_canToggleAccounts)
                        SetSendingAccount();
                    // Hide our window/banner
                    Global._customWindow.HideNonMemberWindow(true, active, _explorerWindowHandle);
                }
            }
        }

        // For when we're changing recips and text is already entered.
        public int NonMembersFor(string nonMembers, bool encryptedMembersPresent) {
            _logger.Log.InfoFormat("\nINLINE NonMembersFor enter non-members = {0}  encrypt members = {1} inhibit = {2}", nonMembers, encryptedMembersPresent, _inhibitRecipientCallback);

            // While inhibited, the banner is hidden and nothing else is processed.
            if (_inhibitRecipientCallback) {
                Global._customWindow.HideNonMemberWindow(true, _explorer, _explorerWindowHandle);
                return 0;
            }

            // With encryption on, a reported name that is not among the current recipients
            // triggers a fresh check of the recipient list.
            if (_encryptionOn) {
                if (!string.IsNullOrEmpty(nonMembers) && NomembersChanged(nonMembers)) {
                    HandleRecipients(_item);
                }
            }
            // On the first callback for this wrapper, the ribbon control is invalidated so it
            // reads this wrapper's state.
            if (!_initRibbon) {
                _initRibbon = true;
                Global.RibbonUI.InvalidateControl("galterex_212");
            }
            FormatCustomWindow(nonMembers, encryptedMembersPresent);
            return 0;
        }

        bool NomembersChanged(string nonMembers) {
            // The list is split on ';' or ',' and each entry trimmed. Any entry not found among the
            // current recipients, ignoring case, counts as a change.
            List<string> arrayByTag = nonMembers.Split(';', ',').Select(s => s.Trim()).ToList();
            List<string> lst = new List<string>();
            Recipients recips = _item.Recipients;
            // The Recipients collection is released as soon as it is decoded, before the
            // comparison runs.
            _recipDecode.GetRecipients(recips, ref lst);
            Marshal.ReleaseComObject(recips);
            // For example, "a@x; B@y" against recipients a@x and b@y gives false, while "a@x;"
            // gives true because its empty trailing entry matches no recipient.
            foreach (string s in arrayByTag) {
                if (!lst.Contains(s, StringComparer.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Shows _galterexSelected in the banner pane, if the task pane hosts a BannerPaneControl.
        /// </summary>
        private void SetPaneMode() {
            if (_taskPane != null) {
                BannerPaneControl ctrl = _taskPane.Control as BannerPaneControl;
                if (ctrl != null) {
                    _logger.Log.InfoFormat("\nINLINE SetPaneMode() _galterexSelected = {0}", _galterexSelected);
                    _bannerHandler.SetBannerState(_galterexSelected, ctrl);
                }
            }
        }

        /// <summary>
        /// Shows the encryption mode in the banner pane; no pane, or a pane with another control
        /// type, means nothing happens.
        /// </summary>
        private void SetBanner() {
            if (_taskPane != null) {
                BannerPaneControl ctrl = _taskPane.Control as BannerPaneControl;
                if (ctrl != null) {
                    _logger.Log.InfoFormat("\nINLINE SetBanner() _encryptionOn = {0}", _encryptionOn);
                    _bannerHandler.SetBannerState(_encryptionOn, ctrl);
                }
            }
        }

        /// <summary>
        /// Selects the encrypted or unencrypted variant of the current account as the item's send
        /// account, matching _encryptionOn.
        /// </summary>
        private void SetSendingAccount() {
            if (disposed) return;
            Accounts a;
            if (Global._gAccounts.TryGetValue(_startingAccount, out a)) {
                Microsoft.Office.Interop.Outlook.Account accountToSend = null;
                if (_encryptionOn == true) {
                    accountToSend = a.GetAccount(true);
                } else {
                    accountToSend = a.GetAccount(false);
                }

                try {
                    if (accountToSend != null) {
                        long currentSelectedAccountId = GetCurrentSelectedAccountId();
                        long expectedSelectedAccountId = a.GetAccountId(_encryptionOn);

                        // An id of 0 counts as unknown, so the account is written unless both ids
                        // are known and equal. For example, expected 5 and current 5 returns,
                        // while expected 5 and current 7 writes the account; a current value of -1
                        // from a null send account also leads to a write.
                        if ((expectedSelectedAccountId != 0) && (currentSelectedAccountId != 0)) {
                            if (expectedSelectedAccountId == currentSelectedAccountId) {
                                // Current selection matches expected state, don't change selected account.
                                return;  // nothing to do
                            }
                        }

                        // Writing SendUsingAccount can raise a property change event, which
                        // PropertyChangeHandler handles through its early-return check.
                        _item.SendUsingAccount = accountToSend;
                    }
                } catch (Exception e) {
                    // A failed write is printed and swallowed, so the mode stays as set even if
                    // the account did not change.
                    Console.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Returns -1 after disposal or when the item has no send account.
        /// </summary>
        private long GetCurrentSelectedAccountId() {
            if (disposed) return -1;
            Microsoft.Office.Interop.Outlook.Account currentSelectedAccount = _item.SendUsingAccount;
            return GetAccountID(currentSelectedAccount);
        }

        public string GetSelectedEntryId()    {
            return _selectionEntryId;
        }

        /// <summary>
        /// Account ids come from MapiInfo; a null account gives -1.
        /// </summary>
        public long GetAccountID(_Account account)	{
            if (account != null) {
                MapiInfo info = new OutlookAccountLib.MapiInfo();
            return info.GetAccountId(account);
            }
            return -1;
        }


        /// <summary>
        /// Flips encryption and rechecks recipients. It returns at once when no polling timer
        /// exists, so it does nothing before TryDisplayNonMembers has run or after the response
        /// closed. A button click also disarms auto-enable.
        /// </summary>
        public async void ToggleButtonState(bool fromButtonClick) {
            if (_timer == null) {
                return;
            }
            if (fromButtonClick == true) {
                _autoEnabled = false;
            }
            // The timer is stopped so no tick reads a half-switched state during the wait and the
            // recheck below.
            if (_timer != null)
                _timer.Stop();
            // Waits one full timer period before flipping, letting a tick already in progress
            // finish first.
            await System.Threading.Tasks.Task.Delay((int)Global.NonMemberTimerDuration);
            _logger.Log.InfoFormat("INLINE: Inspector ToggleButtonState  from button  = {0}  auto enabled {1}", fromButtonClick, _autoEnabled);
            _encryptionOn = !_encryptionOn;
            // Turning off calls FormatCustomWindow with no non-members and no member hits, which
            // hides the banner.
            if (_encryptionOn == false) {
                // Clear out our recip check stuffs.
                FormatCustomWindow("", false);
            } else {
                if (_item.Recipients.Count > 0) {
                    // Turning on resets the displayed count so the next tick treats any non-member
                    // result as a change.
                    _lastNonMemberCount = 0;
                    List<string> lst = new List<string>();
                    Recipients recips = _item.Recipients;
                    try {
                        _recipDecode.GetRecipients(recips, ref lst);
                        _recipientCount = lst.Count;
                        using (RequestMgr g = new RequestMgr()) {
                            // We are using this construct to avoid the annoying Thread.CurrentCulture warning.
                            await Task.Run(async () => {
                                // The extra one-second wait delays the check inside the background
                                // task before the addresses are sent.
                                await System.Threading.Tasks.Task.Delay(1000);
                                // This wasn't catching with try/catch, so we will do it here.
                                return await _memberChecker.ProcessEmails(lst);
                            });
                        }
                    } catch (Exception e) {
                        System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(e, true);
                        System.Diagnostics.StackFrame frame = stackTrace.GetFrame(0);
                        int line = frame.GetFileLineNumber();
                        var method = frame.GetMethod();

                        _logger.Log.ErrorFormat("GetRecipients  = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", e, e.Message, method, line , e.StackTrace);

                        if (_encryptionOn)
                            FormatCustomWindow("INVALID RECIPIENTS DETECTED - check your email addresses", true);
                    }
                    finally {
                        Marshal.ReleaseComObject(recips);
                    }
                }
            }

            // The mode is applied and the timer restarted whichever way the toggle went.
            SwapModes();
            if (_timer != null)
                _timer.Start();
        }

        /// <summary>
        /// Order matters: the banner and ribbon reflect the new mode before SetSendingAccount
        /// writes the matching send account.
        /// </summary>
        private void SwapModes()
        {
            SetBanner();
            Global.RibbonUI.InvalidateControl("galterex_212");
            SetSendingAccount();
        }

        /// <summary>
        /// Reports the flag as last computed; it does not recompute it.
        /// </summary>
        public bool CanButtonToggle() {
            if (!_canToggleAccounts)
                return false;
            return true;
        }

        /// <summary>
        /// A subject counts as a reply when, lower-cased and trimmed, it starts with
        /// Global.replyPrefix; a null item or an empty subject is not a reply.
        /// </summary>
        private bool IsReply() {
            if (_item != null) {
                string subject = _item.Subject;
                if (!string.IsNullOrEmpty(subject)) {
                    subject = subject.ToLower().Trim();
                    if (subject.IndexOf(Global.replyPrefix) == 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Any exception while reading Sent is swallowed and the item counts as still active.
        /// </summary>
        public bool IsDiscarded() {
            try {
                if (_discarded)
                    return true;
                if (_item.Sent == true) {
                    // Handle clicking send twice on the inspector
                    return true;
                }
            } catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// Decodes the given item's recipients and starts a background check without awaiting it;
        /// _recipientCount is updated before the check starts, so the timer can compare it with the
        /// checker's total.
        /// </summary>
        protected void HandleRecipients(Microsoft.Office.Interop.Outlook._MailItem item) {
            List<string> lst = new List<string>();
            Recipients recips = item.Recipients;
            try {
                _recipDecode.GetRecipients(recips, ref lst);
                _recipientCount = lst.Count;
                using (RequestMgr g = new RequestMgr()) {
                    // We are using this construct to avoid the annoying Thread.CurrentCulture warning.
                    Task.Run(async () => {
                        // This wasn't catching with try/catch, so we will do it here.
                        return await _memberChecker.ProcessEmails(lst);
                    });
                }
            } catch (Exception e) {
                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(e, true);
                System.Diagnostics.StackFrame frame = stackTrace.GetFrame(0);
                int line = frame.GetFileLineNumber();
                var method = frame.GetMethod();

                _logger.Log.ErrorFormat("GetRecipients  = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", e, e.Message, method, line , e.StackTrace);

                // With encryption on, a decode failure is shown in the banner as an error message
                // in place of non-members.
                if (_encryptionOn)
                    FormatCustomWindow("INVALID RECIPIENTS DETECTED - check your email addresses", true);
            }
            finally {
                Marshal.ReleaseComObject(recips);
            }
        }

        /// <summary>
        /// Recomputes the toggle flag from the account table. An account with no encrypted variant
        /// also forces encryption off and refreshes the galterex_211 ribbon control; an address not
        /// in the table leaves both flags unchanged.
        /// </summary>
        protected void CanAccountToggle()	{
            Accounts a;
            if (Global._gAccounts.TryGetValue(_startingAccount, out a)) {
                bool hasEC = a.HasEncryptedAccount();
                bool hasNEC = a.HasUnencryptedAccount();

                if (hasEC == false) {
                    _encryptionOn = false;
                    Global.RibbonUI.InvalidateControl("galterex_211");
                }
                if (hasEC && hasNEC) {
                    _canToggleAccounts = true;
                } else {
                    _canToggleAccounts = false;
                }
            }
        }
    }
}
