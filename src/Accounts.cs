/*
 * Pairs one encrypted and one unencrypted Outlook account, each with its own ID, SMTP address and
 * alias address. Most setters and getters take a boolean that picks one side of each pair. Each
 * account slot is filled by the first non-null assignment and then kept, while IDs and addresses
 * can be overwritten at any time. GetAccountFromId maps an ID back to whichever slot's ID matches,
 * checking the encrypted one first. A separate list of Account records is searched by ID.
 */
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;

namespace OutlookAddIn1
{
    class Accounts
    {
        /// <summary>
        /// The two Outlook account slots stay null until their setter first receives a non-null
        /// account, and they are never replaced after that.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.Account _encryptedAccount;
        private Microsoft.Office.Interop.Outlook.Account _unencryptedAccount;


        /// <summary>
        /// Address and ID fields come in plain and encrypted pairs, and the bool-taking methods
        /// below choose one field of a pair, with true meaning the encrypted one. Both ID fields
        /// start at 0.
        /// </summary>
        private String _smtpEmailAddress;
        private String _encryptedSmtpEmailAddress;
        private String _aliasEmailAddress;
        private String _encryptedAliasEmailAddress;
        private String _accountAddress;
        private UInt32 _encryptedAccountId;
        private UInt32 _accountId;
        /// <summary>
        /// Searched only by FindAccountUsingId.
        /// </summary>
        List<Account> _accounts = new List<Account>();

        public string EncryptedSmtpAddress { get { return _encryptedSmtpEmailAddress; } }

        public string SmtpAddress { get { return _smtpEmailAddress; } }

        public string AliasEmailAddress { get { return _aliasEmailAddress; } set { _aliasEmailAddress = value; } }
        public string EncryptedAliasEmailAddress { get { return _encryptedAliasEmailAddress; } set { _encryptedAliasEmailAddress = value; } }

        public string AccountAddress { get { return _accountAddress; } set { _accountAddress = value; } }


        public uint AccountIdEncrypted { get { return _encryptedAccountId; } }

        public uint AccountId { get { return _accountId; } }

        /// <summary>
        /// True only when both slots have been filled through SetEncryptedAccount and
        /// SetUnencryptedAccount.
        /// </summary>
        public bool HasBothAccounts()
        {
            if (_encryptedAccount != null && _unencryptedAccount != null)
                return true;
            return false;
        }


        public bool HasEncryptedAccount()
        {
            if (_encryptedAccount != null)
                return true;
            return false;
        }

        public bool HasUnencryptedAccount()
        {
            if (_unencryptedAccount != null)
                return true;
            return false;
        }

        /// <summary>
        /// Writes the same fields as the AliasEmailAddress and EncryptedAliasEmailAddress property
        /// setters, so whichever writes last wins.
        /// </summary>
        public void SetStrippedAliasAddress(bool EncryptedAccount, string address)
        {
            if (EncryptedAccount)
                _encryptedAliasEmailAddress = address;
            else
                _aliasEmailAddress = address;
        }

        public void SetSmtpAddress(bool EncryptedAccount, string address)
        {
            if (EncryptedAccount)
                _encryptedSmtpEmailAddress = address;
            else
                _smtpEmailAddress = address;
        }



        /// <summary>
        /// A null argument is ignored and does not clear the slot.
        /// </summary>
        public void SetEncryptedAccount(Microsoft.Office.Interop.Outlook.Account acct)
        {
            if (acct == null)
                return;
            // Don't let any other accounts be assigned to the encrypted value
            if (_encryptedAccount != null)
                return;

            _encryptedAccount = acct;
        }

        public void SetUnencryptedAccount(Microsoft.Office.Interop.Outlook.Account acct)
        {
            if (acct == null)
                return;
            // Don't let any other accounts be assigned to the unencrypted value
            if (_unencryptedAccount != null)
                return;

            _unencryptedAccount = acct;
        }


        public Microsoft.Office.Interop.Outlook.Account GetAccount(bool encrypted)
        {
            if (encrypted)
                return _encryptedAccount;
            return _unencryptedAccount;
        }

        public void SetAccountId(bool encrypted, uint id)
        {
            if (encrypted)
                _encryptedAccountId = id;
            else
                _accountId = id;
        }

        /// <summary>
        /// Checks the encrypted ID first, so when both IDs are equal the encrypted account is
        /// returned. For example, before either SetAccountId call both IDs are 0, and
        /// GetAccountFromId(0) returns the encrypted slot, which may itself be null. Returns null
        /// when neither ID matches.
        /// </summary>
        public _Account GetAccountFromId(uint Id)
        {
            if (Id == _encryptedAccountId)
                return _encryptedAccount;
            if (Id == _accountId)
                return _unencryptedAccount;
            return null;
        }

        public uint GetAccountId(bool encrypted)
        {
            if (encrypted)
                return _encryptedAccountId;
            return _accountId;
        }

        /// <summary>
        /// A linear scan that returns the first record whose AccountId matches, or null when none
        /// does, including when the list is empty.
        /// </summary>
        public Account FindAccountUsingId(uint iAccountId)
        {
            foreach (Account a in _accounts)
            {
                if (a.AccountId == iAccountId)
                    return a;
            }
            return null;
        }

    }

  

}
