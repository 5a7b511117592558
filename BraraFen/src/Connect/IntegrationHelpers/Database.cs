using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using BraraFen.Connect.Models;
using BraraFen.Interfaces;

namespace BraraFen.Connect.IntegrationHelpers
{
    /// <summary>
    /// Keeps the stored devices in step with the current controller's registered devices.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Adds a row for every registered device not stored yet (matched by dirno) and updates the
        /// name, location and node of stored ones that changed. Each registered device then gets
        /// the stored row's id and the cameras linked to that row.
        /// </summary>
        public void SyncData()
        {
            IControler controler = ControlerMaper.Controler;
            IContext context = controler.DbContext;

            List<Device> stored = context.Devices.Include(d => d.DeviceCameras).ThenInclude(dc => dc.Camera).ToList();
            var pairs = new List<(Device registered, Device row)>();
            foreach (Device device in controler.RegisteredDevices.ToList())
            {
                Device row = stored.FirstOrDefault(d => d.dirno == device.dirno);
                if (row == null)
                {
                    row = new Device { dirno = device.dirno, name = device.name, location = device.location, NodeNumber = device.NodeNumber };
                    context.Devices.Add(row);
                    stored.Add(row);
                }
                else if (row != device && (row.name != device.name || row.location != device.location || row.NodeNumber != device.NodeNumber))
                {
                    row.name = device.name;
                    row.location = device.location;
                    row.NodeNumber = device.NodeNumber;
                }
                pairs.Add((device, row));
            }
            context.SaveChanges();

            foreach (var (registered, row) in pairs)
            {
                registered.DeviceId = row.DeviceId;
                registered.Cameras = row.DeviceCameras.Where(dc => dc.Camera != null).Select(dc => (ICamera)dc.Camera).ToList();
            }
        }
    }
}
