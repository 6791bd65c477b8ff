/*
 * Creates and tears down the wrapper for a reply written inline in the explorer's reading pane.
 * The constructor records the item's ids, wires the member checker to call NonMembersFor, adds a
 * banner pane to the explorer, decides from the sending account whether encryption starts on,
 * draws the banner and then subscribes to the item's and the explorer's events. Dispose(true)
 * undoes the same subscriptions, stops the timer and the member checker and removes the pane; the
 * disposed flag makes any later call do nothing.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using OutlookAddIn1.Misc;

namespace OutlookAddIn1
{
    public partial class InlineWrapper
    {
        /// <summary>
        /// Wraps an inline response shown in the explorer's reading pane: its banner pane, its
        /// membership check and its x-header id.
        /// </summary>
        public InlineWrapper(Explorer explorer, MailItem item)
        {
            _logger = new FastLogger();
            _item = item;
            _explorer = explorer;
            _entryId = item.EntryID;
            _selectionEntryId = Global.GetInlineIdentifier(Globals.ThisAddIn.Application);
            _wrapperUniqueId = Guid.NewGuid().ToString();
            _userDeleteid = Guid.NewGuid().ToString();
            _recipDecode = new RecipientDecode();
            _recipientMgr = new RecipientMgr();
            _memberChecker = new MemberChecker();
            _memberChecker.SetCallback(NonMembersFor);

            _taskPane = Globals.ThisAddIn.AddBannerPane(new BannerPaneControl(true), explorer);
            _bannerHandler = new BannerResourceHandler(_taskPane);
            _autoEnabled = Global.AutoEnabled;

            Microsoft.Office.Interop.Outlook.Account account = _item.SendUsingAccount;
            // Lower-cased because LoadAccounts keys Global._gAccounts by lower-cased addresses; a
            // null account or a null address gives "".
            _startingAccount = account?.SmtpAddress?.ToLower() ?? "";
            _accountCurrentId = GetAccountID(account);
            _startingAccountId = _accountCurrentId;
            // With no pair for the address, _galterexSelected, _encryptionOn and
            // _canToggleAccounts keep whatever values the fields already hold.
            if (Global._gAccounts.TryGetValue(_startingAccount, out Accounts a))
            {
                // Encryption starts on only when the current account's id equals the id of the
                // account the pair returns for GetAccount(true); for example, if that account has
                // id B and the reply sends from account A, it starts off.
                _galterexSelected = GetAccountID(a.GetAccount(true)) == _accountCurrentId;
                _encryptionOn = _galterexSelected;
                _canToggleAccounts = a.HasBothAccounts();
            }
            // Drawn before the event subscriptions below, so the pane shows the starting state
            // before any handler can run.
            SetBanner();

            ((ItemEvents_10_Event)_item).Send += SendHandler;
            ((ItemEvents_10_Event)_item).Write += SaveHandler;
            ((ItemEvents_10_Event)_item).BeforeAutoSave += BeforeAutoSaveHandler;
            ((ItemEvents_10_Event)_item).BeforeAttachmentAdd += BeforeAttachmentAddHandler;
            ((ItemEvents_10_Event)_item).PropertyChange += PropertyChangeHandler;
            ((ExplorerEvents_10_Event)_explorer).InlineResponse += HandleInlineResponse;
            ((ExplorerEvents_10_Event)_explorer).InlineResponseClose += HandleInlineResponseClose;
            ((ExplorerEvents_10_Event)_explorer).Activate += InspectorActivateHandler;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            // The flag is set before the disposing test, so a call with disposing false still
            // marks the wrapper disposed but releases nothing.
            disposed = true;
            if (!disposing)
                return;

            ((ItemEvents_10_Event)_item).Send -= SendHandler;
            ((ItemEvents_10_Event)_item).Write -= SaveHandler;
            ((ItemEvents_10_Event)_item).BeforeAutoSave -= BeforeAutoSaveHandler;
            ((ItemEvents_10_Event)_item).BeforeAttachmentAdd -= BeforeAttachmentAddHandler;
            ((ItemEvents_10_Event)_item).PropertyChange -= PropertyChangeHandler;
            ((ExplorerEvents_10_Event)_explorer).InlineResponse -= HandleInlineResponse;
            ((ExplorerEvents_10_Event)_explorer).InlineResponseClose -= HandleInlineResponseClose;
            ((ExplorerEvents_10_Event)_explorer).Activate -= InspectorActivateHandler;

            // The timer may never have been created, hence the null checks; it is stopped, closed
            // and the field cleared.
            _timer?.Stop();
            _timer?.Close();
            _timer = null;
            _memberChecker.Halt();
            // Removing the pane from the add-in's collection takes it off the explorer; the field
            // is cleared afterwards.
            Globals.ThisAddIn.CustomTaskPanes.Remove(_taskPane);
            _taskPane = null;
        }
    }
}
