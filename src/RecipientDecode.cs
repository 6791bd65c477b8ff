using System;
using System.Diagnostics;
using System.Collections.Generic;
using OutlookAddIn1.Misc;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using System.Reflection;

namespace OutlookAddIn1
{
    /// <summary>
    /// This class extracts the SMTP from the recipient object.
    /// </summary>
    internal class RecipientDecode
    {
        /// <summary>
        /// An instance of the fastlogger used for Outlook event logging.
        /// </summary>
        private FastLogger _logger = new FastLogger();

        /// <summary>
        /// The default RecipientDecode class constructor.
        /// </summary>
        public RecipientDecode()
        {

        }

        /// <summary>
        /// This method converts a Outlook recipient into an SMTP email
        /// string. It handles User and Distribution List recipients.
        /// </summary>
        /// <param name="recips"></param>
        /// <param name="lst"></param>
        public void GetRecipients(Outlook.Recipients recips, ref List<string> lst)
        {

            // Get Recips
            if (recips == null)
            {
                return;
            }

            // Outlook collections are 1-based, so the index runs from 1 to Count inclusive.
            for (int i = 1; i <= recips.Count; i++)
            {
                Outlook.Recipient re = recips[i];
                if (re != null)
                {
                    // AutoResponse is only logged and adds nothing to the list.
                    var s = re.AutoResponse;
                    if (!string.IsNullOrEmpty(s))
                    {
                        _logger.Log.InfoFormat($"Found auto response. Dumping message = {s}");
                    }
                    Outlook.AddressEntry ae = re.AddressEntry;
                    if (ae != null)
                    {
                        Outlook.OlDisplayType dt;
                        try
                        {
                             dt = ae.DisplayType;
                        }
                        catch (Exception ex)
                        {
                            // Frame 0 is where the exception was thrown. GetFileLineNumber returns
                            // 0 when no debug symbols are present.
                            var st = new StackTrace(ex, true);
                            var frame = st.GetFrame(0);
                            var line = frame.GetFileLineNumber();
                            var method = frame.GetMethod();
                            _logger.Log.ErrorFormat($"GetRecipients error = {ex}  Error message = {ex.Message}" +
                                   $" Method = {method} Line Number = {line}" +
                                   $"  Stack = {ex.StackTrace}");
                            
                            // A recipient whose DisplayType cannot be read is skipped and
                            // contributes no address.
                            Marshal.ReleaseComObject(ae);
                            Marshal.ReleaseComObject(re);
                            continue;
                        }
                        // Any other display type adds addresses only when it is an Outlook or
                        // Exchange distribution list; other kinds add nothing.
                        if (dt == Outlook.OlDisplayType.olUser)
                        {
                            GetUserAddress(ae, ref lst);
                        }
                        else
                        {
                            // Distribution list. Are we looking at an exchange
                            // account? Or something else? If Local addition we need
                            // to call AddressEntry.Members, if not then call to see if
                            // it is a Exchange account. if we get null from Exchange
                            // then call Address.Members again.
                            if (ae.AddressEntryUserType == Outlook.OlAddressEntryUserType.olOutlookDistributionListAddressEntry)
                            {
                                Outlook.AddressEntries mbrs = ae.Members;
                                if (mbrs != null)
                                {
                                    GetDistributionListAddresses(mbrs, ref lst);
                                    // Each member was released inside
                                    // GetDistributionListAddresses, so only the collection is
                                    // released here.
                                    Marshal.ReleaseComObject(mbrs);
                                }
                            }
                            else if (ae.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
                            {
                                // A null result means no Exchange list object is available, so the
                                // code falls back to ae.Members below.
                                Outlook.ExchangeDistributionList dl = ae.GetExchangeDistributionList();
                                if (dl != null)
                                {
                                    Outlook.AddressEntries mbrs = dl.GetExchangeDistributionListMembers();
                                    if (mbrs != null)
                                    {
                                        GetDistributionListAddresses(mbrs, ref lst);
                                        Marshal.ReleaseComObject(mbrs);
                                    }
                                    Marshal.ReleaseComObject(dl);
                                }
                                else
                                {
                                    Outlook.AddressEntries mbrs = ae.Members;
                                    if (mbrs != null)
                                    {
                                        GetDistributionListAddresses(mbrs, ref lst);
                                        Marshal.ReleaseComObject(mbrs);
                                    }
                                }
                            }
                        }

                        Marshal.ReleaseComObject(ae);
                    }
                    Marshal.ReleaseComObject(re);
                }
            }
        }

        /// <summary>
        /// Handles the case where the email was
        /// sent to a CORP domain distribution gorup.
        /// </summary>
        /// <param name="members"></param>
        /// <param name="lst"></param>
        private void GetDistributionListAddresses(Outlook.AddressEntries members, ref List<string> lst)
        {
            if (members == null)
            {
                return;
            }

            for (int i = 1; i <= members.Count; i++)
            {
                // Members go straight to GetUserAddress, so a nested list is not expanded; it
                // contributes only its own address.
                Outlook.AddressEntry me = members[i];
                if (me != null)
                {
                    GetUserAddress(me, ref lst);
                    Marshal.ReleaseComObject(me);
                }
            }
        }

        /// <summary>
        /// Finish the handling of the DL case where we get the SMP from
        /// the Outlook recipient.
        /// </summary>
        /// <param name="addrEntry"></param>
        /// <param name="lst"></param>
        private void GetUserAddress(Outlook.AddressEntry addrEntry, ref List<string> lst)
        {
            string smtp = string.Empty;
            if (addrEntry == null)
            {
                return;
            }

            // Exchange users give their primary SMTP address. Every other entry falls back to
            // Address, taken as is whatever its address type.
            Outlook.ExchangeUser eu = addrEntry.GetExchangeUser();
            if (eu != null)
            {
               smtp = eu.PrimarySmtpAddress;
               Marshal.ReleaseComObject(eu);
            }
            else
            {
               smtp = addrEntry.Address;
            }

            // Empty addresses are dropped. Nothing is de-duplicated, so a recipient listed
            // directly and through a list appears twice.
            if(!string.IsNullOrEmpty(smtp))
            {
                lst.Add(smtp);
            }
        }
    }
}
