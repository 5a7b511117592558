namespace BraraFen.Connect.Models
{
    /// <summary>
    /// The operator's settings: which intercom server to reach and how, the operator's own
    /// directory number and what the client shows. The password is stored encrypted.
    /// </summary>
    public class Configuration
    {
        public int ID { get; set; }
        public string MachineName { get; set; }
        public Operator Operator { get; set; }

        public string ServerAddr { get; set; }
        public string Port { get; set; }
        public string Realm { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string OperatorDirNo { get; set; }
        public string ControllerName { get; set; }
        public bool EnablePopupWindow { get; set; }
        public bool DisplayConfigurationInSmartClient { get; set; }
    }
}
