/*
 * Describes a camera record with Id, FQID and Name, linked to devices through DeviceCamera join
 * entries.
 */
using System.Collections.Generic;
using BraraFen.Connect.Models;

namespace BraraFen.Interfaces
{
    public interface ICamera
    {

        int Id { get; set; }
        string FQID { get; set; }
        string Name { get; set; }
        ICollection<DeviceCamera> DeviceCameras { get; set; }
        bool IsSelected { get; set; }
    }
}
