// Stand-in for the local GalteRex encryption daemon that the add-in asks about accounts and members.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OutlookStandIn
{
    /// <summary>
    /// Serves the daemon's two PUT routes on http://127.0.0.1:port/ from data the caller gives.
    /// </summary>
    public class EncryptionDaemon : IDisposable
    {
        private const string AccountPrefix = "/get/account/";
        private const string LocalListPath = "/get/account/list/local";

        private readonly object _lock = new object();
        private readonly HashSet<string> _members = new HashSet<string>();
        private readonly List<string> _users = new List<string>();
        private readonly HttpListener _listener = new HttpListener();
        private Task _loop;
        private bool _stopped;

        public EncryptionDaemon(int port)
        {
            Port = port;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; }

        /// <summary>How many member checks (PUT /get/account/ACCOUNT) have come in.</summary>
        public int MemberChecks => _memberChecks;
        private int _memberChecks;

        /// <summary>
        /// Makes an address a member; addresses are compared lower-case.
        /// </summary>
        public void AddMember(string address)
        {
            lock (_lock)
            {
                _members.Add(address.ToLowerInvariant());
            }
        }

        /// <summary>
        /// Logs a user in locally; the first one logged in is listed first.
        /// </summary>
        public void Login(string userId)
        {
            lock (_lock)
            {
                if (!_users.Any(u => u.ToLowerInvariant() == userId.ToLowerInvariant()))
                {
                    _users.Add(userId);
                }
            }
        }

        public void Start()
        {
            _listener.Start();
            _loop = Task.Run(Serve);
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_stopped)
                {
                    return;
                }
                _stopped = true;
            }
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
            _listener.Close();
            try
            {
                _loop?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception)
                {
                    try { context.Response.Abort(); } catch (Exception) { }
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            int status = 404;
            JToken reply = new JObject(new JProperty("error", "not found"));

            if (request.HttpMethod == "PUT" && path == LocalListPath)
            {
                status = 200;
                reply = ListUsers();
            }
            else if (request.HttpMethod == "PUT" && path.StartsWith(AccountPrefix) && path.Length > AccountPrefix.Length)
            {
                System.Threading.Interlocked.Increment(ref _memberChecks);
                string account = Uri.UnescapeDataString(path.Substring(AccountPrefix.Length));
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                if (IsLoggedIn(account))
                {
                    try
                    {
                        reply = CheckMembers(body);
                        status = 200;
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                        status = 400;
                        reply = new JObject(new JProperty("error", "bad request body"));
                    }
                }
                else
                {
                    status = 401;
                    reply = new JObject(new JProperty("error", account + " is not logged in"));
                }
            }

            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
            var response = context.Response;
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }

        private JObject ListUsers()
        {
            var users = new JArray();
            lock (_lock)
            {
                foreach (string user in _users)
                {
                    users.Add(new JObject(new JProperty("UserId", user)));
                }
            }
            return new JObject(new JProperty("Users", users));
        }

        private bool IsLoggedIn(string account)
        {
            lock (_lock)
            {
                return _users.Any(u => u.ToLowerInvariant() == account.ToLowerInvariant());
            }
        }

        /// <summary>
        /// One key per member address of the body, lower-cased; none for non-members.
        /// </summary>
        private JObject CheckMembers(string body)
        {
            var result = new JObject();
            if (string.IsNullOrWhiteSpace(body))
            {
                return result;
            }
            var emails = JObject.Parse(body)["emails"] as JArray;
            if (emails == null)
            {
                return result;
            }
            lock (_lock)
            {
                foreach (var item in emails)
                {
                    string address = (string)item;
                    if (address != null && _members.Contains(address.ToLowerInvariant()))
                    {
                        result[address.ToLowerInvariant()] = new JObject(new JProperty("email", address));
                    }
                }
            }
            return result;
        }
    }
}
