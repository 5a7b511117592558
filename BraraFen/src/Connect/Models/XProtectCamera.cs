using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using BraraFen.Interfaces;

namespace BraraFen.Connect.Models
{
    /// <summary>
    /// A camera of the video system; FQID holds its identity as JSON.
    /// </summary>
    public class XProtectCamera : ICamera
    {
        public int Id { get; set; }
        public string FQID { get; set; }
        public string Name { get; set; }
        public ICollection<DeviceCamera> DeviceCameras { get; set; } = new List<DeviceCamera>();

        [NotMapped]
        public bool IsSelected { get; set; }
    }
}
