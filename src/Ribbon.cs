/*
 * Serves Outlook ribbon XML and answers ribbon callbacks for an encryption toggle in two places:
 * the compose window (galterex_211) and the inline reply (galterex_212). Each callback finds the
 * current mail item, either from the active inspector or from the active inline response. It asks
 * the add-in for that item's wrapper, then derives the image, label and enabled state from the
 * wrapper's EncryptionOn and CanButtonToggle; clicks call ToggleButtonState(true). An OnLoad
 * callback must run first so that the IRibbonUI used for invalidation is stored.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.Office.Tools.Ribbon;
using Newtonsoft.Json.Linq;
using OutlookAddIn1.Properties;
using Microsoft.Office.Interop.Outlook;
using OutlookAddIn1.Misc;
using OutlookAddIn1.Popout;
using log4net;
using System.IO;
using log4net.Appender;
using log4net.Layout;
using log4net.Core;
using log4net.Config;
using System.Reflection;
using Microsoft.Win32;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Office.Core;
using System.Timers;

namespace OutlookAddIn1
{
  [ComVisible(true)]
  public partial class Ribbon : Microsoft.Office.Core.IRibbonExtensibility
  {
    IRibbonUI _ribbon;
    private System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
    private Debouncer debouncer =  new Debouncer();
    /// <summary>
    /// Starts a year in the past, so the first Throttle call always waits the full interval.
    /// </summary>
    private DateTime timerStarted { get; set; } = DateTime.UtcNow.AddYears(-1);
    private System.Timers.Timer _timerNoInspectorWrapper;
    private ThisAddIn _addin;
    
    public Ribbon(ThisAddIn parent)
    {
      _addin = parent;
    }

    /// <summary>
    /// Stops its own timer and invalidates the whole ribbon, so Outlook runs the get callbacks
    /// again for every control.
    /// </summary>
    private void OnGetWrapper(object sender, ElapsedEventArgs e)
    {
      _timerNoInspectorWrapper.Enabled = false;
      Global.RibbonUI.Invalidate();
    }

    #region IRibbonExtensibility Members

    /// <summary>
    /// Returns the embedded ribbon XML for the compose window or the explorer. Any other ribbon ID
    /// gets an empty string, so no custom UI is added there; a name that is not embedded yields
    /// null from GetResourceText.
    /// </summary>
    public string GetCustomUI(string ribbonID)
    {
      if (ribbonID == "Microsoft.Outlook.Mail.Compose")
      {
        return GetResourceText("OutlookAddIn1.compose.xml");
      }

      if (ribbonID == "Microsoft.Outlook.Explorer")
      {
        return GetResourceText("OutlookAddIn1.explorer.xml");
      }

      return String.Empty;
    }

    #endregion

    #region Ribbon Callbacks
    /// <summary>
    /// Both load callbacks store the same field and Global.RibbonUI, so whichever ran last wins;
    /// GetImage and OnGetWrapper depend on it being set.
    /// </summary>
    public void OnLoadExplorer(IRibbonUI ribbonUI)
    {
      _ribbon = ribbonUI;
      Global.RibbonUI = _ribbon;
    }

    public void OnLoadCompose(IRibbonUI ribbonUI)
    {
      _ribbon = ribbonUI;
      Global.RibbonUI = _ribbon;
    }

    public IRibbonUI TheRibbon
    {
      get { return _ribbon; }
    }

    /// <summary>
    /// galterex_211 is the button in the compose window and galterex_212 is the inline reply
    /// button. Each one shows the "off" icon when its wrapper reports encryption off.
    /// </summary>
    public stdole.IPictureDisp GetImage(IRibbonControl control)

    {
      string imgFile = "OutlookAddIn1.bitmaps.icon_encryption_32.ico";
      if (control.Id == "galterex_211")
      {

        MailItem inspectorMI = GetInspectorMailItem();
        var wrapper = Globals.ThisAddIn.GetInspectorWrapper(inspectorMI);
        if (wrapper != null)
        {
          if (!wrapper.EncryptionOn)
          {
            imgFile = "OutlookAddIn1.bitmaps.icon_encryption_off_32.ico";
          }
        }
        else
        {
          // When the compose item has no wrapper yet, the control is invalidated so Outlook asks
          // for its image again, and the off icon is shown in the meantime.
          _ribbon.InvalidateControl(control.Id);
          imgFile = "OutlookAddIn1.bitmaps.icon_encryption_off_32.ico";
          return PictureDispConverter.ToIPictureDisp(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream(imgFile)));

        }
        return PictureDispConverter.ToIPictureDisp(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream(imgFile)));
        
      }
      else if (control.Id == "galterex_212")
      {
        // For the inline reply, a missing wrapper leaves the default on icon instead.
        MailItem inlineMI = GetActiveInlineMailItem();
        var wrapper = Globals.ThisAddIn.GetInlineWrapper(inlineMI);

        if (wrapper != null)
        {
          if (!wrapper.EncryptionOn)
          {
            imgFile = "OutlookAddIn1.bitmaps.icon_encryption_off_32.ico";
          }
        }
        return PictureDispConverter.ToIPictureDisp(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream(imgFile)));
      }
      
      return PictureDispConverter.ToIPictureDisp(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream(imgFile)));
    }

    /// <summary>
    /// Uses the same wrapper lookup as GetImage. A compose button without a wrapper shows the on
    /// text, while an inline button without a wrapper, or any other control, gets an empty string.
    /// </summary>
    public string GetText(IRibbonControl control)
    {
      if (control.Id == "galterex_211")
      {
        
        string text = Global.EncryptionOnButtonText;
        MailItem inspectorMI = GetInspectorMailItem();
        var wrapper = Globals.ThisAddIn.GetInspectorWrapper(inspectorMI);
        if (wrapper != null)
        {
          if (!wrapper.EncryptionOn)
          {
            text = Global.EncryptionOffButtonText;
          }
        }
        return text;
      }
      else if (control.Id == "galterex_212")
      {
        MailItem inlineMI = GetActiveInlineMailItem();
        var wrapper = Globals.ThisAddIn.GetInlineWrapper(inlineMI);
        if (wrapper != null)
        {
          string text = Global.EncryptionOnButtonText;
          if (!wrapper.EncryptionOn)
          {
            text = Global.EncryptionOffButtonText;
          }
          return text;
        }
      }
      return String.Empty;
    }

    public bool GetVisible(IRibbonControl control)
    {
      return true;
    }
    /// <summary>
    /// Enabled only when a wrapper exists for the current item and its CanButtonToggle returns
    /// true; any other control ID is disabled.
    /// </summary>
    public bool GetEnabled(IRibbonControl control)
    {
      if (control.Id == "galterex_211")
      {
        
        MailItem inspectorMI = GetInspectorMailItem();
        var wrapper = Globals.ThisAddIn.GetInspectorWrapper(inspectorMI);
        if (wrapper != null)
        {
          
          if (wrapper.CanButtonToggle())
          {
            return true;
          }
        }
      }
      else if (control.Id == "galterex_212")
      {
        MailItem inlineMI = GetActiveInlineMailItem();
        var wrapper = Globals.ThisAddIn.GetInlineWrapper(inlineMI);
        if(wrapper != null)
        {
          if (wrapper.CanButtonToggle())
          {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// The compose path looks up the wrapper directly in InspectorWrappers by the active inspector.
    /// The inline path first requires the first selected explorer item to be a mail item before it
    /// resolves the inline wrapper.
    /// </summary>
    public void ButtonClicked(IRibbonControl control)
    {
      if (control.Id == "galterex_211")
      {
        Inspector inspector = Globals.ThisAddIn.Application.ActiveInspector();
        if (inspector != null && Globals.ThisAddIn.InspectorWrappers.TryGetValue(inspector, out InspectorWrapper inspectorWrapper))
        {
          inspectorWrapper.ToggleButtonState(true);
          return;
        }
      }
      else if (control.Id == "galterex_212")
      {
        Explorer explorer = Globals.ThisAddIn.Application.ActiveExplorer();
        if (explorer != null && explorer.Selection[1] is MailItem)
        {
          MailItem inlineMI = GetActiveInlineMailItem();
          var wrapper = Globals.ThisAddIn.GetInlineWrapper(inlineMI);

          if (wrapper != null)
          {
            wrapper.ToggleButtonState(true);
          }
        }
      }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Returns the explorer's current inline response when it is a mail item, or null when there is
    /// no explorer, no inline response, or a different item type.
    /// </summary>
    public MailItem GetActiveInlineMailItem()
    {
      Explorer explorer = Globals.ThisAddIn.Application.ActiveExplorer();
      if (explorer != null)
      {
        
        if (explorer.ActiveInlineResponse != null)
        {
          if (explorer.ActiveInlineResponse is MailItem mailItem)
          {
            return mailItem;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Searches InlineWrappers in order, skipping null entries, and returns the first one whose
    /// EntryId equals entryId by string equality, or null.
    /// </summary>
    public InlineWrapper GetInlineWrapper(string entryId)
    {
      // Compare the current inline's entryid with each open inline wrapper
      foreach (InlineWrapper wrapper in Globals.ThisAddIn.InlineWrappers)
      {
        if (wrapper != null)
        {
          if (entryId == wrapper.EntryId)
          {
            return wrapper;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Returns the first item of the explorer selection (Outlook selections are 1-based) through a
    /// dynamic conversion to MailItem, or null when there is no explorer or the selection is empty.
    /// </summary>
    private MailItem GetInlineMailItem()
    {
      Explorer explorer = Globals.ThisAddIn.Application.ActiveExplorer();
      if (explorer != null)
      {
        Selection selection = explorer.Selection;
        if (selection != null && selection.Count > 0)
        {
          dynamic selectedItem = selection[1];
          return selectedItem;
        }
        Marshal.ReleaseComObject(explorer);
      }
      return null;
    }

    /// <summary>
    /// Returns the active inspector's current item when it implements _MailItem, or null otherwise.
    /// </summary>
    private MailItem GetInspectorMailItem()
    {
      Inspector inspector = Globals.ThisAddIn.Application.ActiveInspector();
      if (inspector != null)
      {
        object currentItem = inspector.CurrentItem;
        if (currentItem is _MailItem)
        {
          dynamic mailItem = currentItem;
          return mailItem;
        }
      }
      return null;
    }

    /// <summary>
    /// Each call cancels the task scheduled by the previous call and schedules action(param) after
    /// the interval, so from a quick burst only the last call's action runs. If the previous call
    /// was recent, the wait is shortened by the time already passed: an interval of 500 with a
    /// previous call 200 ms ago gives a 300 ms delay. The action runs on a thread-pool thread.
    /// </summary>
    public void Throttle(int interval, Action<object> action, object param = null)
    {
      // Cancelling the earlier token ends its Task.Delay with a cancellation, so that action is
      // never invoked.
      cts.Cancel();
      cts = new System.Threading.CancellationTokenSource();
      var token = cts.Token;

      DateTime now = DateTime.UtcNow;

      // If the second event arrived before the interval elapsed since the first:
      if (now.Subtract(timerStarted).TotalMilliseconds < interval)
      {
        // Shorter the event delay by the amount of time
        // it's already waited before processing last event:
        interval -= (int)now.Subtract(timerStarted).TotalMilliseconds;
      }

      // Delay the processing so after multiple events, only one (last) event will get handled:
      System.Threading.Tasks.Task.Run(async () =>
      {
        await System.Threading.Tasks.Task.Delay(interval, token);
        action.Invoke(param);
      });

      // Save for the next event:
      timerStarted = now;
    }

    /// <summary>
    /// Finds the manifest resource whose name matches, ignoring case, and reads all of it as text;
    /// returns null when no name matches.
    /// </summary>
    private static string GetResourceText(string resourceName)
    {
      Assembly asm = Assembly.GetExecutingAssembly();
      string[] resourceNames = asm.GetManifestResourceNames();
      for (int i = 0; i < resourceNames.Length; ++i)
      {
        if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
        {
          using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
          {
            if (resourceReader != null)
            {
              return resourceReader.ReadToEnd();
            }
          }
        }
      }
      return null;
    }

    #endregion
  }
}
