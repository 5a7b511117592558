using System.ComponentModel.DataAnnotations.Schema;

namespace BraraFen.Connect.Models
{
    /// <summary>
    /// A group of stations reached through one group number. IsBussy and the name of the message
    /// last broadcast to it are live only.
    /// </summary>
    public class Group
    {
        public int Id { get; set; }
        public string GroupNo { get; set; }
        public string Name { get; set; }

        [NotMapped]
        public bool IsBussy { get; set; }

        [NotMapped]
        public string BrodcastedMessageName { get; set; }
    }
}
