using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OutlookAddIn1.Misc
{
    public class KeywordJson
    {
        public string[] keywords { get; set; }
    }

    /// <summary>
    /// Loads upper-cased keywords from a JSON file under CommonApplicationData. Any load failure
    /// turns keyword checks off.
    /// </summary>
    public class Keywords
    {
        private KeywordJson _keywordJson;
        private bool _keywordFailure;
        private FastLogger _logger = new FastLogger();

        public Keywords()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GalteRex\\GalteRexNewOutlookAddin\\outlook-keywords-settings.json");
            try
            {
                var backingStore = File.ReadAllText(path);
                _keywordJson = JsonSerializer.Deserialize<KeywordJson>(backingStore);
                if (_keywordJson != null)
                {
                    // Keywords are upper-cased, and so is the subject they are matched against. A
                    // JSON file without a keywords array gives null here, ConvertAll throws, and
                    // the catch marks a failure.
                    _keywordJson.keywords = Array.ConvertAll(_keywordJson.keywords, d => d.ToUpper());
                }
            }
            catch (Exception e)
            {
                _keywordFailure = true;
                var st = new StackTrace(e, true);
                var frame = st.GetFrame(0);
                var line = frame.GetFileLineNumber();
                var method = frame.GetMethod();

                _logger.Log.ErrorFormat(
                   "Keywords construction = {0}  Error message = {1} Method = {2} Line Number = {3}  Stack = {4}",
                    e, e.Message, method, line, e.StackTrace);
            }
        }

        /// <summary>
        /// Returns false when the settings could not be loaded. A null subject throws.
        /// </summary>
        public bool KeywordHit(string subject)
        {
            if (_keywordJson == null || _keywordFailure)
            {
                return false;
            }
            if (Match(_keywordJson.keywords, subject))
            {
                return true;
            }

            return false;
        }

        bool Match(string[] arr, string stringtocheck)
        {
            foreach (var pattern in arr)
            {
                // Escape makes each keyword a literal. The \b on both sides requires whole-word
                // matches, so "PAY" does not match "PAYMENT". A keyword that starts or ends with a
                // non-word character needs a word character next to it to match.
                var regex = new Regex(@"\b" + Regex.Escape(pattern) + @"\b");
                if (regex.IsMatch(stringtocheck.ToUpper()))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
