/*
 * Plain property bags serialized as JSON with PascalCase member names. A SendRequest is posted to
 * the sendjobs endpoint and a SendResponse comes back, while RootObject holds the reply of the API
 * root: Account.UserId and User.DisplayName, both set to the Basic-auth user name.
 */
using System.Collections.Generic;

// JSON contracts of the RightFax REST API: only the members that the page uses.
namespace Welleria.RightFax
{
    public class SendRequest
    {
        public Tags Tags { get; set; }
        public string Resolution { get; set; }
        public List<Recipient> Recipients { get; set; }
        public string CoversheetTemplateId { get; set; }
        /// <summary>
        /// The sendjobs endpoint takes the last path segment of each URL as an attachment id and
        /// refuses the whole job if any id has no uploaded attachment.
        /// </summary>
        public List<string> AttachmentUrls { get; set; }
    }

    public class Tags
    {
        public string Notes { get; set; }
        public string FromName { get; set; }
    }

    public class Recipient
    {
        public string Name { get; set; }
        public string Destination { get; set; }
    }

    public class SendResponse
    {
        public string Status { get; set; }
        public string CreateTime { get; set; }
    }

    public class RootObject
    {
        public Account Account { get; set; }
        public User User { get; set; }
    }

    public class Account
    {
        public string UserId { get; set; }
    }

    public class User
    {
        public string DisplayName { get; set; }
    }
}
