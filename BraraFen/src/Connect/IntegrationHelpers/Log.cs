using System;
using System.Collections.Generic;
using System.Linq;
using BraraFen.Connect.Models;
using static Wamp.Client.WampClient;

namespace BraraFen.Connect.IntegrationHelpers
{
    public static class Log
    {
        /// <summary>
        /// Stores one call history entry made from a CONNECT call or call leg event (or a ready
        /// CallLog) and raises logEvent with it. Name and location come from the registered device
        /// of the caller; overrideReason, when given, replaces the reason. Nothing is stored
        /// without a context or for another kind of sender.
        /// </summary>
        public static void RecordCallLog(object sender, ref List<Device> registeredDevices, ref ConnectContext context, ref EventHandler<CallLog> logEvent, string overrideReason)
        {
            if (context == null)
                return;

            CallLog entry;
            if (sender is wamp_call_element call)
            {
                entry = new CallLog
                {
                    FromDirno = call.from_dirno,
                    ToDirno = call.to_dirno,
                    AnsweredByDirno = call.state == "in_call" ? call.to_dirno_current : "",
                    State = call.state,
                    Reason = call.state
                };
            }
            else if (sender is wamp_call_leg_element leg)
            {
                entry = new CallLog
                {
                    FromDirno = leg.from_dirno,
                    ToDirno = leg.to_dirno,
                    AnsweredByDirno = "",
                    State = leg.state,
                    Reason = string.IsNullOrEmpty(leg.reason) ? leg.state : leg.reason
                };
            }
            else if (sender is CallLog callLog)
            {
                entry = callLog;
            }
            else
            {
                return;
            }

            if (!(sender is CallLog))
            {
                string from = entry.FromDirno;
                Device caller = registeredDevices?.FirstOrDefault(d => d.dirno == from);
                entry.Time = DateTime.Now;
                entry.CallType = "call";
                entry.DeviceName = caller?.name;
                entry.Location = caller?.location;
                entry.sender = sender;
            }
            if (!string.IsNullOrEmpty(overrideReason))
                entry.Reason = overrideReason;

            context.CallLogs.Add(entry);
            context.SaveChanges();
            logEvent?.Invoke(sender, entry);
        }
    }
}
