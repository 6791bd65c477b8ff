/*
 * Keeps a compose window's banner and ribbon toggle in step with its sending account.
 * FollowSendingAccount reads the current account, finds its pair in Global._gAccounts by
 * lower-cased address and derives whether encryption is on and whether both accounts exist; it
 * runs at construction and on each SendUsingAccount change. ToggleButtonState flips the state from
 * the ribbon and switches the account when the pair has one for the new state. Closing the
 * inspector removes the wrapper from ThisAddIn.InspectorWrappers and disposes it, which detaches
 * both events and removes the pane.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using OutlookAddIn1.Misc;

namespace OutlookAddIn1
{
    /// <summary>
    /// Wraps a compose window: its banner and the ribbon toggle that switches between the user's
    /// plain and encrypted sending accounts.
    /// </summary>
    public class InspectorWrapper : IDisposable
    {
        private readonly Inspector _inspector;
        private readonly MailItem _item;
        private readonly BannerResourceHandler _bannerHandler;
        private CustomTaskPane _taskPane;
        /// <summary>
        /// Lower-cased address of the current sending account and the key into Global._gAccounts;
        /// FollowSendingAccount rewrites it on every account change, not only at start.
        /// </summary>
        private string _startingAccount = "";
        private bool _encryptionOn;
        private bool _canToggleAccounts;
        private bool _disposed;

        public InspectorWrapper(Inspector inspector)
        {
            _inspector = inspector;
            // The cast holds because Inspectors_NewInspector builds this wrapper only for a
            // MailItem that is not sent.
            _item = (MailItem)inspector.CurrentItem;
            _taskPane = Globals.ThisAddIn.AddBannerPane(new BannerPaneControl(), inspector);
            _bannerHandler = new BannerResourceHandler(_taskPane);
            FollowSendingAccount();

            ((ItemEvents_10_Event)_item).PropertyChange += PropertyChangeHandler;
            ((InspectorEvents_10_Event)_inspector).Close += CloseHandler;
        }

        public MailItem Item => _item;

        public bool EncryptionOn => _encryptionOn;

        public bool CanButtonToggle() => _canToggleAccounts;

        /// <summary>
        /// Flips encryption and sends with the pair's account for the new state.
        /// </summary>
        public void ToggleButtonState(bool fromButtonClick)
        {
            _encryptionOn = !_encryptionOn;
            SetBanner();
            // The state and banner flip even when no pair is found or the pair has no account for
            // the new state; the sending account then stays as it was.
            if (Global._gAccounts.TryGetValue(_startingAccount, out Accounts a) && a.GetAccount(_encryptionOn) != null)
                _item.SendUsingAccount = a.GetAccount(_encryptionOn);
            // Makes the ribbon query this control's callbacks again so its look follows the new
            // state.
            Global.RibbonUI.InvalidateControl("galterex_211");
        }

        private void PropertyChangeHandler(string propertyName)
        {
            // Any other property change leaves the state and the ribbon untouched.
            if (propertyName != "SendUsingAccount")
                return;
            FollowSendingAccount();
            Global.RibbonUI.InvalidateControl("galterex_211");
        }

        /// <summary>
        /// Encryption is on when the selected account is its pair's encrypted one.
        /// </summary>
        private void FollowSendingAccount()
        {
            Microsoft.Office.Interop.Outlook.Account account = _item.SendUsingAccount;
            _startingAccount = account?.SmtpAddress?.ToLower() ?? "";
            // Reset first so a null account, or one with no pair, shows unencrypted with the
            // toggle disabled.
            _encryptionOn = false;
            _canToggleAccounts = false;
            if (account != null && Global._gAccounts.TryGetValue(_startingAccount, out Accounts a))
            {
                var info = new OutlookAccountLib.MapiInfo();
                // For example, with a pair whose encrypted account has id E, sending from that
                // account gives on and from the plain one off; a pair without an encrypted account
                // is always off.
                _encryptionOn = a.HasEncryptedAccount() && info.GetAccountId(account) == a.AccountIdEncrypted;
                _canToggleAccounts = a.HasBothAccounts();
            }
            SetBanner();
        }

        private void SetBanner()
        {
            // After Dispose the pane is null, so the pattern fails and the banner is left alone.
            if (_taskPane?.Control is BannerPaneControl banner)
                _bannerHandler.SetBannerState(_encryptionOn, banner);
        }

        private void CloseHandler()
        {
            // Removed from the add-in's dictionary first so GetInspectorWrapper no longer returns
            // a wrapper that is being disposed.
            Globals.ThisAddIn.InspectorWrappers.Remove(_inspector);
            Dispose();
        }

        public void Dispose()
        {
            // Any second call returns here without touching the released events or pane.
            if (_disposed)
                return;
            _disposed = true;
            ((ItemEvents_10_Event)_item).PropertyChange -= PropertyChangeHandler;
            ((InspectorEvents_10_Event)_inspector).Close -= CloseHandler;
            Globals.ThisAddIn.CustomTaskPanes.Remove(_taskPane);
            _taskPane = null;
        }
    }
}
