using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using Microsoft.Office.Interop.Outlook;
using OutlookAccountLib;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace OutlookAddIn1.Misc
{
    /// <summary>
    /// Removes drafts of encrypted accounts once their send has been queued. A unique id pushed
    /// onto the shared stack marks a draft whose x-header carries that id.
    /// </summary>
    public class DraftHandler
    {
        private readonly Application _application;
        private readonly FastLogger _logger = new FastLogger();
        private List<MAPIFolder> _draftFolderList = new List<MAPIFolder>();
        private List<MAPIFolder> _deletedItemsFolderList = new List<MAPIFolder>();
        private List<Items> _draftItems = new List<Items>();
        private Timer _timerDraftClean;
        /// <summary>
        /// Producers push draft ids here from any thread. The timer pops at most one id per tick,
        /// so a burst of sends drains at one id every two seconds.
        /// </summary>
        public static ConcurrentStack<string> _gDraftStack = new ConcurrentStack<string>();

        public DraftHandler(Application app)
        {
            _application = app;

            //Timer for draft folder check
            _timerDraftClean = new Timer();
            // The timer is enabled right away, but nothing is found until SetupDraftLogic has
            // filled the draft folder list.
            _timerDraftClean.Interval = 2000; //miliseconds (2000) = 2 seconds
            _timerDraftClean.Elapsed += OnDraftCheck;
            _timerDraftClean.Enabled = true;
        }

        /// <summary>
        /// This runs on a thread-pool thread because System.Timers.Timer raises Elapsed there.
        /// Ticks can overlap if one pass takes longer than the interval.
        /// </summary>
        private void OnDraftCheck(object sender, ElapsedEventArgs e)
        {
            if (!_gDraftStack.IsEmpty)
            {
                HandleDraft();
            }
        }

        private void HandleDraft()
        {
            // TryPop can still fail when the stack emptied after the IsEmpty check, for example
            // when two ticks overlap.
            if (_gDraftStack.TryPop(out string uniqueId))
            {
                CleanSentDraftItems(uniqueId);
            }
        }

        public void SetupDraftLogic()
        {
            GetFolderList();
        }

        public void Stop()
        {
            _timerDraftClean.Enabled = false;
        }

        /// <summary>
        /// Returns true after the first draft whose header id equals uniqueId has been deleted. If
        /// no draft matches, the id is dropped and is not pushed back.
        /// </summary>
        private bool CleanSentDraftItems(string uniqueId)
        {
            MAPIFolder[] folders;
            // Copied under the lock, as GetFolderList may still be adding folders.
            lock (_draftFolderList) folders = _draftFolderList.ToArray();
            foreach (var folder in folders)
            {
                Items items = folder.Items;
                // Items that are not mail, such as meeting drafts, are skipped.
                foreach (MailItem mailItem in items.OfType<MailItem>())
                {
                    try
                    {
                        // A null or empty id, or a missing Global._mapi, skips every item rather
                        // than leaving the loop.
                        if (string.IsNullOrEmpty(uniqueId) || Global._mapi == null) continue;
                        string retrievedId = Global._mapi.GetHeader(mailItem);
                        if (string.IsNullOrEmpty(retrievedId)) continue;
                        if (uniqueId != retrievedId) continue;
                        HandleSafeDelete(folder, mailItem, uniqueId);
                        Marshal.ReleaseComObject(items);
                        return true;
                    }
                    catch (System.Exception e)
                    {
                        Console.WriteLine(e);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(mailItem);
                    }
                }
                Marshal.ReleaseComObject(items);
            }

            return false;
        }

        /// <summary>
        /// Marks the draft, moves it to the store's Deleted Items, then finds it there and deletes
        /// it again, so it is removed from Deleted Items as well.
        /// </summary>
        private void HandleSafeDelete(MAPIFolder mapiFolder, MailItem mailItem, string uniqueId)
        {
            Store store = null;
            MAPIFolder deletedItemsFolder = null;
            MailItem foundMailItem = null;

            try
            {
                //Get access to the deleted folder
                store = mapiFolder.Store;
                deletedItemsFolder = store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);

                //Change the subject to something really unique
                mailItem.Subject = "DeleteMe";
                // The subject is saved before the move so the Find below can locate the moved copy
                // by that subject.
                mailItem.Save();

                //Move the sent item to the deleted items folder
                mailItem.Move(deletedItemsFolder);

                //Use unique subject to find the moved mailItem and then delete it, so it
                //will be really gone (actually, it will be permanently deleted)
                foundMailItem = deletedItemsFolder.Items.Find("[Subject] = 'DeleteMe'");
                // Find matches the first item with this subject. An older item left with the same
                // subject could be deleted instead of this one. If nothing matches, Find returns
                // null, this line throws, and the exception is only logged.
                foundMailItem.Delete();

                Marshal.ReleaseComObject(foundMailItem);
                foundMailItem = null;
                _logger.Log.Info($"Safe delete of sent draft item with x-header id of {uniqueId}");
            }
            catch (System.Exception e)
            {
                _logger.Log.Info($"Exception is draft handler. Exception = {e.Message}");
            }
            finally
            {
                if (null != foundMailItem)
                {
                    Marshal.ReleaseComObject(foundMailItem);
                }

                if (null != deletedItemsFolder)
                {
                    Marshal.ReleaseComObject(deletedItemsFolder);
                }

                if (null != store)
                {
                    Marshal.ReleaseComObject(store);
                }
            }
        }

        /// <summary>
        /// Scans only the top-level folders of each store's root. Drafts folders are kept only for
        /// accounts whose port from MapiInfo is above zero. "Deleted messages" folders are kept for
        /// every account.
        /// </summary>
        private void GetFolderList()
        {
            if (_application == null) return;
            MAPIFolder olFolder;
            Stores mapiStores = null;
            NameSpace outlookNs = null;

            try
            {
                outlookNs = _application.GetNamespace("MAPI");
                mapiStores = outlookNs.Stores;
                // Outlook COM collections are 1-based, so index runs from 1 to Count inclusive.
                for (var index = 1; index <= mapiStores.Count; index++)
                {
                    Store store = null;
                    Folders mapiFolders = null;
                    MAPIFolder mapiFolder = null;

                    try
                    {
                        store = mapiStores[index];
                        mapiFolder = store.GetRootFolder();
                        mapiFolders = mapiFolder.Folders;

                        for (var subIndex = 1; subIndex <= mapiFolders.Count; subIndex++)
                        {
                            olFolder = mapiFolders[subIndex];
                            if (olFolder == null) continue;
                            // Matching is by display name, trimmed and lower-cased, so folders
                            // with other names or localized names are not picked up.
                            var name = olFolder.Name.Trim().ToLower();
                            switch (name)
                            {
                                case "drafts":
                                {
                                    var account = GetAccountForFolder(olFolder as Folder);
                                    if (IsAccountEncrypted(account))
                                    {
                                        // Kept folders are not released here because they stay in
                                        // the lists for later scans. Only unmatched folders are
                                        // released.
                                        lock (_draftFolderList) _draftFolderList.Add(olFolder);
                                        // account is non-null here because IsAccountEncrypted
                                        // returns false for null.
                                        _logger.Log.Info($"Adding draft folder for account {account.DisplayName} with email address of {account.SmtpAddress}");
                                    }
                                    break;
                                }
                                case "deleted messages":
                                {
                                    var account = GetAccountForFolder(olFolder as Folder);
                                    // account is null here when no account's delivery store
                                    // matches, and the log line then names no account.
                                    _deletedItemsFolderList.Add(olFolder);
                                    _logger.Log.Info($"Adding deleted items folder for account {account?.DisplayName} with email address of {account?.SmtpAddress}");
                                    break;
                                }
                                default:
                                    Marshal.ReleaseComObject(olFolder);
                                    break;
                            }
                        }
                    }
                    finally
                    {
                        if (null != mapiFolders)
                        {
                            Marshal.ReleaseComObject(mapiFolders);
                        }

                        if (null != mapiFolder)
                        {
                            Marshal.ReleaseComObject(mapiFolder);
                        }

                        if (null != store)
                        {
                            Marshal.ReleaseComObject(store);
                        }
                    }
                }
            }
            finally
            {
                if (null != mapiStores)
                {
                    Marshal.ReleaseComObject(mapiStores);
                }

                if (null != outlookNs)
                {
                    Marshal.ReleaseComObject(outlookNs);
                }
            }
        }

        /// <summary>
        /// Pairs a folder with the account whose delivery store has the same StoreID. Returns null
        /// when no account matches.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.Account GetAccountForFolder(Folder folder)
        {
            Store folderStore = folder.Store;
            Microsoft.Office.Interop.Outlook.Accounts accounts = _application.Session.Accounts;
            foreach (Microsoft.Office.Interop.Outlook.Account account in accounts)
            {
                if (account.DeliveryStore.StoreID == folderStore.StoreID)
                    return account;
            }
            return null;
        }

        /// <summary>
        /// An account counts as encrypted when MapiInfo reports a port greater than zero.
        /// </summary>
        private bool IsAccountEncrypted(_Account account)
        {
            if (account == null) return false;
            MapiInfo mapiInfo = new MapiInfo();
            long port = mapiInfo.GetPort(account);
            return (port > 0);
        }
    }
}
