/*
 * Keeps the custom task pane that carries the encryption banner in a mail read window correctly
 * sized and visible. SetPaneMode pushes the current _encryptionOn value to the banner through the
 * banner handler. The size handler rescales the pane height for the primary screen's DPI. The
 * visibility handler reopens the pane shortly after it is hidden, by arming a timer whose elapsed
 * handler sets it visible again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Forms;

using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using Microsoft.Win32;

using Control = System.Windows.Forms.Control;
using Exception = System.Exception;
using log4net;

using OutlookAddIn1.Misc;
using Recipients = Microsoft.Office.Interop.Outlook.Recipients;

namespace OutlookAddIn1.Popout
{
  public partial class ReadInspectorWrapper
  {
    public Inspector _window;
 
    private OutlookAddIn1.Misc.BannerResourceHandler _bannerHandler;
    private bool _encryptionOn;
    private readonly MailItem _item;
    private bool _autoEnabled;
    private string _startingAccount;
    private RecipientDecode _recipDecode;
    private int _inspectorWindowHandle;
    private FastLogger _logger;
    private System.Timers.Timer _timerTaskPaneCloseReset;
    private int _taskPaneHeight;
    private CustomTaskPane _taskPane;

    public event EventHandler Close;

    #region "Pane Mode"

    public void SetPaneMode()
    {
      if (this._taskPane != null)
      {

        BannerPaneControl banner = this._taskPane.Control as BannerPaneControl;

        if (banner != null)
        {
          _bannerHandler.SetBannerState(_encryptionOn, banner);
        }

      }
    }
    #endregion
    #region "Form Events"

    /// <summary>
    /// Converts Global.PaneHeight from device-independent units to pixels. For example, a primary
    /// screen 1440 pixels high, reported as 960 units, gives a scaling of 1.5, so a pane height of
    /// 40 becomes 60. Height is written only when that pixel value differs from the last value
    /// applied.
    /// </summary>
    private void Control_SizeChanged(object sender, EventArgs e)
    {
      _logger.Log.Info("Read Inspct: Enter Control_SizeChanged.");
      if (_taskPane != null)
      {
        System.Windows.Forms.Screen myScreen = System.Windows.Forms.Screen.PrimaryScreen;
        double screenScaling = myScreen.Bounds.Height / System.Windows.SystemParameters.PrimaryScreenHeight;
        int paneHeightPx = (int)(Global.PaneHeight*screenScaling );
        if (_taskPaneHeight != paneHeightPx)
        {
          _logger.Log.InfoFormat("Read Inspct: Setting new height. height = {0}", paneHeightPx);
          _taskPaneHeight = paneHeightPx;
          _taskPane.Height = _taskPaneHeight;
        }
      }
    }
    private void taskPane_VisibleChanged(object sender, EventArgs e)
    {
      if (_taskPane != null)
      {
        if (this._taskPane.Visible == false)
        {
          // With a 1 ms interval, OnTimedEvent fires almost at once, so closing the pane only
          // hides it briefly.
          _timerTaskPaneCloseReset.Enabled = true;
          _timerTaskPaneCloseReset.Interval = 1;
        }
      }
    }

    private void OnTimedEvent(object sender, ElapsedEventArgs e)
    {
      try
      {
        if (_taskPane != null)
          _taskPane.Visible = true;

        // Disabling the timer after showing the pane keeps it from firing again until the pane is
        // next hidden.
        _timerTaskPaneCloseReset.Enabled = false;
      }
      catch (Exception ex)
      {
        StackTrace st = new StackTrace(ex, true);
        StackFrame frame = st.GetFrame(0);
        int line = frame.GetFileLineNumber();
        MethodBase methodBase = frame.GetMethod();

        _logger.Log.ErrorFormat("ReadInspectorWrapper = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", ex, ex.Message, methodBase, line, ex.StackTrace);
      }
    }
    #endregion "Form Events"
  }
}
