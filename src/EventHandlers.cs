/*
 * Carries a string id in an event argument type, and keeps for the handler class a reference to
 * the add-in object passed at construction; OnHandler1 accepts that argument but has an empty
 * body.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using OutlookAddIn1.Misc;
using Exception = System.Exception;
using Attachment = Microsoft.Office.Interop.Outlook.Attachment;
using Recipients = Microsoft.Office.Interop.Outlook.Recipients;

namespace OutlookAddIn1
{
  public partial class OutlookEventArgs : EventArgs
  {
    public string _id;
  }

  public partial class EventHandlers
  {
    public const string _id = "Class A";
    private ThisAddIn _parent;
    public void OnHandler1(object sender, OutlookEventArgs e)
    {
    }

    public EventHandlers(ThisAddIn parent)
    {
      _parent = parent;
    }
  }
}
