/*
 * Copies an SDK call leg into a plain queue item that keeps no reference to the SDK object. dirno
 * is set from from_dirno, so a queued item is keyed by the calling station; the queue list uses
 * that dirno to end the call and to find the caller's cameras.
 */
using static Wamp.Client.WampClient;

namespace BraraFen.Connect.Models
{
    /// <summary>
    /// A call waiting in the operator's queue; dirno is the waiting station.
    /// </summary>
    public class CallLegElement
    {
        public string dirno { get; set; }
        public string call_id { get; set; }
        public string state { get; set; }
        public string reason { get; set; }
        public string from_dirno { get; set; }
        public string to_dirno { get; set; }

        public static CallLegElement NewCallLegElementFromSdkElement(wamp_call_leg_element sdk_element)
        {
            return new CallLegElement
            {
                dirno = sdk_element.from_dirno,
                call_id = sdk_element.call_id,
                state = sdk_element.state,
                reason = sdk_element.reason,
                from_dirno = sdk_element.from_dirno,
                to_dirno = sdk_element.to_dirno
            };
        }
    }
}
