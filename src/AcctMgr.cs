/*
 * Builds a list of Account records from every account in an Outlook namespace when constructed,
 * then answers lookups against that list. For each account the constructor reads the delivery
 * store ID and name and the SMTP address, plus the ID, address, names and port returned by a
 * MapiInfo helper. It raises a public flag when any port equals Global._configuredPort. Each
 * lookup is a linear scan that stops at the first match and returns it through an out parameter,
 * giving null or an empty string on a miss. The list is filled only in the constructor.
 */
using log4net;
using log4net.Repository.Hierarchy;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OutlookAddIn1
{
    class AcctMgr
    {
        /// <summary>
        /// Filled once by the constructor in Outlook's account order, so later lookups return the
        /// first match in that order.
        /// </summary>
        protected List<Account> accounts = new List<Account>();
        /// <summary>
        /// Set in the constructor when any account's port equals Global._configuredPort; being
        /// readonly, it cannot change afterwards.
        /// </summary>
        public readonly bool galterexAccountPresent = false;
        readonly OutlookAddIn1.Misc.FastLogger _logger = new Misc.FastLogger();
        //  Initialize the account manager by grabbing all the mapi accounts and loading them.



        public AcctMgr(Microsoft.Office.Interop.Outlook._NameSpace ns)
        {

            _logger.Log.Info("AcctMgr constuctor add-in initialization...");
            try
            {
                // With a null namespace the list stays empty, the flag stays false and every
                // lookup misses.
                if (ns != null)
                {
                    var _info = new OutlookAccountLib.MapiInfo();

                    // Outlook's Accounts collection is indexed from 1, so the loop runs from 1 to
                    // Count inclusive.
                    for (int i = 1; i <= ns.Accounts.Count; i++)
                    {
                        var acct = new Account();

                        var outlookAccount = ns.Accounts[i];

                        if (outlookAccount != null)
                        {
                            acct.FolderDeliveryEntryID = outlookAccount.DeliveryStore.StoreID;
                            // A few lines below, this value is replaced by the display name from
                            // MapiInfo before the record is added.
                            acct.UserDisplayName = outlookAccount.DeliveryStore.DisplayName;
                        }

                        acct.SmtpEmailAddress = outlookAccount.SmtpAddress;

                        acct.AccountId = _info.GetAccountId(outlookAccount);
                        acct.EmailAddress = _info.GetAccountAddress(outlookAccount);
                        acct.AccountName = _info.GetAccountName(outlookAccount);
                        acct.UserDisplayName = _info.GetAccountDisplayName(outlookAccount);
                        acct.Port = _info.GetPort(outlookAccount);
                        // For example, with the initial configured port of 4000, an account whose
                        // port reads 4000 sets the flag; both sides are unsigned integers.
                        if (acct.Port == Global._configuredPort)
                        {
                            galterexAccountPresent = true;
                        }

                        // A record is added only after all its fields are read, so an exception
                        // partway through leaves that account out.
                        accounts.Add(acct);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception ends the loop: records added before it remain, and the constructor
                // does not rethrow. Frame 0 of the exception's own stack trace is the method where
                // it was thrown, and its file line number is 0 when no debug symbols are
                // available.
                System.Diagnostics.StackTrace currentStackTrace = new System.Diagnostics.StackTrace(ex, true);
                System.Diagnostics.StackFrame currentStackFrame = currentStackTrace.GetFrame(0);
                int currentLineNumber = currentStackFrame.GetFileLineNumber();
                System.Reflection.MethodBase callingMethodInformation = currentStackFrame.GetMethod();
                _logger.Log.ErrorFormat("AcctMgr = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", ex, ex.Message, callingMethodInformation, currentLineNumber, ex.StackTrace);
            }
        }

        /// <summary>
        /// Compares store IDs with ordinal, case-sensitive string equality. Returns true with the
        /// first matching record, or false with acct null.
        /// </summary>
        public bool GetAccountFromStoreId(string storeEntryId, out Account acct)
        {
            acct = null;

            foreach (var account in accounts)
            {
                if (account.FolderDeliveryEntryID == storeEntryId)
                {
                    acct = account;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches against AccountName, not UserDisplayName, and ignores case under the current
        /// culture, so "Work" matches "WORK".
        /// </summary>
        public bool GetAccountFromDisplayName(string displayName, out Account acct)
        {
            acct = null;

            foreach (var account in accounts)
            {
                if (account.AccountName.Equals(displayName, StringComparison.CurrentCultureIgnoreCase))
                {
                    acct = account;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The long argument is compared with each record's unsigned ID after widening. On a match
        /// it returns the record's SMTP address, which may itself be null; on a miss the output is
        /// the empty string and the result is false.
        /// </summary>
        public bool GetEmailFromAccountId(long accountId, out string emailAddress)
        {
            emailAddress = "";
            foreach (var account in accounts)
            {
                if (account.AccountId == accountId)
                {
                    emailAddress = account.SmtpEmailAddress;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Gives no success flag, so callers detect a miss by acct being null.
        /// </summary>
        public void GetAccountFromAccountId(long accountId, out Account acct)
        {
            acct = null;
            foreach (var account in accounts)
            {
                if (account.AccountId == accountId)
                {
                    acct = account;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the first record whose port equals the argument, so when several accounts share
        /// a port only the earliest in Outlook's order is found.
        /// </summary>
        public bool GetAccountWithPortId(long port, out Account acct)
        {
            acct = null;
            foreach (var account in accounts)
            {
                if (account.Port == port)
                {
                    acct = account;
                    return true;
                }
            }
            return false;
        }
    }
}
