// Stand-in for Office's ribbon interfaces (Microsoft.Office.Core, office.dll) and the VSTO runtime
// (Microsoft.Office.Tools, .Ribbon, .Outlook): neither can be had here. Members the add-in uses,
// named and shaped as the real ones; the host hands the add-in its Application and raises
// Startup/Shutdown through AddInHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    public enum MsoCTPDockPosition { msoCTPDockPositionLeft = 0, msoCTPDockPositionTop = 1, msoCTPDockPositionRight = 2, msoCTPDockPositionBottom = 3, msoCTPDockPositionFloating = 4 }
}

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane : IDisposable
    {
        private bool _visible;

        internal CustomTaskPane(UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
        }

        public event EventHandler VisibleChanged;

        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }
        public MsoCTPDockPosition DockPosition { get; set; } = MsoCTPDockPosition.msoCTPDockPositionRight;
        public int Height { get; set; }
        public int Width { get; set; }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible == value)
                    return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose() => Control.Dispose();
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public int Count { get { lock (_panes) return _panes.Count; } }

        public CustomTaskPane Add(UserControl control, string title) => Add(control, title, null);

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(control, title, window);
            lock (_panes) _panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            lock (_panes)
            {
                if (!_panes.Remove(customTaskPane))
                    return false;
            }
            customTaskPane.Dispose();
            return true;
        }

        public IEnumerator<CustomTaskPane> GetEnumerator()
        {
            lock (_panes) return new List<CustomTaskPane>(_panes).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory { }

    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory) { }

        /// <summary>No designer ribbons exist in this add-in, so each window's collection is empty.</summary>
        protected T GetRibbonContextCollection<T>(object context) where T : RibbonCollectionBase => null;
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface IFormRegion { }

    public abstract class FormRegionCollectionBase : IEnumerable<IFormRegion>
    {
        private readonly IList<IFormRegion> _list;
        protected FormRegionCollectionBase(IList<IFormRegion> list) { _list = list; }
        public int Count => _list.Count;
        public IEnumerator<IFormRegion> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The VSTO add-in base. The host (OutlookStandIn.AddInHost) hands it the Application, calls
    /// Initialize and FinishInitialization, asks for the ribbon, and raises Shutdown on quit.
    /// </summary>
    public abstract class OutlookAddInBase
    {
        private object _application;

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        public CustomTaskPaneCollection CustomTaskPanes { get; } = new CustomTaskPaneCollection();

        /// <summary>The add-in declares no form regions, so each window's collection is empty.</summary>
        public object GetFormRegions(object windowOrInspector, Type formRegionCollectionType) =>
            Activator.CreateInstance(formRegionCollectionType, new List<IFormRegion>());

        /// <summary>
        /// Both arguments are ignored in this stub, which returns the object passed to Load. VSTO
        /// instead asks its runtime for the host item of that type and cookie.
        /// </summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)_application;

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        /// <summary>
        /// Load runs Initialize and FinishInitialization but raises no Startup, unlike VSTO, which
        /// raises Startup once the add-in is loaded.
        /// </summary>
        internal void Load(object application)
        {
            _application = application;
            Initialize();
            FinishInitialization();
        }

        internal IRibbonExtensibility RequestRibbon() => CreateRibbonExtensibilityObject();
        internal void Unload() => OnShutdown();
    }
}
