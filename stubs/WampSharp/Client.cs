// Stand-in for the WampSharp client library (only the members this project uses).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.PubSub;

namespace WampSharp.V2.Client
{
    public interface IWampTopicContainerProxy
    {
        IWampTopicProxy GetTopicByUri(string topicUri);
    }

    public interface IWampTopicProxy
    {
        string TopicUri { get; }

        /// <summary>
        /// Completes on SUBSCRIBED; disposing the result unsubscribes.
        /// </summary>
        Task<IAsyncDisposable> Subscribe(IWampRawTopicClientSubscriber subscriber, SubscribeOptions options);

        /// <summary>
        /// Returns the publication id when options ask for an acknowledgement, else null once sent.
        /// </summary>
        Task<long?> Publish(PublishOptions options, object[] arguments, IDictionary<string, object> argumentsKeywords);
    }

    /// <summary>
    /// Options of a SUBSCRIBE message (exact topic match only).
    /// </summary>
    public class SubscribeOptions
    {
    }

    /// <summary>
    /// WAMP-CRA: signs the router's challenge with HMAC-SHA256. A salted secret is first turned
    /// into a key with PBKDF2-HMAC-SHA256 (the base64 of the derived bytes, used as UTF-8 text).
    /// The salt, iterations and key length the router sends in the challenge win; the salt given
    /// here is used, with 1000 iterations and 32 bytes, only when the challenge carries none. An
    /// empty or null salt means the secret is used as it is.
    /// </summary>
    public class WampCraClientAuthenticator
    {
        private readonly string secret;
        private readonly string salt;

        public WampCraClientAuthenticator(string authenticationId, string secret, string salt)
        {
            AuthenticationId = authenticationId;
            this.secret = secret ?? "";
            this.salt = string.IsNullOrEmpty(salt) ? null : salt;
        }

        internal string AuthenticationId { get; }

        internal string Authenticate(string authMethod, JObject extra)
        {
            if (authMethod != "wampcra")
            {
                throw new WampException("wamp.error.cannot_authenticate", "Unsupported authentication method " + authMethod);
            }

            string challenge = (string)extra["challenge"];
            string keySalt = (string)extra["salt"] ?? salt;
            string key = secret;
            if (keySalt != null)
            {
                int iterations = (int?)extra["iterations"] ?? 1000;
                int keyLength = (int?)extra["keylen"] ?? 32;
                key = Convert.ToBase64String(Pbkdf2(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(keySalt), iterations, keyLength));
            }

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(challenge)));
            }
        }

        // PBKDF2 (RFC 8018) with HMAC-SHA256; netstandard2.0's Rfc2898DeriveBytes only knows SHA-1.
        private static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, int length)
        {
            var result = new byte[length];
            using (var hmac = new HMACSHA256(password))
            {
                var input = new byte[salt.Length + 4];
                Buffer.BlockCopy(salt, 0, input, 0, salt.Length);
                for (int block = 1, offset = 0; offset < length; block++)
                {
                    input[salt.Length] = (byte)(block >> 24);
                    input[salt.Length + 1] = (byte)(block >> 16);
                    input[salt.Length + 2] = (byte)(block >> 8);
                    input[salt.Length + 3] = (byte)block;
                    byte[] u = hmac.ComputeHash(input);
                    byte[] t = (byte[])u.Clone();
                    for (int i = 1; i < iterations; i++)
                    {
                        u = hmac.ComputeHash(u);
                        for (int j = 0; j < t.Length; j++)
                        {
                            t[j] ^= u[j];
                        }
                    }

                    int count = Math.Min(t.Length, length - offset);
                    Buffer.BlockCopy(t, 0, result, offset, count);
                    offset += count;
                }
            }

            return result;
        }
    }
}
