/*
 * Holds the supervisor settings that Connect reads from JSON and stores in the static Instance for
 * the listener. A config without printServiceName keeps the default name, which the listener uses
 * for every service-control call.
 */
using Newtonsoft.Json;

namespace SupervisorService
{
    public class SupervisorConfig
    {
        [JsonProperty("supervisorId")]
        public string SupervisorId { get; set; }

        [JsonProperty("realm")]
        public string Realm { get; set; }

        [JsonProperty("serverUrl")]
        public string ServerUrl { get; set; }

        [JsonProperty("authId")]
        public string AuthId { get; set; }

        [JsonProperty("authSecret")]
        public string AuthSecret { get; set; }

        [JsonProperty("authSalt")]
        public string AuthSalt { get; set; }

        [JsonProperty("printServiceName")]
        public string PrintServiceName { get; set; } = "DorterelPrint";

        public static SupervisorConfig Instance;
    }
}
