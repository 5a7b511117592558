/*
 * Describes the join between one device and one camera, by id and navigation property.
 */
using BraraFen.Connect.Models;

namespace BraraFen.Interfaces
{
    public interface IDeviceCamera
    {

        int DeviceId { get; set; }
        Device Device { get; set; }
        int CameraId { get; set; }
        ICamera Camera { get; set; }
    }
}
