/*
 * Holds one mail account's details as plain settable properties: a numeric ID, an Exchange flag,
 * display and account names, three addresses, a port and a delivery store ID.
 */
namespace OutlookAddIn1
{
    sealed class Account
    {
        public uint AccountId { get; set; }
        public bool isExchange { get; set; }
        public string UserDisplayName { get; set; }
        public string AccountName { get; set; }
        public string EmailAddress { get; set; }
        public string AliasEmailAddress { get; set; }
        public string SmtpEmailAddress { get; set; }
        public uint Port { get; set; }

        public string FolderDeliveryEntryID { get; set; }
    }
}
