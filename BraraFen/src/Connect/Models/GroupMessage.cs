namespace BraraFen.Connect.Models
{
    /// <summary>
    /// A prerecorded message stored on the intercom server under AlphaNetID; GroupNo names the
    /// group it is played to.
    /// </summary>
    public class GroupMessage
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string AlphaNetID { get; set; }
        public string GroupNo { get; set; }
    }
}
