using System.Drawing;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using OfficeCustomWindowLib;
using OutlookAddIn1.Misc;
using OutlookStandIn;
using Xunit;

namespace OutlookAddIn1.Tests
{
    /// <summary>What a user does in Outlook, through the add-in as the Outlook stand-in starts it.</summary>
    public class AddInTests
    {
        /// <summary>
        /// These are the button ids the host reports for the explorer ribbon (inline replies) and
        /// for the compose ribbon, as the ribbon test checks.
        /// </summary>
        private const string Inline = "galterex_212";
        private const string Compose = "galterex_211";
        /// <summary>
        /// Only Member is ever passed to the daemon as a member; Stranger never is.
        /// </summary>
        private const string Member = "friend@example.com";
        private const string Stranger = "stranger@example.org";

        /// <summary>
        /// Windows are matched by reference. This gives null when the window has no pane, which the
        /// compose test expects after closing.
        /// </summary>
        private static CustomTaskPane Pane(Harness h, object window) =>
            h.Host.AddIn.CustomTaskPanes.FirstOrDefault(p => p.Window == window);

        private static Color Banner(Harness h, object window) => Pane(h, window).Control.BackColor;

        private static string Label(Harness h, string id, object window) => (string)h.Button(id, "getLabel", window);

        [Fact]
        public void StartPairsTheUsersAccountsAndAppliesTheSettings()
        {
            using (var h = new Harness(autoEncrypt: true))
            {
                // One pair object is stored under both addresses, so a lookup by either finds it.
                // GetAccount(true) gives the secure account and GetAccount(false) the plain one.
                var pair = Global._gAccounts[Harness.PlainAddress];
                Assert.Same(pair, Global._gAccounts[Harness.SecureAddress]);
                Assert.Same(h.Secure, pair.GetAccount(true));
                Assert.Same(h.Plain, pair.GetAccount(false));
                Assert.True(Global.AutoEnabled);
                Assert.Equal(h.Daemon.Port.ToString(), Global.DaemonPort);
            }
        }

        [Fact]
        public void RibbonXmlNamesCallbacksTheRibbonHas()
        {
            using (var h = new Harness())
            {
                foreach (var (ribbonId, button) in new[] { (AddInHost.ComposeRibbon, Compose), (AddInHost.ExplorerRibbon, Inline) })
                {
                    var xml = XElement.Parse(h.Host.Ribbon.GetCustomUI(ribbonId));
                    Assert.Equal(button, h.Host.ButtonId(ribbonId));
                    // Every attribute whose name begins with "on" or "get" is taken as a callback.
                    // Its value must name a public method of the ribbon's type, since
                    // Type.GetMethod with only a name searches public members.
                    var callbacks = xml.DescendantsAndSelf().SelectMany(e => e.Attributes())
                        .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get"));
                    Assert.All(callbacks, a => Assert.NotNull(h.Host.Ribbon.GetType().GetMethod(a.Value)));
                }
                // Read windows get an empty string, so they have no custom UI.
                Assert.Equal("", h.Host.Ribbon.GetCustomUI("Microsoft.Outlook.Mail.Read"));
            }
        }

        [Fact]
        public void InlineReplyButtonTurnsEncryptionOn()
        {
            using (var h = new Harness())
            {
                var reply = h.Reply(h.Plain, Member);
                Assert.Equal("Turn On Encryption", Label(h, Inline, h.Explorer));
                Assert.True((bool)h.Button(Inline, "getEnabled", h.Explorer));
                // Colors are compared by ToArgb because Color equality also weighs whether a color
                // is named. A named and an unnamed color with the same channels would otherwise
                // differ.
                Assert.Equal(Global.UnencryptedBackgroundColor.ToArgb(), Banner(h, h.Explorer).ToArgb());

                h.Button(Inline, "onAction", h.Explorer);
                // After the click, the label and the sending account are polled; the banner is
                // asserted only once both have changed.
                Harness.Eventually(() => Label(h, Inline, h.Explorer) == "Turn Off Encryption", "label turns");
                Harness.Eventually(() => reply.SendUsingAccount == h.Secure, "the encrypted account sends");
                Assert.Equal(Global.EncryptedBackgroundColor.ToArgb(), Banner(h, h.Explorer).ToArgb());
            }
        }

        [Fact]
        public void InlineReplyEncryptionFollowsTheSendingAccount()
        {
            using (var h = new Harness())
            {
                var reply = h.Reply(h.Plain, Member);
                // Setting the account by hand, without the button, changes the label and banner at
                // once, since these asserts don't poll.
                reply.SendUsingAccount = h.Secure;
                Assert.Equal("Turn Off Encryption", Label(h, Inline, h.Explorer));
                Assert.Equal(Global.EncryptedBackgroundColor.ToArgb(), Banner(h, h.Explorer).ToArgb());
                reply.SendUsingAccount = h.Plain;
                Assert.Equal("Turn On Encryption", Label(h, Inline, h.Explorer));
            }
        }

        [Fact]
        public void WarningWindowListsNonMembersOnly()
        {
            var window = new WinInterface();
            using (var h = new Harness(members: Member))
            {
                // The daemon knows the member address but not the stranger's, so the warning names
                // only the stranger and counts one.
                var reply = h.Reply(h.Secure, Member);
                reply.Recipients.Add(Stranger);
                Harness.Eventually(() => window.IsNonMemberWindowShown(h.Explorer) && window.GetMemberText(h.Explorer) == Stranger,
                    "the warning lists the non-member");
                Assert.Equal(1, window.GetNonMemberCount(true, h.Explorer, 0));

                // An empty To leaves no recipients. The check after a second shows the warning
                // stays hidden, not just hidden for a moment.
                reply.To = "";
                Harness.Eventually(() => !window.IsNonMemberWindowShown(h.Explorer), "no recipients, no warning");
                Thread.Sleep(1000);
                Assert.False(window.IsNonMemberWindowShown(h.Explorer));
            }
            // Without a login the daemon is still asked, yet the warning never shows and its text
            // stays empty.
            using (var h = new Harness(login: false, members: Member))
            {
                h.Reply(h.Secure, Member).Recipients.Add(Stranger);
                Harness.Eventually(() => h.Daemon.MemberChecks > 0, "the daemon is asked");
                Thread.Sleep(1500);
                Assert.False(window.IsNonMemberWindowShown(h.Explorer));
                Assert.Equal("", window.GetMemberText(h.Explorer));
            }
        }

        [Fact]
        public void AutoEnableByMemberOrKeyword()
        {
            using (var h = new Harness(autoEncrypt: true, members: Member))
            {
                // With AutoEncrypt on, a reply to a member moves from the plain account to the
                // secure one.
                var reply = h.Reply(h.Plain, Member);
                Harness.Eventually(() => reply.SendUsingAccount == h.Secure, "a member switches encryption on");
                Assert.Equal("Turn Off Encryption", Label(h, Inline, h.Explorer));
            }
            // The keyword list is rebuilt after the file is written. The next harness has
            // AutoEncrypt off, so the keyword in the subject alone moves the reply to the secure
            // account, even though its recipient is no member.
            Installed.Keywords("{ \"keywords\": [ \"SECRET\" ] }");
            Global._keywords = new Keywords();
            using (var h = new Harness())
            {
                var reply = h.Reply(h.Plain, Stranger);
                reply.Subject = "RE: SECRET plans";
                Harness.Eventually(() => reply.SendUsingAccount == h.Secure, "a keyword switches encryption on");
            }
        }

        [Fact]
        public void SentDraftIsDeletedFromDraftsAndDeletedItems()
        {
            // An archive store that no account delivers to, and a draft that is not mail, come first.
            using (var h = new Harness(members: Member, session: s =>
            {
                // The session hook runs before the harness adds the accounts, so the archive store
                // and its extra folder exist ahead of them.
                s.AddStore("archive.pst");
                s.Stores[1].GetRootFolder().Folders.Add("Deleted Messages");
            }))
            {
                // An appointment is moved into Drafts first. The saved reply is therefore
                // Items[2], since these collections count from 1, and the deletion has to pass
                // over an item that is not mail.
                var drafts = h.Secure.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderDrafts);
                var deleted = h.Secure.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                ((AppointmentItem)h.App.CreateItem(OlItemType.olAppointmentItem)).Move(drafts);
                var reply = h.Reply(h.Secure, Member);
                reply.Save();
                // Saving gives the reply a non-empty header id that its copy in Drafts shares;
                // after Send, the reply's id reads as empty.
                string id = Global._mapi.GetHeader(reply);
                Assert.NotEqual("", id);
                Assert.Equal(id, Global._mapi.GetHeader((MailItem)drafts.Items[2]));

                reply.Send();
                Assert.Equal("", Global._mapi.GetHeader(reply));
                // The one item left in Drafts is the appointment. An empty Deleted Items shows the
                // draft was removed, not merely moved there.
                Harness.Eventually(() => drafts.Items.Count == 1 && deleted.Items.Count == 0, "the draft is gone");
            }
        }

        [Fact]
        public void ComposeWindowButtonSwitchesTheSendingAccount()
        {
            using (var h = new Harness())
            {
                var item = (MailItem)h.App.CreateItem(OlItemType.olMailItem);
                item.SendUsingAccount = h.Plain;
                item.Display();
                var inspector = h.App.ActiveInspector();
                Assert.Equal("Turn On Encryption", Label(h, Compose, inspector));
                Assert.True((bool)h.Button(Compose, "getEnabled", inspector));

                // In a compose window the switch is asserted straight after onAction, with no
                // polling.
                h.Button(Compose, "onAction", inspector);
                Assert.Equal("Turn Off Encryption", Label(h, Compose, inspector));
                Assert.Same(h.Secure, item.SendUsingAccount);
                Assert.Equal(Global.EncryptedBackgroundColor.ToArgb(), Banner(h, inspector).ToArgb());

                // Discarding the window removes its pane and the add-in's wrapper for it.
                inspector.Close(OlInspectorClose.olDiscard);
                Assert.Null(Pane(h, inspector));
                Assert.Empty(Globals.ThisAddIn.InspectorWrappers);
            }
        }

        [Fact]
        public void ReadWindowBannerShowsTheStoresEncryptionAndComesBack()
        {
            using (var h = new Harness())
            {
                // Two read windows come from the two accounts' stores, and the first stays open.
                // Each banner follows the store its message was delivered to.
                h.App.Session.Deliver(h.Secure, Member, "Plans").Display();
                var encrypted = h.App.ActiveInspector();
                h.App.Session.Deliver(h.Plain, Member, "Lunch").Display();
                Assert.Equal(Global.EncryptedBackgroundColor.ToArgb(), Banner(h, encrypted).ToArgb());
                Assert.Equal(Global.UnencryptedBackgroundColor.ToArgb(), Banner(h, h.App.ActiveInspector()).ToArgb());

                // The add-in shows a hidden pane again, so its return is polled.
                Pane(h, encrypted).Visible = false;
                Harness.Eventually(() => Pane(h, encrypted).Visible, "the pane comes back");
            }
        }

        [Fact]
        public void SameRecipientsAgainStartNoNewDaemonQuery()
        {
            using (var h = new Harness(login: false))
            {
                var reply = h.Reply(h.Secure, Member);
                // The first check covers the recipient the reply starts with, and the second
                // covers the list after the stranger is added. The one-second pause lets any late
                // check land before the count is taken.
                Harness.Eventually(() => h.Daemon.MemberChecks == 1, "the reply's recipients are checked");
                reply.Recipients.Add(Stranger);
                Harness.Eventually(() => h.Daemon.MemberChecks == 2, "the new list is checked");
                Thread.Sleep(1000);
                int checks = h.Daemon.MemberChecks;

                // Setting To to its own value leaves the list unchanged, so no query follows
                // within a second; setting a different list starts one.
                reply.To = reply.To;
                Thread.Sleep(1000);
                Assert.Equal(checks, h.Daemon.MemberChecks);

                reply.To = Member;
                Harness.Eventually(() => h.Daemon.MemberChecks > checks, "a changed list is checked");
            }
        }
    }
}
