using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using System.Collections.Concurrent;
using System.Threading;
using System.Reflection;
using System.Text.Json;
using HttpAsync;
using System.Text;
using Newtonsoft.Json.Linq;

namespace OutlookAddIn1
{
    /// <summary>
    /// This is the membership class for the forward/reply case
    /// </summary>
    internal class MemberChecker
    {
        /// <summary>
        /// There are three states the member list can be in
        /// </summary>
        private enum UserState
        {
            /// <summary>
            /// A recipient in this state is sent to the daemon again on its next pass, the same as
            /// one with no entry at all.
            /// </summary>
            Check,
            /// <summary>
            /// Set only from a successful daemon reply that holds an entry for the address; a later
            /// reply without the entry does not downgrade it.
            /// </summary>
            Member,
            /// <summary>
            /// Set only when a successful reply lacks the address and no state exists yet. Counted
            /// by NumberOfNonMembers and joined into _nonMemberString.
            /// </summary>
            NonMember
        }

        /// <summary>
        /// Multi thread lock so we don't get duplicate locks caused
        /// by the UI thread calling the Http request thread
        /// </summary>
        private static readonly object _comLock = new object();

        /// <summary>
        /// Reference to the log4net
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A test for the queue being processed
        /// </summary>
        protected bool _queueProcessed = true;

        /// <summary>
        /// Flag to clear all email in the member list
        /// </summary>
        protected bool _clearMembers = false;

        /// <summary>
        /// Flag to say someone has been removed as a recipient
        /// </summary>
        protected bool _recipientsRemoved = false;

        /// <summary>
        /// A queue of managed recipients that needs to be checked for membership
        /// </summary>
        ConcurrentQueue<string> _recipsQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// A bag that contains the collection of current recipients in the email
        /// </summary>
        ConcurrentBag<string> _currentOutlookRecipients = new ConcurrentBag<string>();

        /// <summary>
        /// A dictionary that contains all recipients and their membership status
        /// </summary>
        ConcurrentDictionary<string, UserState> _members = new ConcurrentDictionary<string, UserState>();

        /// <summary>
        /// Non-persistent callback as we do not want to lock the UI thread
        /// </summary>
        private NonMembers _cb;

        /// <summary>
        /// A cancel token to exit the http processing loop
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// A task to manage the membership checking so we do not cause any UI lock ups
        /// </summary>
        private Task _task;

        /// <summary>
        /// A string that represents a csv of nonmembers
        /// </summary>
        public string _nonMemberString { get; set; } = null;

        /// <summary>
        /// A default class constructor
        /// </summary>
        public MemberChecker()
        {

        }

        /// <summary>
        /// The total number of recipients in the local membership
        /// dictionary
        /// </summary>
        public int MemberCount { get { return  _members.Count; } }

        /// <summary>
        /// This is a Task that causes the thread to Yield until processing the
        /// controller is ready.
        /// </summary>
        /// <returns>A Task.</returns>
        private static Task GetDelay()
        {
            // The 20 ms pause sets the pace of the processing loop, both before start-up and after
            // every pass. It bounds how soon a queued recipient reaches the daemon and how often
            // the idle loop wakes.
            return Task.Delay(20);
        }

        /// <summary>
        /// Clear all queues and membership data.
        /// </summary>
        public void ClearQueues()
        {
            _log.Info("Enter MemberChecker.ClearQueues");
            // Pauses the processing loop so it skips dequeuing. HandleQueue sets this back to
            // true.
            _queueProcessed = false;
            // The loop also clears _members at the top of its next pass. That removes entries a
            // daemon reply wrote after the Clear below.
            _clearMembers = true;
            _members.Clear();
            // Recipients still queued from before are dropped too.
            while (_recipsQueue.TryDequeue(out string _)) { }
        }

        /// <summary>
        /// This method sets the callback method and initializes a task for the
        /// processing thread. If you don't set a callback the feature shuts down.
        /// This lets you shut down the processing thread if you don't need it.
        /// </summary>
        /// <param name="cb"></param>
        public async Task<bool> SetCallback(NonMembers cb)
        {
            _log.Info("Enter MemberChecker.SetCallback");
            // A null callback starts no processing task and returns false.
            if (cb == null)
            {
                return await Task.FromResult(false).ConfigureAwait(false);
            }
            _cb = cb;
            // Each non-null call starts another loop on the same token and shared state. _task
            // keeps only the latest one. After Halt a new token source is made.
            if (_cts == null)
            {
                _cts = new CancellationTokenSource();
            }
            var token = _cts.Token;
            _task = Task.Run(() => EmailProcessor(token, cb));
            return await Task.FromResult(true).ConfigureAwait(false);
        }

        /// <summary>
        /// Stop the membership thread.
        /// </summary>
        /// <returns>True if successfully halted.</returns>
        public bool Halt()
        {
            _log.Info("Enter MemberChecker.Halt");
            if (_cts != null)
            {
                // The loop sees cancellation only at the end of a pass, so a pass already under
                // way finishes, including its daemon request.
                _cts.Cancel();
                _cts.Dispose();
                // With _cts null, a repeated Halt does nothing.
                _cts = null;
            }
            return false;
        }

        /// <summary>
        /// Process a list of emails. For each email on the list check
        /// to see if it is in cache, if not enqueue it for checking.
        /// </summary>
        /// <param name="emails"></param>
        /// <returns></returns>
        public async Task<int> ProcessEmails(List<string> emails)
        {
            _log.Info("Enter MemberChecker.ProcessEmails");
            await HandleQueue(emails);
            return await Task.FromResult(0).ConfigureAwait(false);
        }

        /// <summary>
        /// Clear the current recipient queue and add the recipients back
        /// in. Next compare the recipients to the membership dictionary and
        /// remove any recipients that are no longer in the list of recipients.
        /// </summary>
        /// <param name="emails"></param>
        /// <returns></returns>
        private async Task<int> HandleQueue(List<string> emails)
        {
            // _members is keyed by the lower-case form, so recipients are compared in that form.
            emails = emails.Select(e => e.ToLower()).ToList();

            // Clear the Current recps from the previous check operation
            while (!_currentOutlookRecipients.IsEmpty)
            {
                // Drains the bag so it holds only the recipients passed in this call.
                _currentOutlookRecipients.TryTake(out string s);
            }

            // Set the current outlook recipients to the new recipients
            foreach (string x in emails)
            {
                _currentOutlookRecipients.Add(x);
            }

            // Get a list of membership recipients that are no longer in the email
            // send list and remove them.
            var toRemove = _members.Where(kvp => !_currentOutlookRecipients.Contains(kvp.Key)).ToList();

            // If we need to do housekeeping set flag to clear the nonmember
            // list and remove recips.
            if (toRemove.Any())
            {
                // This flag makes the loop run a pass even when nothing new is queued.
                _recipientsRemoved = true;
                foreach (var key in toRemove)
                {
                    _members.TryRemove(key.Key, out UserState state);
                }
            }

            // Enqueue emails for membership check
            foreach (string email in emails)
            {
                // Only addresses with no cached state are queued. A duplicate in the list is
                // queued once per occurrence.
                if (!_members.TryGetValue(email, out UserState v))
                {
                    _recipsQueue.Enqueue(email);
                }
            }

            // Releases a loop paused by ClearQueues.
            _queueProcessed = true;

            return await Task.FromResult(1);
        }

        /// <summary>
        /// This task takes a list of nonmembers and sends them to the
        /// callback method passed in.
        /// </summary>
        /// <param name="encryptionMode"></param>
        /// <returns></returns>
        public async Task<int> CheckExisting(bool encryptionMode)
        {
            _log.Info("Enter MemberChecker.CheckExisting");
            // Stays null until GetCurrentNonMemberStatus or GetCurrentNonMembers assigns it.
            // GetCurrentNonMembers may set it to an empty string, and the callback then receives
            // that. _cb must already be set by SetCallback.
            if (_nonMemberString != null)
            {
                // The lower case is for the log only; the callback gets the string unchanged.
                var x = "NonMembers = " + _nonMemberString.ToLower();
                _log.Info(x);
                _cb.Invoke(_nonMemberString, encryptionMode);
            }
            return await Task.FromResult(0).ConfigureAwait(false);
        }

        /// <summary>
        /// This is the processing thread. It loops until it is cancelled. The thread
        /// is started when an MemberChecker instance is created and the Callback
        /// is set. The main loop with check the queue, remove non members and
        /// add unchecked members. Once that has been checked it puts the email
        /// into the correct bucket.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="cb"></param>
        /// <returns></returns>
        public async Task EmailProcessor(CancellationToken token, NonMembers cb)
        {
            _log.Info("Enter MemberChecker.EmailProcessor");
            var emails = new List<string>();

            //
            // Wait until we have a pop runway
            //
            await GetDelay();

            //
            // Get the email account for this instance.
            //
            string emailAccount = null;
            try
            {
                emailAccount = await GetLocalAccount();
            }
            catch (Exception err)
            {
                _log.ErrorFormat($"MemberChecker.GetLocalAccount failed. Error message = {err.Message}");
            }
            // Without a local account, or with the daemon unreachable, requests go out under a
            // fixed placeholder address instead of stopping the loop.
            if (string.IsNullOrEmpty(emailAccount))
            {
                emailAccount = "test@nolocalaccount.com";
            }

            // The body runs at least once even if the token is already cancelled.
            do
            {
                if (_clearMembers)
                {
                    _members.Clear();
                    _clearMembers = false;
                }

                emails.Clear();
                // In a do-while, continue jumps to the condition, so a paused loop still stops on
                // cancel.
                if (!_queueProcessed)
                {
                    await GetDelay();
                    continue;
                }
                               
                // Takes everything queued so far as one batch, keeping duplicates.
                while (!_recipsQueue.IsEmpty)
                {
                    if (_recipsQueue.TryDequeue(out string outlookRecip))
                    {
                        emails.Add(outlookRecip);
                    }
                }

                // A pass with only removals still runs so the removal is logged through
                // UpdateNonMembers.
                if (emails.Count > 0 || _recipientsRemoved)
                {
                    _recipientsRemoved = false;


                    // iterate local membership for nonmembers and check all
                    // recipients for members. If we don't know about the
                    // recip put it on the check list.
                    var emailcheck = new List<string>();
                    var nonMembers = new List<string>();
                    // Cached Member addresses are not sent again. Check or unknown addresses go to
                    // the daemon in one request.
                    foreach (string email in emails)
                    {
                        if (_members.TryGetValue(email, out UserState state))
                        {
                            if (state == UserState.Check)
                            {
                                emailcheck.Add(email);
                            }
                            else if(state == UserState.NonMember)
                            {
                                nonMembers.Add(email);
                            }
                        }
                        else
                        {
                            emailcheck.Add(email);
                        }
                    }

                    // Go to the daemon and check the recips              
                    if (emailcheck.Count > 0)
                    {
                        using (var rq = new RequestMgr(null))
                        {
                            // Take all the recipients and make one big json string
                            // in this format:
                            // { emails: [email1, email]}
                            var emailList = new EmailCheck();
                            StringBuilder bStr = new StringBuilder();
                            foreach (string str in emailcheck)
                            {
                                // Lower-cased because the reply is looked up, and _members is
                                // keyed, by the lower-case form.
                                var s = str.ToLower();
                                emailList.emails.Add(s);
                                bStr.Append(s);
                                bStr.Append(" ");
                            }

                            _log.InfoFormat($"\nLoading emails for check - {bStr.ToString()}");

                            string emailJson = JsonSerializer.Serialize(new PostBody<List<string>>(emailList.emails));
                            // The path carries this client's own account; the recipients travel in
                            // the body.
                            string uri = "http://127.0.0.1:" + Global.DaemonPort + "/get/account/" + emailAccount;
                            try
                            {
                                // GetResult blocks this pool thread until the reply arrives. It
                                // rethrows the request's own exception rather than an
                                // AggregateException.
                                var check = rq.PUT(uri, emailJson, "application/json").GetAwaiter().GetResult();

                                if (check.StatusCode == 200)
                                {
                                    _log.InfoFormat("\nRaw http rsp = {0}", check.Response);
                                    var reply = JObject.Parse(check.Response);
                                    // Walks the whole batch, including addresses that were not sent.
                                    // Those are cached already and absent from the reply, so the
                                    // branch below leaves them unchanged.
                                    foreach (string email in emails)
                                    {
                                        var keyEmail = email.ToLower();

                                        if (keyEmail == "test_U+201@mail.example")
                                        {
                                            _log.InfoFormat("\nRaw http rsp");
                                        }
                                        // A missing key yields null, and any non-object value counts
                                        // as absent.
                                        if (reply[keyEmail] is JObject r)
                                        {
                                            // Found membership entry
                                            var jResult = r.ToObject<SuccessResponseAcct>();
                                            UserState existingState;
                                            // Adds a new entry or upgrades an existing Check or
                                            // NonMember entry to Member.
                                            if (!_members.TryGetValue(keyEmail, out existingState))
                                            {
                                                _members.TryAdd(keyEmail, UserState.Member);
                                            }
                                            else if (existingState != UserState.Member)
                                            {
                                                _members[keyEmail] = UserState.Member;
                                            }
                                        }
                                        else
                                        {
                                            // If we do not find it then add to non pile. If
                                            // it is already marked as member don't change it.
                                            UserState state;
                                            // Only an address with no entry becomes NonMember. An
                                            // existing Check entry stays Check and is sent again the
                                            // next time it is batched.
                                            if (!_members.TryGetValue(keyEmail, out state))
                                            {
                                                _members.TryAdd(keyEmail, UserState.NonMember);
                                            }
                                        }
                                    }

                                }
                                else if (check.StatusCode == 401)
                                {          
                                    // On 401 no membership state changes. The addresses stay unknown
                                    // and are retried only when queued again.
                                    var reply = JObject.Parse(check.Response);
                                    if (reply is JObject r)
                                    {
                                        // Found error response
                                        var jResult = r.ToObject<ErrorResponse>();
                                    }

                                    _log.Info("\nHttpStatusCode.NotFound");
                                }
                                else
                                {
                                    // Any other status also leaves state untouched.
                                    _log.Info("\nUnknown resp");
                                }
                            }
                            catch (Exception err)
                            {
                                // An unreachable daemon or a reply that is not JSON changes no
                                // state; the addresses are sent again when next queued, and the
                                // loop goes on.
                                _log.ErrorFormat($"MemberChecker.EmailProcessor request failed. Error message = {err.Message}");
                            }

                            // UpdateNonMembers only writes the current state to the log; it does
                            // not touch _nonMemberString.
                            await UpdateNonMembers();
                        }

                        await UpdateNonMembers();
                        emails.Clear();
                    }
                }

                await GetDelay();
            }
            while (!token.IsCancellationRequested);
        }

        /// <summary>
        /// Loop through the membership list and calculate non members
        /// and current members
        /// </summary>
        /// <returns></returns>
        public Task<int> UpdateNonMembers()
        {
            try
            {
                _log.Info("*******************");
                _log.Info("Current Member state");
                _log.Info("*******************");
                // Enumerating a ConcurrentDictionary does not throw while the other thread writes,
                // but the snapshot may or may not include those writes.
                foreach (var kvp in _members)
                {
                    _log.Info($"Key: {kvp.Key}, Value: {kvp.Value}");
                }
            }
            catch (Exception err)
            {
                EventLog.WriteEntry("Galterex Addin", "MemberChecker.EmailProcessor " + $" = {err.HResult} " + $" Error message = {err.Message}" + $"  Stack = {err.StackTrace}", EventLogEntryType.Information);
                _log.ErrorFormat($"MemberChecker.EmailProcessor = {err} " + $" Error message = {err.Message}" + $"  Stack = {err.StackTrace}");
            }

            return Task.FromResult(1);
        }

        /// <summary>
        /// Return the number of non-members
        /// </summary>
        public int NumberOfNonMembers
        {
            get
            {
                // Recounted by a full scan on every read.
                int ret = 0;
                var s = _members.Where(x => x.Value == UserState.NonMember).Select(x => x.Key);
                if (s != null)
                {
                    ret = s.Count();
                }
                return ret;
            }
        }

        /// <summary>
        /// Return the number of members
        /// </summary>
        public int NumberOfGalterexMembers
        {
            get
            {
                int ret = 0;
                var s = _members.Where(x => x.Value == UserState.Member).Select(x => x.Key);
                if (s != null)
                {
                    ret = s.Count();
                }
                return ret;
            }
        }

        /// <summary>
        /// Return the current non member dictionary in a RecipData package.
        /// If there is no change in the email list then return and empty
        /// list. The caller can check the disable flag and if true disable
        /// the email send bar ribbon button.
        /// </summary>
        /// <returns></returns>
        public Task<Misc.RecipData> GetCurrentNonMemberStatus()
        {
            // Example: _members {a: NonMember, b: Member}. The first call returns ("a", 1, false,
            // 2), and an identical repeat returns ("a", 1, true, 2).
            var s = _members.Where(x => x.Value == UserState.NonMember).Select(x => x.Key);
            if (s.Count() > 0)
            {

                // Join order follows dictionary enumeration, which is unspecified, so the same set
                // can produce a different string.
                string r = string.Join("; ", s);
                // The lower case is for the log only; the stored and returned string keeps its
                // case.
                var x = "NonMembers = " + r.ToLower();
                if (_nonMemberString != r)
                {
                    _log.Info(x);
                    _nonMemberString = r;
                    return Task.FromResult(new Misc.RecipData(_nonMemberString, NumberOfNonMembers, false, _members.Count));
                }
                else
                {
                    return Task.FromResult(new Misc.RecipData(_nonMemberString, NumberOfNonMembers, true, _members.Count));
                }
            }

            // With no non-members this returns an empty string and zero, and leaves
            // _nonMemberString as it was.
            return Task.FromResult(new Misc.RecipData("", 0, false, _members.Count));
        }

        /// <summary>
        /// Get the current string that is a csv of non members. This is non
        /// blocking
        /// </summary>
        /// <returns></returns>
        public Task<string> GetCurrentNonMembers()
        {
            string s = string.Empty;
            var nonMemberKeys = _members.Where(x => x.Value == UserState.NonMember).Select(x => x.Key);
            // Always true, so _nonMemberString is overwritten every time, with an empty string
            // when there are no non-members. This also changes what GetCurrentNonMemberStatus
            // compares against.
            if (nonMemberKeys != null)
            {
                string r = string.Join("; ", nonMemberKeys);
                _nonMemberString = r;
                s = _nonMemberString;
            }

            return Task.FromResult(s);
        }

        /// <summary>
        /// Get the local account for the addin. Won't work if client has not
        /// logged in to GalteRex
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetLocalAccount()
        {
            _log.Info("Enter MemberChecker.GetLocalAccount");
            using (var rq = new RequestMgr(null))
            {
                // The call will look like this:
                // Local: curl.exe -F"data=@data.json" localhost:port/get/account/email@demo.com
                string uri = "http://127.0.0.1:" + Global.DaemonPort + "/get/account/list/local";
                // The request carries no body; the daemon lists local accounts from the path
                // alone.
                var json = await rq.PUT(uri, null, "application/json");
                Console.WriteLine(json);
                var a = JObject.Parse(json.Response).ToObject<Root>();
                if (a != null)
                {
                    if (a.Users.Count > 0)
                    {
                        // Only the first listed user is used. With none, null is returned and the
                        // caller substitutes its placeholder.
                        return a.Users[0].UserId;
                    }
                }
            }
            return null;
        }
    }
}
