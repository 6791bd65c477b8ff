/*
 * Plain settable record of an account's ID, display and account names, address and an encrypted
 * flag.
 */
using System;

namespace OutlookAddIn1
{
    public class AcctTmp
    {
       public UInt32 AccountId { get; set; }
       public string UserDisplayName { get; set; }
       public string AccountName { get; set; }
       public string EmailAddress { get; set; }
       public bool Encrypted { get; set; }
    }
}
