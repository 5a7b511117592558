/*
 * Abstracts the Entity Framework data context: one DbSet per stored model, a database path, an
 * error-display flag, database setup and save operations, so callers can persist operators,
 * devices, cameras, call logs and groups without depending on a concrete context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Threading.Tasks;
using BraraFen.Connect.Models;

namespace BraraFen.Interfaces
{
    public interface IContext
    {

        DbSet<Operator> Operators { get; set; }
        DbSet<Configuration> Configuration { get; set; }
        DbSet<Device> Devices { get; set; }
        /// <summary>
        /// Typed by the concrete XProtectCamera model rather than ICamera.
        /// </summary>
        DbSet<XProtectCamera> Cameras { get; set; }
        DbSet<DeviceCamera> DeviceCamera { get; set; }
        DbSet<CallLog> CallLogs { get; set; }

        DbSet<Group> Groups { get; set; }
        DbSet<GroupMessage> GroupMessages { get; set; }
        string DbPath { get; set; }
        bool DisplayErrorMessage { get; set; }

        DatabaseFacade DatabaseFacade { get; }

        void InitializeDatabase();
        int SaveChanges();
        Task SaveChangesAsync();

        void AttachConfiguration(Configuration config);
    }
}
