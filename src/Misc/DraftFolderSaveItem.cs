/*
 * Holds the identifiers recorded for a mail item saved to a drafts folder: the folder's entry ID,
 * the item's entry ID, a value exposed as Id, and the creation time. All are fixed at construction
 * and can only be read through getters.
 */
using System;

using Microsoft.Office.Interop.Outlook;
using log4net;

using Exception = System.Exception;

namespace OutlookAddIn1.Misc
{
  public class DraftFolderSaveItem
  {
    private readonly String _folderEntryId;
    private readonly String _userPropGuid;
    private readonly String _itemEntryId;
    private readonly DateTime _creationTime;

    public String DraftFolderEntryId
    {
      get { return _folderEntryId; }
    }
    public String Id
    {
      get { return _userPropGuid; }
    }
    public String MailItemEntryId
    {
      get { return _itemEntryId; }
    }
    public DateTime CreationTime
    {
      get { return _creationTime; }
    }

    public DraftFolderSaveItem(string folderEntryId, string itemEntryId, string userPropGuid, DateTime creationTime)
    {
      _folderEntryId = folderEntryId;
      _itemEntryId = itemEntryId;
      _userPropGuid = userPropGuid;
      _creationTime = creationTime;
    }
  }
}
