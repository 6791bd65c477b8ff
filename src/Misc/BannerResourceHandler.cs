/*
 * Switches a banner pane between an encrypted and an unencrypted look by loading embedded JPEG
 * resources into two picture boxes and setting the pane's back color. Each setter first checks
 * InvokeRequired on its target control. When it is called off the UI thread, it passes the work
 * through Invoke to a Write* helper, and that helper finds the banner again through the task
 * pane's Control rather than through the banner argument. So the task pane given to the
 * constructor should host the same banner that callers pass in.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Office.Tools;
using log4net;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;

using Control = System.Windows.Forms.Control;
using System.Diagnostics;

using System.Drawing;
using Color = System.Drawing.Color;

namespace OutlookAddIn1.Misc
{
  public partial class BannerResourceHandler
  {
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private CustomTaskPane _taskPane;

    public BannerResourceHandler(CustomTaskPane taskPane)
    {
      this._taskPane = taskPane;
    }

    /// <summary>
    /// Chooses the encrypted or the unencrypted resource pair and color from encryptedState, and a
    /// null banner changes nothing. Exceptions from the updates are logged and not rethrown, so a
    /// failure partway through can leave the banner half switched.
    /// </summary>
    public void SetBannerState(bool encryptedState, BannerPaneControl banner)
    {
      _log.Info("BannerResourceHandler - Enter SetBannerState.");


      try
      {
        if (banner != null)
        {
          if (encryptedState)
          {
            _log.Info("SetBannerState. _galterexMailboxSelected");
            // pictureBox1 receives the icon image and pictureBox2 the text image; resource names
            // must match the embedded names exactly.
            SetBannerIcon(banner, "OutlookAddIn1.Images.MessageEncrypted_ICON.jpg", "pictureBox1");
            SetBannerIcon(banner, "OutlookAddIn1.Images.MessageEncrypted_Text.jpg", "pictureBox2");
            SetBannerBackgroundColor(banner, Global.EncryptedBackgroundColor);

          }
          else
          {
            _log.Info("SetBannerState. _galterexMailboxSelected is false");
            SetBannerIcon(banner, "OutlookAddIn1.Images.MessageNotEncrypted_ICON.jpg", "pictureBox1");
            SetBannerIcon(banner, "OutlookAddIn1.Images.MessageNotEncrypted_TEXT.jpg", "pictureBox2");
            SetBannerBackgroundColor(banner, Global.UnencryptedBackgroundColor);
          }
        }
      }
      catch (Exception ex)
      {
        // Passing true makes the stack trace read file and line data, so frame 0 is where the
        // exception was thrown; the line number is 0 when no symbol file is available.
        StackTrace st = new StackTrace(ex, true);
        StackFrame frame = st.GetFrame(0);
        int line = frame.GetFileLineNumber();
        MethodBase methodBase = frame.GetMethod();

        _log.ErrorFormat("BannerResourceHandler -  = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}", ex, ex.Message, methodBase, line, ex.StackTrace);
      }
    }

    /// <summary>
    /// Writes the text, foreground and background of the first control named textEncryptionState
    /// found anywhere below the banner, marshalling to the UI thread when needed.
    /// </summary>
    private void SetBannerEncryptionText(BannerPaneControl banner, string txt, Color foreColor, Color backColor)
    {
      _log.Info("Enter SetBannerEncryptionText()");

      if (banner != null)
      {
        var ctrls = banner.Controls.Find("textEncryptionState", true);

        if (ctrls != null)
        {

          TextBox box = ctrls[0] as TextBox;
          if (box.InvokeRequired)
          {
            Action safeWrite = delegate { WriteBannerTextSafe(banner, txt, foreColor, backColor); };
            box.Invoke(safeWrite);
          }
          else
          {
            box.Text = txt;
            box.ForeColor = foreColor;
            box.BackColor = backColor;
          }

        }
      }
    }

    void WriteBannerTextSafe(BannerPaneControl banner, string text, Color foreColor, Color backColor)
    {
      _log.Info("Enter WriteBannerTextSafe()");

      var ctrls = banner.Controls.Find("textEncryptionState", true);
      if (ctrls != null)
      {
        TextBox box = ctrls[0] as TextBox;
        box.Text = text;
        box.ForeColor = foreColor;
        box.BackColor = backColor;
      }
    }

    /// <summary>
    /// Opens the named manifest resource and shows it in the first control named controlName,
    /// searched recursively, which is treated as a PictureBox.
    /// </summary>
    private void SetBannerIcon(BannerPaneControl banner, string resource, string controlName)
    {
      Stream stream;
      _log.Info("Enter SetBannerIcon()");

      if (banner != null)
      {
        var assembly = Assembly.GetExecutingAssembly();
        var ctrls = banner.Controls.Find(controlName, true);
        if (ctrls != null)
        {
          // The stream is left open, because a Bitmap built from a stream keeps reading from it
          // for as long as the bitmap lives.
          stream = assembly.GetManifestResourceStream(resource);
          PictureBox box = ctrls[0] as PictureBox;
          if (box.InvokeRequired)
          {
            Action safeWrite = delegate { WriteSafeImage(stream, controlName); };
            box.Invoke(safeWrite);
          }
          else
          {
            // The new bitmap is assigned before the old one is disposed, so the box never paints a
            // disposed image.
            var oldImage = box.Image;
            box.Image = new Bitmap(stream);
            oldImage?.Dispose();
          }
        }
      }
    }

    /// <summary>
    /// Reached on the UI thread through Invoke from SetBannerIcon; it looks up the picture box
    /// again under the task pane's control, using the stream that was opened on the calling thread.
    /// </summary>
    void WriteSafeImage(Stream stream, string controlName)
    {
      _log.Info("Enter WriteSafeImage()");

      var banner = _taskPane.Control as BannerPaneControl;
      if (banner != null)
      {
        var ctrls = banner.Controls.Find(controlName, true);
        if (ctrls != null)
        {
          PictureBox box = ctrls[0] as PictureBox;
          var oldImage = box.Image;
          box.Image = new Bitmap(stream);
          oldImage?.Dispose();
        }
      }
    }

    /// <summary>
    /// Stretches an embedded image resource over the whole banner as its background image, on the
    /// UI thread when required.
    /// </summary>
    private void SetBannerBackground(BannerPaneControl banner, string resource)
    {
      Stream stream;
      _log.Info("Enter SetBannerBackground()");

      if (banner != null)
      {
        var assembly = Assembly.GetExecutingAssembly();
        stream = assembly.GetManifestResourceStream(resource);
        if (banner.InvokeRequired)
        {
          Action safeWrite = delegate { WriteSafeBackground(stream); };
          banner.Invoke(safeWrite);
        }
        else
        {
          banner.BackgroundImage = new Bitmap(stream);
          banner.BackgroundImageLayout = ImageLayout.Stretch;
        }
      }
    }

    void WriteSafeBackground(Stream stream)
    {
      _log.Info("Enter WriteSafeBackground()");

      var banner = _taskPane.Control as BannerPaneControl;
      if (banner != null)
      {

        banner.BackgroundImage = new Bitmap(stream);
        banner.BackgroundImageLayout = ImageLayout.Stretch;
      }
    }

    /// <summary>
    /// Sets BackColor on the banner directly, or, from another thread, through
    /// WriteSafeBackgroundColor, which applies it to the task pane's banner.
    /// </summary>
    private void SetBannerBackgroundColor(BannerPaneControl banner, Color clr)
    {
      _log.Info("Enter SetBannerBackgroundColor()");

      if (banner != null)
      {
        if (banner.InvokeRequired)
        {
          Action safeWrite = delegate { WriteSafeBackgroundColor(clr); };
          banner.Invoke(safeWrite);
        }
        else
        {
          banner.BackColor = clr;
        }
      }
    }

    void WriteSafeBackgroundColor(Color clr)
    {
      _log.Info("Enter WriteSafeBackgroundColor()");

      var banner = _taskPane.Control as BannerPaneControl;
      if (banner != null)
      {
        banner.BackColor = clr;

      }
    }

  }


}
