using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace OutlookAddIn1.Tests
{
    /// <summary>Recipient resolution and the membership cache the non-member warning rests on.</summary>
    public class MembershipRuleTests
    {
        private const string Me = "me@example.com", Member = "member@example.com", Outsider = "outsider@example.com";

        /// <summary>
        /// Reading DisplayType throws a COMException, and the expected list leaves this address
        /// out, so one unreadable recipient is skipped and the others still resolve.
        /// </summary>
        private sealed class UnreadableEntry : AddressEntry
        {
            public UnreadableEntry() : base("Broken", "broken@example.com") { }
            public override OlDisplayType DisplayType => throw new COMException("DisplayType cannot be read");
        }

        [Fact]
        public void RecipientsResolveToSmtpAddressesWithListsExpanded()
        {
            var item = (MailItem)new Application().CreateItem(OlItemType.olMailItem);
            item.Recipients.Add(new AddressEntry("Ann", "ann@example.com"));
            item.Recipients.Add(new ExchangeUser("Bob", "/o=Org/cn=Bob", "bob@example.com"));
            item.Recipients.Add(new AddressEntry("Team", "team@example.com", OlAddressEntryUserType.olOutlookDistributionListAddressEntry,
                new AddressEntry("Cy", "cy@example.com"), new AddressEntry("Di", "di@example.com")));
            item.Recipients.Add(new ExchangeDistributionList("Staff", "/o=Org/cn=Staff",
                new ExchangeUser("Ed", "/o=Org/cn=Ed", "ed@example.com"), new AddressEntry("Fay", "fay@example.com")));
            item.Recipients.Add(new UnreadableEntry());

            var list = new List<string>();
            // GetRecipients appends to the list passed by ref. Per the expected list, both kinds
            // of distribution list are replaced by their members' SMTP addresses, Exchange users
            // give their SMTP address rather than the "/o=Org" one, and recipient order is kept.
            new RecipientDecode().GetRecipients(item.Recipients, ref list);

            Assert.Equal(new[] { "ann@example.com", "bob@example.com", "cy@example.com", "di@example.com", "ed@example.com", "fay@example.com" }, list);
        }

        [Fact]
        public Task CheckerSortsTheCurrentRecipientsAndReportsNonMembersOnce() => WithChecker(Me, async checker =>
        {
            // The mixed-case address comes back lowercased in the status below, so non-members are
            // reported in lower case.
            var recipients = new List<string> { Member, "Outsider@Example.com" };
            await checker.ProcessEmails(recipients);
            Harness.Eventually(() => checker.NumberOfGalterexMembers == 1 && checker.NumberOfNonMembers == 1, "one member and one non-member");
            // Sending the same two recipients again leaves MemberCount at 2, so repeats are not
            // cached twice.
            await checker.ProcessEmails(recipients);
            Assert.Equal(2, checker.MemberCount);
            var status = await checker.GetCurrentNonMemberStatus();
            Assert.Equal((Outsider, 1, false, 2), (status.NonMembers, status.NonMemberCount, status.Ignore, status.TotalCount));
            // A second status query with unchanged non-members reports Ignore as true, so the same
            // warning is raised only once.
            Assert.True((await checker.GetCurrentNonMemberStatus()).Ignore);
            Assert.Equal(Outsider, await checker.GetCurrentNonMembers());

            // Dropping the outsider removes it from the cache, leaving one entry, and ClearQueues
            // then empties the cache.
            await checker.ProcessEmails(new List<string> { Member });
            Harness.Eventually(() => checker.NumberOfNonMembers == 0 && checker.MemberCount == 1, "the removed recipient dropped");
            checker.ClearQueues();
            Assert.Equal(0, checker.MemberCount);
        });

        [Fact]
        public Task CheckerKeepsNoStateWhenTheDaemonRefuses() => WithChecker(null, async checker =>
        {
            await checker.ProcessEmails(new List<string> { Member, Outsider });
            // A fixed wait is used because the test checks that nothing arrives, which polling
            // cannot confirm.
            Thread.Sleep(2000);
            Assert.Equal(0, checker.MemberCount);
        });

        [Fact]
        public async Task CheckerGoesOnAfterTheDaemonWasUnreachable()
        {
            var checker = new MemberChecker();
            int port;
            // The first daemon is disposed right after SetCallback, so the later ProcessEmails
            // call finds its port closed.
            using (var daemon = Harness.StartDaemon(Me, Member))
            {
                port = daemon.Port;
                await checker.SetCallback((nonMembers, encrypted) => 0);
                Thread.Sleep(500);
            }
            try
            {
                // This call while the daemon is gone must not throw.
                await checker.ProcessEmails(new List<string> { Member });
                Thread.Sleep(500);
                // A new daemon on the same port is set up by hand with login and member before
                // Start, and the checker must find the member through it without being recreated.
                using (var daemon = new OutlookStandIn.EncryptionDaemon(port))
                {
                    daemon.Login(Me);
                    daemon.AddMember(Member);
                    daemon.Start();
                    await checker.ProcessEmails(new List<string> { Member });
                    Harness.Eventually(() => checker.NumberOfGalterexMembers == 1, "the member found once the daemon is back");
                }
            }
            finally
            {
                checker.Halt();
            }
        }

        /// <summary>A running checker against the daemon stand-in with login (or nobody) logged in.</summary>
        private static async Task WithChecker(string login, Func<MemberChecker, Task> body)
        {
            // The finally block runs inside the using block, so the checker is halted before the
            // daemon is disposed.
            using (Harness.StartDaemon(login, Member))
            {
                var checker = new MemberChecker();
                try
                {
                    // The callback ignores its arguments and returns 0; these tests read results
                    // from the checker's properties rather than from the callback.
                    await checker.SetCallback((nonMembers, encrypted) => 0);
                    await body(checker);
                }
                finally
                {
                    checker.Halt();
                }
            }
        }
    }
}
