/*
 * Builds the banner over an opened received message and releases it when the window closes. The
 * constructor adds the pane, hooks its visibility and size events and the reset timer, marks
 * encryption on from the message's store, then sets the pane mode. InspectorClose raises Close,
 * which ThisAddIn uses to drop the wrapper, and then detaches everything.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using OutlookAddIn1.Misc;

namespace OutlookAddIn1.Popout
{
    public partial class ReadInspectorWrapper
    {
        /// <summary>
        /// Shows the banner over a received message: encrypted when the message's store belongs
        /// to the encrypted-mail account.
        /// </summary>
        public ReadInspectorWrapper(Inspector inspector)
        {
            _logger = new FastLogger();
            _window = inspector;
            _item = (MailItem)inspector.CurrentItem;
            _taskPane = Globals.ThisAddIn.AddBannerPane(new BannerPaneControl(), inspector);
            _bannerHandler = new BannerResourceHandler(_taskPane);
            // Created without an interval or a start here; only its Elapsed handler is attached.
            _timerTaskPaneCloseReset = new System.Timers.Timer();
            _timerTaskPaneCloseReset.Elapsed += OnTimedEvent;
            _taskPane.VisibleChanged += taskPane_VisibleChanged;
            _taskPane.Control.SizeChanged += Control_SizeChanged;

            MAPIFolder folder = _item.Parent;
            // A store counts as encrypted when its account's port equals Global._configuredPort; a
            // missing folder or an unknown store leaves _encryptionOn as the field already holds
            // it.
            if (folder != null && Globals.ThisAddIn.AcctMgr.GetAccountFromStoreId(folder.Store.StoreID, out Account acct)
                && acct.Port == Global._configuredPort)
            {
                _encryptionOn = true;
            }
            SetPaneMode();
            ((InspectorEvents_10_Event)_window).Close += InspectorClose;
        }

        private void InspectorClose()
        {
            Close?.Invoke(this, EventArgs.Empty);
            ((InspectorEvents_10_Event)_window).Close -= InspectorClose;
            _timerTaskPaneCloseReset.Elapsed -= OnTimedEvent;
            // Handlers are detached before the timer is disposed and the pane removed, so neither
            // raises into a closed wrapper.
            _timerTaskPaneCloseReset.Dispose();
            _taskPane.VisibleChanged -= taskPane_VisibleChanged;
            _taskPane.Control.SizeChanged -= Control_SizeChanged;
            Globals.ThisAddIn.CustomTaskPanes.Remove(_taskPane);
            _taskPane = null;
        }
    }
}
