/*
 * Holds a banner pane at a fixed height and tracks a loading flag. Load sets the flag and starts a
 * timer, and the timer's first tick clears it. Resize pins the height and records the width that
 * SizeChanged reuses.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OutlookAddIn1
{
    public partial class BannerPaneControl : UserControl
    {
        private System.Timers.Timer _loadingTimer;
        public BannerPaneControl(bool isExplorer = false)
        {
            _isExplorer = isExplorer;
            InitializeComponent();

            // Interval in milliseconds is 10 s for an explorer pane and 3 s otherwise; the timer
            // stays idle until Load starts it.
            _loadingTimer = new System.Timers.Timer(_isExplorer ? 10000 : 3000);
            _loadingTimer.Elapsed += OnTimedEvent;
        }

        public bool IsCtrlLoading
        {
            get => _IsCtrlLoading;
            set => _IsCtrlLoading = value;
        }

        private bool _IsCtrlLoading = true;

        /// <summary>
        /// Height that both resize handlers force, overriding the designer's 47.
        /// </summary>
        private int _height = 96;

        private int _width;
        private readonly bool _isExplorer;
        private bool _done;

        [DllImport("User32.dll")]
        static public extern int ShowWindow(nint hWnd, int cmdShow);

        /// <summary>
        /// Runs on a thread-pool thread; stopping here makes the auto-resetting timer fire once per
        /// Load.
        /// </summary>
        public void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            _IsCtrlLoading = false;
            _loadingTimer.Stop();
        }

        private void BannerPaneControl_Load(object sender, EventArgs e)
        {
            _IsCtrlLoading = true;
            _loadingTimer.Enabled = true;
            _loadingTimer.Start();
        }

        private void BannerPaneControl_Resize(object sender, EventArgs e)
        {
            var ctrl = (Control)sender;
            ctrl.Height = _height;

            _width = ctrl.Width;

            ctrl.Size = new Size(_width, _height);
        }

        private void BannerPaneControl_SizeChanged(object sender, EventArgs e)
        {
            var ctrl = (Control)sender;

            ctrl.Height = _height;

            ctrl.Size = new Size(_width, _height);

            ctrl.Size = new Size(ctrl.Width, _height);
        }

    }
}
