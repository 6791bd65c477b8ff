/*
 * Holds three settable add-in options, each starting at its default when an instance is created.
 */
using System.Text.Json.Serialization;

namespace OutlookAddIn1
{
    public class OutlookAddinConfig
    {
        public bool AutoEncrypt { get; set; } = false;
        /// <summary>
        /// The port is kept as text, not as a number.
        /// </summary>
        public string CommunicationPort { get; set; } = "4002";
        public bool CleanLogFiles { get; set; } = true;
        
    }
}
