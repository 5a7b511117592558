/*
 * Turns intercom SDK registration elements into Device objects, one for one and in the same order,
 * and reads a JSON string back into the video platform's FQID type.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using VideoOS.Platform;
using BraraFen.Connect.Models;
using static Wamp.Client.WampClient;

namespace BraraFen.Connect.IntegrationHelpers
{
    public static class ObjectConverter
    {
        public static List<Device> ConvertSdkDeviceElementList(this List<wamp_device_registration_element> sdkDevices)
        {
            return sdkDevices.Select(element => new Device(element)).ToList();
        }

        /// <summary>
        /// Reads a camera identity stored as JSON.
        /// </summary>
        public static FQID ConvertToFQID(string fqid)
        {
            return JsonConvert.DeserializeObject<FQID>(fqid);
        }
    }
}
