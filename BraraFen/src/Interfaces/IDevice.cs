/*
 * Describes a device keyed by DeviceId, linked to cameras both directly and through DeviceCamera
 * entries, and filled from a WAMP registration element.
 */
using BraraFen.Connect.Models;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using static Wamp.Client.WampClient;

namespace BraraFen.Interfaces
{
    public interface IDevice
    {

        [Key]
        int DeviceId { get; set; }
        ICollection<ICamera> Cameras { get; set; }
        ICollection<DeviceCamera> DeviceCameras { get; set; }
        void SetValuesFromSDK (wamp_device_registration_element sdk_device_element);
    }


}
