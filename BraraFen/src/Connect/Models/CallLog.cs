using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BraraFen.Connect.Models
{
    /// <summary>
    /// One entry of the call history.
    /// </summary>
    public class CallLog
    {
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public string DeviceName { get; set; }
        public string FromDirno { get; set; }
        public string ToDirno { get; set; }
        public string AnsweredByDirno { get; set; }
        public string CallType { get; set; }
        public string State { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }

        /// <summary>
        /// What the entry was made from; not stored.
        /// </summary>
        [NotMapped]
        public object sender { get; set; }
    }
}
