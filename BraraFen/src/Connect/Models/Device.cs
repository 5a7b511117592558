using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using BraraFen.Interfaces;
using static Wamp.Client.WampClient;

namespace BraraFen.Connect.Models
{
    /// <summary>
    /// An intercom station. The stored row keeps who it is; state is live only, and Cameras holds
    /// the cameras linked to it through DeviceCameras.
    /// </summary>
    public class Device : IDevice
    {
        public int DeviceId { get; set; }
        public string dirno { get; set; }
        public string name { get; set; }
        public string location { get; set; }
        public int NodeNumber { get; set; }
        public string state { get; set; }

        [NotMapped]
        public ICollection<ICamera> Cameras { get; set; } = new List<ICamera>();
        public ICollection<DeviceCamera> DeviceCameras { get; set; } = new List<DeviceCamera>();

        public Device()
        {
        }

        public Device(wamp_device_registration_element sdk_device_element)
        {
            SetValuesFromSDK(sdk_device_element);
        }

        public void SetValuesFromSDK(wamp_device_registration_element sdk_device_element)
        {
            dirno = sdk_device_element.dirno;
            name = sdk_device_element.name;
            location = sdk_device_element.location;
            NodeNumber = sdk_device_element.node;
            state = sdk_device_element.state;
        }
    }
}
