using System.Collections.Generic;

namespace OutlookAddIn1
{
    /// <summary>
    /// A list of addresses to check with the daemon.
    /// </summary>
    public class EmailCheck
    {
        public List<string> emails { get; set; } = new List<string>();
    }

    /// <summary>
    /// Request body sent to the daemon: {"emails": ...}.
    /// </summary>
    public class PostBody<T>
    {
        public PostBody(T emails)
        {
            this.emails = emails;
        }

        public T emails { get; set; }
    }

    /// <summary>
    /// One member entry of the daemon's reply.
    /// </summary>
    public class SuccessResponseAcct
    {
        public string email { get; set; }
    }

    /// <summary>
    /// The daemon's error reply.
    /// </summary>
    public class ErrorResponse
    {
        public string error { get; set; }
    }

    /// <summary>
    /// The daemon's list of locally logged in users.
    /// </summary>
    public class Root
    {
        public List<User> Users { get; set; }
    }

    public class User
    {
        public string UserId { get; set; }
    }
}
