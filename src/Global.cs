/*
 * Shared static state and helpers for the add-in: property constants, banner texts, colours and
 * images, configuration flags and ports, and a string-keyed table of encrypted and unencrypted
 * account pairs. The banner helpers find named child controls inside a BannerPaneControl and
 * update them. They marshal the write to the control's thread when called from another thread, and
 * dispose each replaced image after the new one is set. RemoveAlias strips a plus-tag from an
 * address. The two Outlook helpers read an item's internet message ID and the entry ID of the
 * first selected item, releasing the COM objects they obtain.
 */
using log4net.Config;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using OutlookAddIn1.Misc;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;

namespace OutlookAddIn1
{
    static class Global
    {
        #region REGION CONSTANTS

        public const UInt32 PROP_ACCT_NAME = 0x0002001F;
        public const UInt32 PROP_ACCT_USER_DISPLAY_NAME = 0x000B001F;
        public const UInt32 PROP_ACCT_USER_EMAIL_ADDRESS = 0x000C001F;
        public const UInt32 PROP_ACCT_TYPE = 0x000C001F;
        public const UInt32 PROP_ACCT_POP3_PORT = 0x01040003;
        public const UInt32 PROP_ACCT_POP3_SERVER = 0x0100001F;
        public const UInt32 PROP_ACCT_ID = 0x00010003;
        public const string UNIQUE_PROP_VALUE = @"http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/GalterexId";
        public const string replyPrefix = @"re:";
        public const string forwardPrefix = @"fwd:";
        public const string DELETE_ME_PROP_VALUE = @"deleteme";

        #endregion
        #region REGION PROPERTIES

        /// <summary>
        /// Can be set only from inside the assembly but read from anywhere.
        /// </summary>
        static public Microsoft.Office.Core.IRibbonUI RibbonUI { get; internal set; }

        /// <summary>
        /// Held as a string, unlike _configuredPort, which is numeric.
        /// </summary>
        static public string DaemonPort { get; set; } = "4002";

        static public bool AddinQuit { get; set; } = false;

        /// <summary>
        /// This property starts false, while the separate _autoEnabled field below starts true;
        /// they are independent storage.
        /// </summary>
        static public bool AutoEnabled { get; set; } = false;

        static public long NonMemberTimerDuration { get; } = 400;

        static public long RecipCheckTimerDuration { get; } = 100;


        #endregion
        #region REGION ATTRIBUTES

        public static bool _autoEnabled = true;
        public static OfficeCustomWindowLib.WinInterface _customWindow = null;
        public static OfficeCustomWindowLib.MapiHelper _mapi = null;
        public static Keywords _keywords = new Keywords();

        #endregion
        #region REGION CONFIGURATION STRINGS

        /// <summary>
        /// Color.FromArgb with three arguments yields a fully opaque colour.
        /// </summary>
        private static readonly String _EncryptedText = "ENCRYPTED MESSAGE";
        private static readonly Color _EncryptedBackgroundColor = Color.FromArgb(7, 15, 56);

        public static string EncryptionOnButtonText { get { return _EncryptionIsOnButtonText; } }

        private static readonly String _EncryptionIsOnButtonText = "Turn Off Encryption";

        private static readonly String _UnencryptedText = "MESSAGE NOT ENCRYPTED";
        private static readonly Color _UnencryptedBackgroundColor = Color.FromArgb(166, 163, 163);

        public static string EncryptionOffButtonText { get { return _EncryptionIsOffButtonText; } }
        private static readonly String _EncryptionIsOffButtonText = "Turn On Encryption";

        private static readonly int _PaneHeight = 82;

        #endregion
        #region REGION CONFIGURATION ACCESSORS

        public static int PaneHeight { get { return _PaneHeight; } }
        

        public static String EncryptedText { get { return _EncryptedText; } }

        public static String UnencryptedText { get { return _UnencryptedText; } }
        

        /// <summary>
        /// Returns the same colour as UnencryptedBackgroundColor.
        /// </summary>
        public static System.Drawing.Color UnencryptedTextBackgroundColorRgb { get { return _UnencryptedBackgroundColor; } }

        public static System.Drawing.Color EncryptedBackgroundColor { get { return _EncryptedBackgroundColor; } }

        public static System.Drawing.Color UnencryptedBackgroundColor { get { return _UnencryptedBackgroundColor; } }
        

        /// <summary>
        /// Each read opens the embedded resource stream and builds a new Bitmap, so every call
        /// returns a separate image that the caller owns.
        /// </summary>
        public static System.Drawing.Bitmap EncryptedBannerImage { get { return new System.Drawing.Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("GalterexBannerPoc.Resources.icon_galterex_key_32.bmp")); } }

        public static System.Drawing.Bitmap UnencryptedBannerImage { get { return new System.Drawing.Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("GalterexBannerPoc.Resources.icon_galterex_key_off.bmp")); } }

        /// <summary>
        /// String-keyed table whose values are Accounts pairs, each holding an encrypted and an
        /// unencrypted Outlook account.
        /// </summary>
        public static Dictionary<string, Accounts> _gAccounts = new Dictionary<string, Accounts>();

        /// <summary>
        /// Set the banner text in the bannerpane control.
        /// </summary>
        public static void SetBannerEncryptionText(BannerPaneControl banner, String txt, Color foreColor, Color backColor)
        {
            // Controls.Find with true searches all nested child controls for the named TextBox.
            // When the caller is not on the control's thread, Invoke runs the write there and
            // blocks until it finishes; otherwise the properties are set directly.
            if (banner != null)
            {
                var ctrl = banner.Controls.Find("textEncryptionState", true);
                if (ctrl != null)
                {
                    var txt_ctrl = ctrl[0] as TextBox;
                    if (txt_ctrl.InvokeRequired)
                    {
                        // Marshalled to the control's thread, which sets the text and colours.
                        System.Action safeWrite = delegate { WriteBannerTextSafe(banner, txt, foreColor, backColor); };
                        txt_ctrl.Invoke(safeWrite);
                    }
                    else
                    {
                        txt_ctrl.Text = txt;
                        txt_ctrl.ForeColor = foreColor;
                        txt_ctrl.BackColor = backColor;
                    }

                }
            }
        }

        /// <summary>
        /// Writes with no thread check, so it must run on the control's thread, which
        /// SetBannerEncryptionText arranges through Invoke.
        /// </summary>
        public static void WriteBannerTextSafe(BannerPaneControl banner, String text, Color foreColor, Color backColor)
        {
            var ctrl = banner.Controls.Find("textEncryptionState", true);
            if (ctrl != null)
            {
                var txt_ctrl = ctrl[0] as TextBox;

                txt_ctrl.Text = text;
                txt_ctrl.ForeColor = foreColor;
                txt_ctrl.BackColor = backColor;
            }

        }

        public static void SetBannerBackground(BannerPaneControl banner, string resource)
        {
            if (banner != null)
            {
                // Loads the named embedded resource. The new image is assigned before the old one
                // is disposed, so the control never holds a disposed image. Stretch scales the
                // image to fill the banner.
                System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                // The previous image is disposed once the new one is set.
                var oldImage = banner.BackgroundImage;
                banner.BackgroundImage = new System.Drawing.Bitmap(stream);
                oldImage?.Dispose();
                banner.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            }
        }


        public static void SetBannerIcon(BannerPaneControl banner, String resource)
        {
            if (banner != null)
            {
                System.Reflection.Assembly _assm = System.Reflection.Assembly.GetExecutingAssembly();

                // Finds the PictureBox named pictureBox1 anywhere under the banner, swaps in the
                // resource image and disposes the previous image only after the swap.
                var ctrl = banner.Controls.Find("pictureBox1", true);
                if (ctrl != null)
                {
                    System.IO.Stream _stream = _assm.GetManifestResourceStream(resource);

                    var oldImage = (ctrl[0] as PictureBox).Image;
                    (ctrl[0] as PictureBox).Image = new System.Drawing.Bitmap(_stream);
                    oldImage?.Dispose();
                }
            }
        }
        #endregion
        #region REGION MANAGERS
        /// <summary>
        /// AcctMgr compares this against each account's port to decide whether a matching account
        /// is present.
        /// </summary>
        public static UInt32 _configuredPort = 4000;
        #endregion

        #region REGION UTILITY


        /// <summary>
        /// The regex matches greedily from the first '+' that has an '@' after it, up to the last
        /// '@'. For a local part a+b the match is +b, the result keeps a followed by the @ and
        /// domain, and the method returns true. Without such a '+', accountAddress receives the
        /// input unchanged and the result is false.
        /// </summary>
        public static Boolean RemoveAlias(String address, ref String accountAddress)
        {
            // Search for the "+"
            var _regex = new Regex(@"(\+.*)(?=\@)");
            MatchCollection col = _regex.Matches(address);

            if (col.Count > 0)
            {
                string aliaspart = col[0].Value;
                // The match starts at that first '+', so IndexOf finds the same position, and the
                // two substrings splice the address back together around the removed part.
                int index = address.IndexOf(aliaspart);
                if (index != -1)
                {
                    accountAddress = address.Substring(0, index);
                    accountAddress += address.Substring(index + aliaspart.Length);
                }

                return true;
            }
            accountAddress = address;
            return false;
        }

        /// <summary>
        /// Returns the empty string for a null item or when reading the property throws a
        /// COMException. The PropertyAccessor is released in finally, so it is released on both
        /// paths.
        /// </summary>
        public static String FindInternetMessageId(Microsoft.Office.Interop.Outlook.MailItem mi)
        {
            string inetMsgId = String.Empty;
            if (mi != null)
            {
                var _prop = mi.PropertyAccessor;
                try
                {
                    // Reads the internet message ID; an unsent item has none, and the empty string
                    // is returned.
                    inetMsgId = _prop.GetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x1035001F").ToString();
                }
                catch (COMException)
                {
                }
                finally
                {
                    Marshal.ReleaseComObject(_prop);
                }
            }
            return inetMsgId;
        }

        public static string GetInlineIdentifier(Outlook.Application app)
        {
            /*
             * NOTE:  Inline replies use the same entryid as the original email
             */
            if (app != null)
            {
                // Returns the empty string when app is null, there is no active explorer or
                // nothing is selected.
                Outlook.Explorer _explorer = app.ActiveExplorer();
                if (_explorer != null)
                {
                    var obj = _explorer.Selection;
                    string entryId = String.Empty;
                    if (obj != null)
                    {
                        // Takes the first selected item's entry ID, then releases the item, the
                        // selection and the explorer.
                        if (obj.Count > 0)
                        {
                            // Selection is indexed from 1, so obj[1] is the first selected item.
                            var item = obj[1];
                            entryId = item.EntryID;
                            Marshal.ReleaseComObject(item);
                        }
                        Marshal.ReleaseComObject(obj);
                    }
                    Marshal.ReleaseComObject(_explorer);
                    return entryId;

                }
            }
            return String.Empty;
        }
        #endregion
    }

}
