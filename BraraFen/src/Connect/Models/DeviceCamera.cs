/*
 * Join row between a device and a camera. Through IDeviceCamera, Camera reads as ICamera and is
 * set by casting, so only an XProtectCamera or null can be assigned.
 */
using BraraFen.Interfaces;

namespace BraraFen.Connect.Models
{
    /// <summary>
    /// Links one device to one camera.
    /// </summary>
    public class DeviceCamera : IDeviceCamera
    {
        public int DeviceId { get; set; }
        public Device Device { get; set; }
        public int CameraId { get; set; }
        public XProtectCamera Camera { get; set; }

        ICamera IDeviceCamera.Camera
        {
            get { return Camera; }
            set { Camera = (XProtectCamera)value; }
        }
    }
}
