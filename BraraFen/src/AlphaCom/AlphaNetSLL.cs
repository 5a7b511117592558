/*
 * Opens a connection to the server's SLL port and sends command strings over it, reporting when no
 * connection is open. The constructor reads the shared controller configuration, connects, and
 * builds the view model that a status panel binds to. SendCommand then checks the connection on
 * each call.
 */
using System.Threading.Tasks;
using System.Windows;
using Stentofon.AlphaCom.AlphaNet;
using Stentofon.AlphaCom.AlphaNet.Client;
using Stentofon.AlphaCom.AlphaNet.Config;
using BraraFen.Connect;
using BraraFen.Connect.IntegrationHelpers;

namespace BraraFen.AlphaCom
{
    public class AlphaNetSLL
    {
        private SLLCom sllCom;
        private AlphaNetClientConfig ClientConfig;
        public SLL.SLL_ViewModel SLLViewModel;
        private int SLL_PORT = 55010;
        /// <summary>
        /// Copied once when the object is built, so a later change to the controller's setting does
        /// not affect this instance.
        /// </summary>
        private bool DisplayErrorMessages = AlphaComControler.Instance.DisplayErrorMessages;
        public AlphaNetSLL()
        {
            ClientConfig = AlphaComControler.Instance.Config;
            sllCom = new SLLCom(ClientConfig);
            sllCom.ConnectRemote(ClientConfig.ServerIPAddress, SLL_PORT); 
            
            // IsConnected is set once here from the state right after the connect attempt; nothing
            // in this class refreshes it.
            SLLViewModel = new SLL.SLL_ViewModel
            {
                IsConnected= sllCom.IsConnected(),
                IpAddress = ClientConfig.ServerIPAddress,
                Port = SLL_PORT.ToString()
            };
        }

        public void SendCommand(string command)
        {
            if (sllCom.IsConnected())
            {
                sllCom.SendAlphaSLLMessage(command);
            }
            else
            {
                // The log write runs in the background and is not awaited, so SendCommand returns
                // without waiting for it.
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, "No connection to " + ClientConfig.ServerIPAddress + ":" + SLL_PORT.ToString(), null));
                
                if (DisplayErrorMessages)
                {
                    MessageBox.Show("No connection to " +  ClientConfig.ServerIPAddress + ":" + SLL_PORT.ToString());
                }
            }
        }
    }
}
