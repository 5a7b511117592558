// Stand-in for the WampSharp client library (only the members this project uses).
using System;

namespace WampSharp.V2.Core.Contracts
{
    /// <summary>
    /// Details of an EVENT message.
    /// </summary>
    public class EventDetails
    {
    }

    /// <summary>
    /// Options of a PUBLISH message. With Acknowledge the router answers PUBLISHED and Publish
    /// returns the publication id; without it Publish completes once the message is sent.
    /// </summary>
    public class PublishOptions
    {
        public bool? Acknowledge { get; set; }
    }

    /// <summary>
    /// A WAMP error: an ABORT on opening, an ERROR answering a request, or a lost connection.
    /// </summary>
    public class WampException : Exception
    {
        public WampException(string errorUri, string message)
            : base(string.IsNullOrEmpty(message) ? errorUri : errorUri + ": " + message)
        {
            ErrorUri = errorUri;
        }

        public string ErrorUri { get; }
    }
}
