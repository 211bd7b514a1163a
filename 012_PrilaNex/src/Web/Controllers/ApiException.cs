using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using Newtonsoft.Json;

namespace PrilaNex.Web.Controllers
{
    /// <summary>
    /// Ends a request with the given status. The body is Content as JSON when set, otherwise
    /// {"Message": ...}, where a message marked internal is replaced by a generic one.
    /// </summary>
    public class ApiException : HttpResponseException
    {
        const string InternalMessageText = "An error has occurred.";
        readonly string message;
        bool messageIsInternal;
        object content;

        public ApiException(HttpStatusCode statusCode, string message) : base(statusCode)
        {
            this.message = message;
            UpdateBody();
        }

        /// <summary>The client gets only the message, not the cause.</summary>
        public ApiException(HttpStatusCode statusCode, string message, Exception cause) : this(statusCode, message)
        {
        }

        public override string Message => message;

        public bool MessageIsInternal
        {
            get => messageIsInternal;
            set { messageIsInternal = value; UpdateBody(); }
        }

        public object Content
        {
            get => content;
            set { content = value; UpdateBody(); }
        }

        void UpdateBody()
        {
            var body = content != null
                ? JsonConvert.SerializeObject(content)
                : JsonConvert.SerializeObject(new { Message = messageIsInternal ? InternalMessageText : message });
            Response.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
    }
}
