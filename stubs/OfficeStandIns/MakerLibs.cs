// Stand-ins for the maker's native COM libraries, which can't be had here: OutlookAccountLib
// (reads an account's MAPI properties) and OfficeCustomWindowLib (the non-member warning window
// drawn over an Outlook window, and the x-header helper). Plain working replacements.
using System.Collections.Concurrent;
using Microsoft.Office.Interop.Outlook;

namespace OutlookAccountLib
{
    public class MapiInfo
    {
        public uint GetAccountId(object account) => ((Account)account).Id;
        public string GetAccountAddress(object account) => ((Account)account).SmtpAddress;
        public string GetAccountName(object account) => ((Account)account).SmtpAddress;
        public string GetAccountDisplayName(object account) => ((Account)account).DisplayName;
        public uint GetPort(object account) => ((Account)account).Port;
    }
}

namespace OfficeCustomWindowLib
{
    /// <summary>
    /// The warning window over an explorer or inspector. Keeps, per window, whether it is shown,
    /// its text and the count last set.
    /// </summary>
    public class WinInterface
    {
        private class WindowState
        {
            public bool Shown;
            public string Text = "";
            public long Count;
        }

        // The windows are on the screen, not in one instance: every instance sees the same ones.
        private static readonly ConcurrentDictionary<object, WindowState> _windows = new ConcurrentDictionary<object, WindowState>();

        private WindowState For(object window) => _windows.GetOrAdd(window, w => new WindowState());

        public void ShowNonMemberWindow(bool isExplorer, object window, int handle) => For(window).Shown = true;
        public void HideNonMemberWindow(bool isExplorer, object window, int handle) => For(window).Shown = false;

        public void SetMemberText(bool isExplorer, object window, int handle, string text, long count)
        {
            var state = For(window);
            lock (state)
            {
                state.Text = text;
                state.Count = count;
            }
        }

        public long GetNonMemberCount(bool isExplorer, object window, int handle) => For(window).Count;

        public bool IsNonMemberWindowShown(object window) => For(window).Shown;
        public string GetMemberText(object window) => For(window).Text;
    }

    /// <summary>Keeps the add-in's x-header on a mail item, through its PropertyAccessor.</summary>
    public class MapiHelper
    {
        private const string Header = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/GalterexId";

        public string GetHeader(MailItem item)
        {
            try
            {
                return item.PropertyAccessor.GetProperty(Header)?.ToString() ?? "";
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return "";
            }
        }

        public void SetHeader(MailItem item, string id) => item.PropertyAccessor.SetProperty(Header, id);
        public void RemoveHeader(MailItem item) => item.PropertyAccessor.DeleteProperty(Header);
    }
}

/// <summary>
/// Binds ahead of System.Runtime.InteropServices.Marshal in the add-in's files: real COM objects go
/// on to it; the stand-in's plain objects hold no COM reference, so there is nothing to release.
/// </summary>
public static class Marshal
{
    public static int ReleaseComObject(object o) =>
        o != null && System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;
}
