namespace BraraFen.AlphaCom.SLL
{
    /// <summary>
    /// The SLL link's state as the status view shows it.
    /// </summary>
    public class SLL_ViewModel
    {
        public bool IsConnected { get; set; }
        public string IpAddress { get; set; }
        public string Port { get; set; }
    }
}
