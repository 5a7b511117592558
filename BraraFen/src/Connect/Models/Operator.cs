using System.ComponentModel.DataAnnotations;

namespace BraraFen.Connect.Models
{
    /// <summary>
    /// The operator station, one per machine, with its configuration.
    /// </summary>
    public class Operator
    {
        [Key]
        public string MachineName { get; set; }

        public Configuration Confguration { get; set; }

        public Operator()
        {
        }

        /// <summary>
        /// A new operator comes with a configuration for the same machine that has no server yet;
        /// the settings button and the call popup start shown, so a first start can be configured
        /// and calls are seen.
        /// </summary>
        public Operator(string machineName)
        {
            MachineName = machineName;
            Confguration = new Configuration
            {
                MachineName = machineName,
                Operator = this,
                EnablePopupWindow = true,
                DisplayConfigurationInSmartClient = true
            };
        }
    }
}
