/*
 * Holds the program's settings as read from JSON by Newtonsoft, with each property mapped to a
 * camel-case key. One shared instance is exposed through CurrentConfig, which other code reads for
 * logging switches. The constructor sets defaults, so keys missing from the JSON keep those
 * values.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace SyraRex
{
    public class PrintConfig
    {
        /// <summary>
        /// Null until CurrentConfig is first read or assigned.
        /// </summary>
        private static PrintConfig currentConfig;

        [JsonProperty("allowedProtocols")]
        public List<string> AllowedProtocols { get; set; }

        [JsonProperty("allowedComPorts")]
        public List<string> AllowedComPorts { get; set; }

        /// <summary>
        /// A printer command's timeout period in miliseconds.
        /// </summary>
        [JsonProperty("portTimeout")]
        public int PortTimeout { get; set; }

        /// <summary>
        /// The port's speed in baudrate values.
        /// </summary>
        [JsonProperty("portSpeed")]
        public int PortSpeed { get; set; }

        /// <summary>
        /// The receipt log length.
        /// </summary>
        [JsonProperty("receiptLogLength")]
        public int ReceiptLogLength { get; set; }

        [JsonProperty("realm")]
        public string Realm { get; set; }

        [JsonProperty("logCommands")]
        public bool LogCommands { get; set; }

        [JsonProperty("logEvents")]
        public bool LogEvents { get; set; }

        [JsonProperty("logErrors")]
        public bool LogErrors { get; set; }

        [JsonProperty("serverUrl")]
        public string ServerUrl { get; set; }

        [JsonProperty("authId")]
        public string AuthId { get; set; }

        [JsonProperty("authSecret")]
        public string AuthSecret { get; set; }

        [JsonProperty("authSalt")]
        public string AuthSalt { get; set; }

        public static PrintConfig CurrentConfig
        {
            get
            {
                // Created lazily so Logger can read flags before any config is loaded. Error and
                // event logging are on, and command logging stays off.
                if (currentConfig == null)
                {
                    currentConfig = new PrintConfig();
                    currentConfig.LogErrors = true;
                    currentConfig.LogEvents = true;
                }

                return currentConfig;
            }

            set
            {
                // Assigning null makes the next read build a fresh default instance.
                currentConfig = value;
            }
        }

        public PrintConfig()
        {
            // The defaults are 500 log entries, a 500 ms command timeout and 115200 baud.
            this.ReceiptLogLength = 500;
            this.PortTimeout = 500;
            this.PortSpeed = 115200;

            // Empty lists rather than null, so callers can test membership without a null check.
            this.AllowedComPorts = new List<string>();

            this.AllowedProtocols = new List<string>();
        }
    }
}
