/*
 * Runs the add-in's lifetime and tracks one wrapper per open mail window. Startup loads the
 * settings into Global, builds the account pairs that every wrapper looks up, starts draft
 * handling, cleans the cache and hooks new inspectors and the active explorer's inline responses.
 * New inspectors become compose or read wrappers by the item's Sent flag, and inline replies
 * become InlineWrapper instances; other code finds them again through GetInlineWrapper and
 * GetInspectorWrapper. Shutdown stops draft handling and disposes the remaining inline and compose
 * wrappers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Office.Interop.Outlook;
using OutlookAddIn1.Misc;
using OutlookAddIn1.Popout;
using Exception = System.Exception;

namespace OutlookAddIn1
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// Set once an inline response has opened.
        /// </summary>
        internal bool _inlineActive;
        private readonly FastLogger _logger = new FastLogger();
        /// <summary>
        /// Keeps read wrappers reachable while their windows are open; each is removed through its
        /// Close event.
        /// </summary>
        private readonly List<ReadInspectorWrapper> _readWrappers = new List<ReadInspectorWrapper>();
        private DraftHandler _draftHandler;
        private Explorer _explorer;

        internal List<InlineWrapper> InlineWrappers { get; } = new List<InlineWrapper>();

        /// <summary>
        /// Keyed by inspector so a compose wrapper's CloseHandler can remove its own entry; a new
        /// wrapper for the same inspector replaces the old one.
        /// </summary>
        internal Dictionary<Inspector, InspectorWrapper> InspectorWrappers { get; } = new Dictionary<Inspector, InspectorWrapper>();

        internal AcctMgr AcctMgr { get; private set; }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            // Settings are read first so Global.AutoEnabled is in place before any wrapper copies
            // it.
            LoadSettings();
            Global._customWindow = new OfficeCustomWindowLib.WinInterface();
            Global._mapi = new OfficeCustomWindowLib.MapiHelper();
            LoadAccounts();

            _draftHandler = new DraftHandler(Application);
            _draftHandler.SetupDraftLogic();

            // A failed cache clean-up is logged and startup goes on.
            try
            {
                new GalterexFiles().CleanCacheTask();
            }
            catch (Exception ex)
            {
                _logger.Log.ErrorFormat("Cache clean-up skipped. Error message = {0}", ex.Message);
            }

            Application.Inspectors.NewInspector += Inspectors_NewInspector;
            // Only the explorer active at startup gets the InlineResponse handler; inline replies
            // in other explorers create no wrapper here.
            _explorer = Application.ActiveExplorer();
            ((ExplorerEvents_10_Event)_explorer).InlineResponse += Explorer_InlineResponse;
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            _draftHandler?.Stop();
            // Inline wrappers are disposed and the list cleared; read wrappers are not disposed
            // here.
            foreach (var wrapper in InlineWrappers)
                wrapper.Dispose();
            InlineWrappers.Clear();
            // Iterates a copy of the values, then clears the dictionary.
            foreach (var wrapper in InspectorWrappers.Values.ToList())
                wrapper.Dispose();
            InspectorWrappers.Clear();
        }

        /// <summary>
        /// Reads the settings file beside the keywords file; a missing or unreadable file leaves the
        /// defaults.
        /// </summary>
        private void LoadSettings()
        {
            var config = new OutlookAddinConfig();
            // On a usual Windows install this resolves under C:\ProgramData.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GalteRex\\GalteRexNewOutlookAddin\\outlook-addin-settings.json");
            try
            {
                // A file holding JSON null deserializes to null, so ?? keeps the defaults; a
                // missing file or bad JSON throws and is caught below.
                config = JsonSerializer.Deserialize<OutlookAddinConfig>(File.ReadAllText(path)) ?? config;
            }
            catch (Exception ex)
            {
                _logger.Log.InfoFormat("Settings file not read, defaults kept. Error message = {0}", ex.Message);
            }
            // Both values are copied whether or not the file was read.
            Global.AutoEnabled = config.AutoEncrypt;
            Global.DaemonPort = config.CommunicationPort;
        }

        /// <summary>
        /// Pairs each user's plain and encrypted accounts. The pair is keyed by the address with the
        /// alias removed and by each account's own address.
        /// </summary>
        private void LoadAccounts()
        {
            AcctMgr = new AcctMgr(Application.Session);
            Global._gAccounts.Clear();
            var info = new OutlookAccountLib.MapiInfo();
            foreach (Microsoft.Office.Interop.Outlook.Account account in Application.Session.Accounts)
            {
                // Accounts the account manager has no record for are skipped and get no pair.
                AcctMgr.GetAccountFromAccountId(info.GetAccountId(account), out Account record);
                if (record == null)
                    continue;
                // An account counts as encrypted when its record's port equals
                // Global._configuredPort.
                bool encrypted = record.Port == Global._configuredPort;
                string smtp = account.SmtpAddress.ToLower();
                string stripped = smtp;
                // stripped starts as the full address, so it stays that address unless RemoveAlias
                // changes it.
                Global.RemoveAlias(smtp, ref stripped);

                // Accounts whose addresses strip to the same key share one Accounts object; a
                // later account of the same kind replaces the earlier one in that pair.
                if (!Global._gAccounts.TryGetValue(stripped, out Accounts pair))
                {
                    pair = new Accounts();
                    Global._gAccounts[stripped] = pair;
                }
                if (encrypted)
                    pair.SetEncryptedAccount(account);
                else
                    pair.SetUnencryptedAccount(account);
                pair.SetAccountId(encrypted, record.AccountId);
                pair.SetSmtpAddress(encrypted, smtp);
                pair.SetStrippedAliasAddress(encrypted, stripped);
                pair.AccountAddress = stripped;
                // The pair is also keyed by the full address, so a lookup by either the stripped
                // or the full address finds it; two accounts stripping to S give the keys S and
                // both full addresses, all pointing at one pair.
                Global._gAccounts[smtp] = pair;
            }
        }

        private void Inspectors_NewInspector(Inspector inspector)
        {
            // Items other than mail get no wrapper.
            if (!(inspector.CurrentItem is MailItem item))
                return;
            if (!item.Sent)
            {
                // An unsent message gets a compose wrapper, replacing any entry for the same
                // inspector.
                InspectorWrappers[inspector] = new InspectorWrapper(inspector);
                return;
            }
            var reader = new ReadInspectorWrapper(inspector);
            _readWrappers.Add(reader);
            // The handler drops the reader from the list when its window closes.
            reader.Close += (s, args) => _readWrappers.Remove(reader);
        }

        private void Explorer_InlineResponse(object item)
        {
            if (!(item is MailItem mailItem))
                return;
            // Wrappers reporting IsDiscarded are disposed and removed before the new one is added;
            // the list is copied because the loop removes from it.
            foreach (var discarded in InlineWrappers.Where(w => w.IsDiscarded()).ToList())
            {
                discarded.Dispose();
                InlineWrappers.Remove(discarded);
            }
            var wrapper = new InlineWrapper(_explorer, mailItem);
            InlineWrappers.Add(wrapper);
            // The wrapper is registered and the flag set before TryDisplayNonMembers runs.
            _inlineActive = true;
            wrapper.TryDisplayNonMembers();
        }

        internal InlineWrapper GetInlineWrapper(MailItem item)
        {
            if (item == null)
                return null;
            // Matches by reference to the MailItem object; a null item returns null without
            // searching.
            return InlineWrappers.FirstOrDefault(w => w._item == item);
        }

        internal InspectorWrapper GetInspectorWrapper(MailItem item)
        {
            if (item == null)
                return null;
            return InspectorWrappers.Values.FirstOrDefault(w => w.Item == item);
        }

        /// <summary>
        /// The banner pane over a window: docked on top, Global.PaneHeight high, shown.
        /// </summary>
        internal Microsoft.Office.Tools.CustomTaskPane AddBannerPane(BannerPaneControl banner, object window)
        {
            // The pane's title is a single space; it is docked to the top, sized and shown before
            // it is returned.
            var pane = CustomTaskPanes.Add(banner, " ", window);
            pane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionTop;
            pane.Height = Global.PaneHeight;
            pane.Visible = true;
            return pane;
        }

        /// <summary>
        /// Office calls this to get the ribbon object, which receives this add-in.
        /// </summary>
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new Ribbon(this);
        }

        #region VSTO generated code

        private void InternalStartup()
        {
            // FinishInitialization calls InternalStartup before OnStartup, so these handlers are
            // attached before Startup is raised.
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
