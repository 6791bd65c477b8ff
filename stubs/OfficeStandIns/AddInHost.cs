// The Outlook host's loading part, standing in for what Office and the VSTO runtime do: create the
// add-in, hand it the Application, raise Startup, ask for its ribbon, load each ribbon's XML and
// call its callbacks by the names the XML gives. The Outlook stand-in program and the tests start
// the add-in through it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;

namespace OutlookStandIn
{
    public class AddInHost
    {
        public const string ExplorerRibbon = "Microsoft.Outlook.Explorer";
        public const string ComposeRibbon = "Microsoft.Outlook.Mail.Compose";

        private readonly Dictionary<string, XElement> _customUI = new Dictionary<string, XElement>();

        private class RibbonUI : IRibbonUI
        {
            public void Invalidate() { }
            public void InvalidateControl(string ControlID) { }
        }

        private class RibbonControl : IRibbonControl
        {
            public string Id { get; set; }
            public object Context { get; set; }
            public string Tag => "";
        }

        public AddInHost(Application application, Type addInType)
        {
            // Outlook's UI thread runs a message loop; this host has none, so WinForms must not take
            // over the calling thread's synchronization context.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            Application = application;
            AddIn = (OutlookAddInBase)Activator.CreateInstance(addInType);
            AddIn.Load(application);
            Ribbon = AddIn.RequestRibbon();
            if (Ribbon == null)
                return;
            foreach (var ribbonId in new[] { ExplorerRibbon, ComposeRibbon })
            {
                string xml = Ribbon.GetCustomUI(ribbonId);
                if (string.IsNullOrEmpty(xml))
                    continue;
                var root = XElement.Parse(xml);
                _customUI[ribbonId] = root;
                string onLoad = (string)root.Attribute("onLoad");
                if (onLoad != null)
                    Invoke(onLoad, new RibbonUI());
            }
        }

        public Application Application { get; }
        public OutlookAddInBase AddIn { get; }
        public IRibbonExtensibility Ribbon { get; }

        /// <summary>The id of the first button of a loaded ribbon, or null.</summary>
        public string ButtonId(string ribbonId) =>
            _customUI.TryGetValue(ribbonId, out var root)
                ? (string)root.Descendants().FirstOrDefault(e => e.Name.LocalName == "button")?.Attribute("id")
                : null;

        /// <summary>Calls the callback that the button's attribute (getLabel, getEnabled, onAction) names.</summary>
        public object CallButton(string controlId, string attribute, object window)
        {
            var button = _customUI.Values.SelectMany(r => r.Descendants())
                .First(e => e.Name.LocalName == "button" && (string)e.Attribute("id") == controlId);
            return Invoke((string)button.Attribute(attribute), new RibbonControl { Id = controlId, Context = window });
        }

        public void Shutdown() => AddIn.Unload();

        private object Invoke(string method, object argument)
        {
            var info = Ribbon.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
            if (info == null)
                throw new MissingMethodException(Ribbon.GetType().Name, method);
            return info.Invoke(Ribbon, new[] { argument });
        }
    }
}
