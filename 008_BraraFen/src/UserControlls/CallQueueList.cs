using System.Windows.Controls;

namespace BraraFen.UserControlls
{
    /// <summary>
    /// The list of queued calls in the call popup. Only declared so far; its list and buttons are
    /// not written yet.
    /// </summary>
    public partial class CallQueueList : UserControl
    {
        public CallQueueList()
        {
        }
    }
}
