/*
 * Holds one device's IP address, directory number and display name as plain properties over
 * private fields; any value, null included, is stored unchanged without checks.
 */
namespace ZenreMex.Zap.Client
{
    public class CSIP_Device
    {
        //device IP 

        private string _IP_Addr;
        public string IP_Addr
        { get { return _IP_Addr; } set { _IP_Addr = value; } }

        //device dir number 

        private string _dirNo;
        public string dirNo
        { get { return _dirNo; } set { _dirNo = value; } }

        //device display name 
        
        private string _display;
        public string display
        { get { return _display; } set { _display = value; } }
    }
}
