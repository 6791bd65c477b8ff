using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using OutlookAddIn1.Misc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookAddIn1.Tests
{
    /// <summary>Rules that need no host.</summary>
    public class RuleTests
    {
        [Fact]
        public void RecipientMgrReportsOnlyRealChanges()
        {
            // Changed compares the new list with the last one as a set: a reordered list gives
            // false, while a smaller or different list gives true. After Clear, any list counts as
            // a change.
            var mgr = new RecipientMgr();
            Assert.True(mgr.Changed(new List<string> { "a@x", "b@x" }));
            Assert.False(mgr.Changed(new List<string> { "b@x", "a@x" }));
            Assert.True(mgr.Changed(new List<string> { "a@x" }));
            Assert.True(mgr.Changed(new List<string> { "c@x" }));
            mgr.Clear();
            Assert.True(mgr.Changed(new List<string> { "c@x" }));
        }

        [Fact]
        public void RemoveAliasStripsThePlusPart()
        {
            string address = null;
            // The plus part and everything up to the "@" are removed, and true is returned.
            // Without a plus part the result is false, and the address afterwards equals the plain
            // address.
            Assert.True(Global.RemoveAlias("me+secure@example.com", ref address));
            Assert.Equal("me@example.com", address);
            Assert.False(Global.RemoveAlias("me@example.com", ref address));
            Assert.Equal("me@example.com", address);
        }

        [Fact]
        public void AccountsKeepTheFirstAccountPerSlotAndFindById()
        {
            var session = new Application().Session;
            var plain = session.AddAccount("me@example.com", 993);
            var secure = session.AddAccount("me+secure@example.com", 4000);
            var other = session.AddAccount("other@example.com", 4000);
            var pair = new Accounts();
            // An empty pair has neither slot filled.
            Assert.False(pair.HasBothAccounts());
            pair.SetEncryptedAccount(secure);
            // The encrypted slot is already taken, so this second account is ignored, which the
            // Same check below confirms.
            pair.SetEncryptedAccount(other);
            pair.SetUnencryptedAccount(plain);
            // Ids link to slots: 2 to the encrypted account and 1 to the unencrypted one. An id
            // with no link, such as 3, returns null.
            pair.SetAccountId(true, 2);
            pair.SetAccountId(false, 1);
            Assert.True(pair.HasBothAccounts());
            Assert.Same(secure, pair.GetAccount(true));
            Assert.Same(secure, pair.GetAccountFromId(2));
            Assert.Same(plain, pair.GetAccountFromId(1));
            Assert.Null(pair.GetAccountFromId(3));
        }

        [Fact]
        public void AcctMgrFindsAccountsOfTheSession()
        {
            var session = new Application().Session;
            session.AddAccount("me@example.com", 993);
            var secure = session.AddAccount("me+secure@example.com", 4000);
            var mgr = new AcctMgr(session);
            // The flag is true here, where the session has the plus-address account on port 4000,
            // and false below for a session with only the plain account.
            Assert.True(mgr.galterexAccountPresent);
            Assert.True(mgr.GetAccountFromStoreId(secure.DeliveryStore.StoreID, out Account byStore));
            Assert.Equal(4000u, byStore.Port);
            Assert.False(mgr.GetAccountFromStoreId("unknown", out _));
            // Display-name lookup ignores case: the upper-case name finds the port 993 account.
            Assert.True(mgr.GetAccountFromDisplayName("ME@EXAMPLE.COM", out Account byName));
            Assert.Equal(993u, byName.Port);
            // Port lookup returns the account whose Port matches; port 25 matches none.
            Assert.True(mgr.GetAccountWithPortId(4000, out Account byPort));
            Assert.Equal("me+secure@example.com", byPort.SmtpEmailAddress);
            Assert.False(mgr.GetAccountWithPortId(25, out _));

            var plainOnly = new Application().Session;
            plainOnly.AddAccount("me@example.com", 993);
            Assert.False(new AcctMgr(plainOnly).galterexAccountPresent);
        }

        [Fact]
        public void KeywordsMatchWholeWordsInAnyCase()
        {
            // An empty object with no keyword list is accepted, and nothing then matches.
            Installed.Keywords("{ }");
            Assert.False(new Keywords().KeywordHit("PAY now"));

            Installed.Keywords("{ \"keywords\": [ \"pay\", \"SECRET\" ] }");
            // Keywords is built after the file is written because the test relies on the list
            // being read when it is constructed.
            var keywords = new Keywords();
            Assert.True(keywords.KeywordHit("PAY now"));
            // Matching is on whole words and ignores case: "PAYMENT" does not match "pay", while
            // "secret" after "Re:" and "SECRET" followed by a period both match.
            Assert.False(keywords.KeywordHit("PAYMENT due"));
            Assert.True(keywords.KeywordHit("Re: secret plans"));
            Assert.True(keywords.KeywordHit("the SECRET."));
        }
    }
}
