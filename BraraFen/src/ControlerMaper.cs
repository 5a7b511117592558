/*
 * Holds the one controller instance shared by the plugin and picks which implementation to use
 * from a platform name. Controler resolves lazily from the name stored in the Connect controller's
 * configuration. SetControler replaces the instance, and Dispose releases it so the next read
 * resolves again.
 */
using VideoOS.Platform.Client;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using BraraFen.Connect;
using BraraFen.ZenreMex;
using BraraFen.AlphaCom;
using BraraFen.Interfaces;
using System.Threading;

namespace BraraFen
{
    public static class ControlerMaper
    {
        private static IControler _controler;

        public static IControler Controler
        {
            get
            {
                // Resolved on the first read only; until Dispose or SetControler runs, every
                // caller gets the same instance.
                if(_controler == null)
                {
                    _controler = GetControler(GetStoredControllerName());
                }
                return _controler;
            }

        }

        public static void Dispose()
        {
            if (_controler != null)
            {
                _controler.Dispose();
                _controler = null;
            }
        }

        /// <summary>
        /// The assignment runs on a thread-pool task; once the returned task has been awaited,
        /// later reads of Controler return the new instance.
        /// </summary>
        public static async Task SetControler(IControler controler)
        {
            await Task.Run(() =>
            {
                try
                {
                    _controler = controler;
                }
                catch (Exception exe)
                {
                    Task.Run(async () =>
                    {
                        await Controler.ErrorLogger.LogMessage(Connect.IntegrationHelpers.ErrorLogger.LogLevel.Error, exe.Message, exe);
                    });
                    if (_controler.DisplayErrorMessages)
                    {
                        MessageBox.Show(exe.Message);
                    }
                }
            });
        }

        public static List<string> ControlerList
        {
            get
            {
                // A new list on every read, holding exactly the names GetControler recognises.
                return new List<string>() { "CONNECT", "ALPHA COM", "IC-EDGE" };
            }
        }

        /// <summary>
        /// The controller for a name from ControlerList; any other name gets the IC-EDGE one.
        /// </summary>
        public static IControler GetControler(string name)
        {
            // String == is ordinal and case-sensitive, so e.g. 'connect' or null falls through to
            // the IC-EDGE controller.
            if (name == "CONNECT") return ConnectController.GetInstance();
            if (name == "ALPHA COM") return AlphaComControler.Instance;
            return ZenreMexControler.Instance;
        }

        private static string GetStoredControllerName()
        {
            // The stored name is read through the Connect controller even when another platform is
            // in use; a null name means 'CONNECT'.
            string name = ConnectController.GetInstance().Operator.Confguration.ControllerName;

            return name != null ? name : "CONNECT";
        }

        public static string Version = "3.0.9.0";

        /// <summary>
        /// Evaluated once during static initialization by reading Controler, so it keeps the first
        /// controller's platform name even after SetControler or Dispose.
        /// </summary>
        public static string Platform = Controler.PlatformName == "ALPHA COM" ? "ICX-AlphaCom" : Controler.PlatformName == "CONNECT" ? "Connect Pro" : Controler.PlatformName;

        private static readonly SemaphoreSlim _lockSemaphore = new SemaphoreSlim(1, 1);
    }
}
