using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using OutlookStandIn;
using Xunit;

namespace OutlookAddIn1.Tests
{
    using Account = Microsoft.Office.Interop.Outlook.Account;

    /// <summary>
    /// Starts the add-in as the Outlook stand-in does: the daemon stand-in on a free port named in
    /// the settings file, a session (which session may add to first) with a plain and an encrypted
    /// account of one user, then AddInHost.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        public const string PlainAddress = "me@example.com";
        public const string SecureAddress = "me+secure@example.com";

        public Harness(bool autoEncrypt = false, bool login = true, Action<NameSpace> session = null, params string[] members)
        {
            Daemon = StartDaemon(login ? SecureAddress : null, members);
            Installed.Settings($"{{ \"AutoEncrypt\": {(autoEncrypt ? "true" : "false")}, \"CommunicationPort\": \"{Daemon.Port}\" }}");
            App = new Application();
            session?.Invoke(App.Session);
            Plain = App.Session.AddAccount(PlainAddress, 993);
            Secure = App.Session.AddAccount(SecureAddress, 4000);
            Host = new AddInHost(App, typeof(ThisAddIn));
        }

        public Application App { get; }
        public Account Plain { get; }
        public Account Secure { get; }
        public AddInHost Host { get; }
        public EncryptionDaemon Daemon { get; }
        public Explorer Explorer => App.ActiveExplorer();

        /// <summary>The daemon stand-in on a free port, which Global.DaemonPort then names.</summary>
        public static EncryptionDaemon StartDaemon(string login, params string[] members)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var daemon = new EncryptionDaemon(port);
            if (login != null)
                daemon.Login(login);
            foreach (var member in members)
                daemon.AddMember(member);
            daemon.Start();
            Global.DaemonPort = port.ToString();
            return daemon;
        }

        /// <summary>An inline reply, from the account that received it, to a message from sender.</summary>
        public MailItem Reply(Account account, string sender, string subject = "Hello")
        {
            var original = App.Session.Deliver(account, sender, subject);
            var reply = original.Reply();
            Explorer.ShowInlineResponse(original, reply);
            return reply;
        }

        public object Button(string id, string callback, object window) => Host.CallButton(id, callback, window);

        public static void Eventually(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    Assert.Fail("Timed out waiting for: " + what);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Host.Shutdown();
            Daemon.Dispose();
        }
    }
}
