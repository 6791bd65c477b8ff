/*
 * Fetches a daily request limit from the proxy's usage-config endpoint and stores it in the app
 * config. TrySyncFromProxy checks the sync flag and endpoint, builds the URL with
 * BuildUsageConfigUri, sends a GET and reads the JSON body. Any failure leaves the configured
 * limit unchanged.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using OutlookAddIn1.Config;

namespace OutlookAddIn1.Services
{
    public static class ProxyUsageConfigClient
    {
        /// <summary>
        /// origin + /usage-config
        /// </summary>
        public static Uri BuildUsageConfigUri(string proxyEndpoint)
        {
            // Throws on a relative or malformed endpoint. TrySyncFromProxy calls this inside its
            // try block, so the error is swallowed there.
            var u = new Uri(proxyEndpoint.Trim(), UriKind.Absolute);
            return new Uri(u.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/usage-config");
        }

        /// <summary>
        /// 从代理拉取 dailyRequestLimit。失败静默保留本地值。
        /// </summary>
        public static void TrySyncFromProxy(AppConfig config, int timeoutMs = 8000)
        {
            if (config == null || !config.SyncDailyLimitFromProxy)
                return;

            var endpoint = config.ProxyEndpoint;
            if (string.IsNullOrWhiteSpace(endpoint))
                return;

            try
            {
                // The |= adds these protocols without dropping any already enabled, and the
                // setting applies to the whole process.
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

                var uri = BuildUsageConfigUri(endpoint);
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = "GET";
                req.Timeout = timeoutMs;
                req.UserAgent = "MailFit-Outlook-Addin/1.0";
                req.Accept = "application/json";

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK)
                        return;
                    using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        var body = sr.ReadToEnd();
                        var json = JObject.Parse(body);
                        var limitTok = json["dailyRequestLimit"];
                        if (limitTok != null && limitTok.Type != JTokenType.Null)
                        {
                            // A non-integer value throws here, and the catch below absorbs it.
                            int v = limitTok.Value<int>();
                            // Negative values are ignored, while zero is accepted.
                            if (v >= 0)
                                config.AiRequestDailyLimit = v;
                        }
                    }
                }
            }
            catch
            {
                // 离线、超时、未配置代理等：保留配置文件中的 AiRequestDailyLimit
            }
        }
    }
}
