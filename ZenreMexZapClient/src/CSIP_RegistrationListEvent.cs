/*
 * Builds a list of devices, one CSIP_Device per addRegistration call, kept in call order.
 */
using System.Collections.Generic;

namespace ZenreMex.Zap.Client
{
    public class CSIP_RegistrationListEvent
    {
        public List<CSIP_Device> _SIP_DeviceList;
        public CSIP_RegistrationListEvent() { _SIP_DeviceList = new List<CSIP_Device>(); }


        /// <summary>
        /// There is no duplicate check, so adding the same dirNo twice gives two entries.
        /// </summary>
        public void addRegistration(string dirNo, string ip, string display)
        {
            CSIP_Device device = new CSIP_Device();
            device.dirNo = dirNo;
            device.IP_Addr = ip;
            device.display = display;
            _SIP_DeviceList.Add(device);
        }
    }
}
