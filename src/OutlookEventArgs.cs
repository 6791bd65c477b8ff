/*
 * Event data that carries one Outlook MailItem, which outside code can read but not replace.
 */
using System;

namespace OutlookAddIn1
{
    public partial class OutlookEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the given item as passed, with no null check.
        /// </summary>
        public OutlookEventArgs(Microsoft.Office.Interop.Outlook.MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public Microsoft.Office.Interop.Outlook.MailItem MailItem { get; private set; }
    }
}
