/*
 * Holds one call's details as four settable string properties, with no checks or logic.
 */
namespace BraraFen.ZenreMex
{
    public class CallElement
    {
        public string from_dirno { get; set; }
        public string to_dirno { get; set; }
        public string state { get; set; }
        public string call_id { get; set; }
    }
}
