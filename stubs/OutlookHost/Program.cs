// The Outlook stand-in program (the host's part): reads commands, one a line, from standard input,
// builds the stand-in session, loads the add-in through AddInHost and turns typed user actions
// into Outlook's events. Outlook itself can't be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using OfficeCustomWindowLib;

namespace OutlookStandIn
{
    public static class Program
    {
        private const string Usage =
            "commands: account SMTP PORT | login SMTP | member SMTP | start | reply ACCOUNT FROM SUBJECT | new ACCOUNT | " +
            "open ACCOUNT FROM SUBJECT | to SMTP | subject TEXT | from ACCOUNT | click | hide | save | send | close | show | wait MS | quit";

        private static readonly Application App = new Application();
        private static readonly List<string> Logins = new List<string>();
        private static readonly List<string> Members = new List<string>();
        private static EncryptionDaemon _daemon;
        private static AddInHost _host;
        private static object _active;

        public static void Main()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line);
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (!Run(words[0], words.Skip(1).ToArray(), line))
                        break;
                }
                catch (UsageException e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(Usage);
                }
            }
            Quit();
        }

        private class UsageException : System.Exception
        {
            public UsageException(string message) : base(message) { }
        }

        private static bool Run(string command, string[] args, string line)
        {
            switch (command)
            {
                case "account":
                    Need(args, 2);
                    if (!uint.TryParse(args[1], out uint port))
                        throw new UsageException("PORT must be a number");
                    App.Session.AddAccount(args[0], port);
                    break;
                case "login":
                    Need(args, 1);
                    Logins.Add(args[0]);
                    _daemon?.Login(args[0]);
                    break;
                case "member":
                    Need(args, 1);
                    Members.Add(args[0]);
                    _daemon?.AddMember(args[0]);
                    break;
                case "start":
                    Start();
                    break;
                case "reply":
                    NeedStarted(args, 3);
                    var original = App.Session.Deliver(FindAccount(args[0]), args[1], string.Join(" ", args.Skip(2)));
                    App.ActiveExplorer().ShowInlineResponse(original, original.Reply());
                    _active = App.ActiveExplorer();
                    break;
                case "new":
                    NeedStarted(args, 1);
                    var item = (MailItem)App.CreateItem(OlItemType.olMailItem);
                    item.SendUsingAccount = FindAccount(args[0]);
                    item.Display();
                    _active = App.ActiveInspector();
                    break;
                case "open":
                    NeedStarted(args, 3);
                    App.Session.Deliver(FindAccount(args[0]), args[1], string.Join(" ", args.Skip(2))).Display();
                    _active = App.ActiveInspector();
                    break;
                case "to":
                    Need(args, 1);
                    ActiveItem().Recipients.Add(args[0]);
                    break;
                case "subject":
                    ActiveItem().Subject = line.Substring("subject".Length).Trim();
                    break;
                case "from":
                    Need(args, 1);
                    ActiveItem().SendUsingAccount = FindAccount(args[0]);
                    break;
                case "click":
                    Click();
                    break;
                case "hide":
                    var pane = _host?.AddIn.CustomTaskPanes.FirstOrDefault(p => p.Window == _active);
                    if (pane == null)
                        throw new UsageException("the active window has no add-in pane");
                    pane.Visible = false;
                    break;
                case "save":
                    ActiveItem().Save();
                    break;
                case "send":
                    ActiveItem().Send();
                    _active = App.ActiveInspector() ?? (object)App.ActiveExplorer();
                    break;
                case "close":
                    if (_active is Inspector inspector)
                        inspector.Close(OlInspectorClose.olDiscard);
                    else
                        App.ActiveExplorer().CloseInlineResponse();
                    _active = App.ActiveInspector() ?? (object)App.ActiveExplorer();
                    break;
                case "show":
                    Show();
                    break;
                case "wait":
                    Need(args, 1);
                    if (!int.TryParse(args[0], out int ms))
                        throw new UsageException("MS must be a number");
                    Thread.Sleep(ms);
                    break;
                case "quit":
                    return false;
                default:
                    throw new UsageException("unknown command: " + command);
            }
            return true;
        }

        private static void Need(string[] args, int count)
        {
            if (args.Length < count)
                throw new UsageException("missing argument");
        }

        private static void NeedStarted(string[] args, int count)
        {
            Need(args, count);
            if (_host == null)
                throw new UsageException("start the add-in first");
        }

        private static Account FindAccount(string smtp) =>
            App.Session.Accounts.Cast<Account>().FirstOrDefault(a => string.Equals(a.SmtpAddress, smtp, StringComparison.OrdinalIgnoreCase))
            ?? throw new UsageException("unknown account: " + smtp);

        private static MailItem ActiveItem()
        {
            var item = _active is Inspector inspector ? inspector.CurrentItem : App.ActiveExplorer().ActiveInlineResponse;
            return item as MailItem ?? throw new UsageException("no message is open");
        }

        /// <summary>
        /// Starts the daemon on the settings file's port, sets the registry values Outlook and
        /// Windows keep, and loads the add-in.
        /// </summary>
        private static void Start()
        {
            if (_host != null)
                throw new UsageException("already started");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalteRex", "GalteRexNewOutlookAddin");
            string settings = Path.Combine(folder, "outlook-addin-settings.json");
            string port = File.Exists(settings) ? (string)JObject.Parse(File.ReadAllText(settings))["CommunicationPort"] ?? "4002" : "4002";
            _daemon = new EncryptionDaemon(int.Parse(port));
            Logins.ForEach(_daemon.Login);
            Members.ForEach(_daemon.AddMember);
            _daemon.Start();

            string own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".outlook-standin");
            SetIfMissing(@"Software\Microsoft\Office\16.0\Outlook\Security", "OutlookSecureTempFolder", Path.Combine(own, "SecureTemp"));
            SetIfMissing(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "Recent", Path.Combine(own, "Recent"));

            _host = new AddInHost(App, Type.GetType("OutlookAddIn1.ThisAddIn, OutlookAddIn1", true));
            _active = App.ActiveExplorer();
            Console.WriteLine("add-in started; daemon on port " + port);
        }

        private static void SetIfMissing(string key, string name, string folder)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                if (k.GetValue(name) == null)
                {
                    Directory.CreateDirectory(folder);
                    k.SetValue(name, folder);
                }
            }
        }

        private static string ButtonId() =>
            _active is Inspector inspector
                ? ((MailItem)inspector.CurrentItem).Sent ? null : _host.ButtonId(AddInHost.ComposeRibbon)
                : App.ActiveExplorer().ActiveInlineResponse != null ? _host.ButtonId(AddInHost.ExplorerRibbon) : null;

        private static void Click()
        {
            string id = _host == null ? null : ButtonId();
            if (id == null)
                throw new UsageException("the active window has no add-in button");
            if (!(bool)_host.CallButton(id, "getEnabled", _active))
                Console.WriteLine("the button is disabled");
            else
                _host.CallButton(id, "onAction", _active);
        }

        private static void Show()
        {
            if (_host == null)
                throw new UsageException("start the add-in first");
            string id = ButtonId();
            Console.WriteLine(id == null
                ? "button: none"
                : $"button: \"{_host.CallButton(id, "getLabel", _active)}\" {((bool)_host.CallButton(id, "getEnabled", _active) ? "enabled" : "disabled")}");
            var pane = _host.AddIn.CustomTaskPanes.FirstOrDefault(p => p.Window == _active);
            Console.WriteLine(pane == null
                ? "banner: none"
                : $"banner: #{pane.Control.BackColor.R:X2}{pane.Control.BackColor.G:X2}{pane.Control.BackColor.B:X2}, pane {(pane.Visible ? "visible" : "hidden")}");
            var item = _active is Inspector inspector ? inspector.CurrentItem as MailItem : App.ActiveExplorer().ActiveInlineResponse as MailItem;
            if (item != null && !item.Sent)
                Console.WriteLine("sending account: " + (item.SendUsingAccount?.SmtpAddress ?? "none"));
            var warning = new WinInterface();
            Console.WriteLine($"warning window: {(warning.IsNonMemberWindowShown(_active) ? "shown" : "hidden")}, text \"{warning.GetMemberText(_active)}\", count {warning.GetNonMemberCount(true, _active, 0)}");
            foreach (Store store in App.Session.Stores)
                Console.WriteLine($"{store.DisplayName}: Drafts {store.GetDefaultFolder(OlDefaultFolders.olFolderDrafts).Items.Count}, Deleted Items {store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems).Items.Count}");
        }

        private static void Quit()
        {
            _host?.Shutdown();
            _daemon?.Dispose();
        }
    }
}
