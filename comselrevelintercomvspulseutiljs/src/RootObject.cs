using System.Collections.Generic;

namespace com.selrevel.intercom.vspulse.util.json
{
    /// <summary>
    /// Represents the root object of the JSON data.
    /// </summary>
    public class RootObject
    {
        /// <summary>
        /// Property names are the JSON keys themselves, so renaming or recasing any property in
        /// these classes changes which key it reads. A message usually carries only notify or
        /// reply, and the one that is absent stays null.
        /// </summary>
        public Notify notify { get; set; }
        public Reply reply { get; set; }
    }

    /// <summary>
    /// Represents a change.
    /// </summary>
    public class Change
    {
        public string spath { get; set; }
        public string op { get; set; }
        /// <summary>
        /// Data covers every message shape, so each message fills only the members whose keys it
        /// contains. Reference members stay null and value-type members keep their default when the
        /// key is missing.
        /// </summary>
        public Data data { get; set; }
        public string rpath { get; set; }
        public string crc32 { get; set; }
        /// <summary>
        /// An int, so an absent pos reads as 0, the same as an explicit 0.
        /// </summary>
        public int pos { get; set; }
    }

    /// <summary>
    /// Represents data
    /// </summary>
    public class Data
    {
        public List<Active_call> active_call { get; set; }
        public string call_state { get; set; }
        public string dest_digits { get; set; }
        public string source_digits { get; set; }
        public List<Call> call { get; set; }
        public List<Reg> reg { get; set; }
        public string state { get; set; }
        public CallEnded call_ended { get; set; }
        public Transfer transfer { get; set; }
        public string audio_direction { get; set; }
        public ZapServers zap_servers { get; set; }
        public SipServers sip_servers { get; set; }
        public Media media { get; set; }
        public string display { get; set; }
        public string username { get; set; }
        public string call_type { get; set; }
        public Registrations registrations { get; set; }
        public Calling calling { get; set; }
        /// <summary>
        /// Held as a string here, while Registration.registered is a bool, so the two cannot be
        /// compared or assigned directly.
        /// </summary>
        public string registered { get; set; }
        /// <summary>
        /// A bool, so a missing key reads as false and cannot be told apart from a disabled value.
        /// </summary>
        public bool enabled { get; set; }
        public string duplex_state { get; set; }
        public string mode { get; set; }
        public Directory directory { get; set; }
        public string direction { get; set; }
        public string handle_sid { get; set; }
        public string ipaddress { get; set; }
        public string gain { get; set; }
        public string password { get; set; }
        public DtmfReceived dtmf_received { get; set; }
        public string domain { get; set; }
        public string maximum { get; set; }
        public string start { get; set; }
        public string stop { get; set; }
        public string rep_ref { get; set; }
        public string hardware_id { get; set; }
        public string device_type { get; set; }
        public List<Dir> dir { get; set; }
        /// <summary>
        /// A bool, so an absent key reads as false.
        /// </summary>
        public bool client_io { get; set; }
        public string conversation_mode { get; set; }
        public string contact { get; set; }
        public SipTrunks sip_trunks { get; set; }
        public Forwarding forwarding { get; set; }
    }

    /// <summary>
    /// Represents a forwarding configuration.
    /// </summary>
    public class Forwarding
    {
        public To to { get; set; }
        public bool enabled { get; set; }
    }

    /// <summary>
    /// Represents media.
    /// </summary>
    public class Media
    {
        public string state { get; set; }
        public string audio_direction { get; set; }
        public string duplex_state { get; set; }
    }

    /// <summary>
    /// Represents the registrations.
    /// </summary>
    public class Registrations
    {
        public List<Registration> registration { get; set; }
        public ZapServers zap_servers { get; set; }
        public SipServers sip_servers { get; set; }
    }

    /// <summary>
    /// Represents an event.
    /// </summary>
    public class Event
    {
        public Change change { get; set; }
    }

    /// <summary>
    /// Represents an out.
    /// </summary>
    public class Out
    {
        public Get get { get; set; }
        public RequestLicense request_license { get; set; }
        public CallSetup call_setup { get; set; }
        public Subscribe subscribe { get; set; }
        public CallCtrl call_ctrl { get; set; }
        public CallTransfer call_transfer { get; set; }
        public Edit edit { get; set; }
    }

    /// <summary>
    /// Represents a get.
    /// </summary>
    public class Get
    {
        /// <summary>
        /// A bool, so a reply without this key reads as not ok.
        /// </summary>
        public bool ok { get; set; }
        public string path { get; set; }
        public Data data { get; set; }
    }


    /// <summary>
    /// Represents the list of active calls.
    /// </summary>
    public class Active_call
    {
        public string call_Id { get; set; }
        public string call_state { get; set; }
        public string source { get; set; }
        /// <summary>
        /// An array rather than a List, so a call can list several destinations. This is null when
        /// the key is absent.
        /// </summary>
        public string[] destination { get; set; }
    }

    /// <summary>
    /// Represents a call.
    /// </summary>
    public class Call
    {
        public string username { get; set; }
        public string direction { get; set; }
        public string call_id { get; set; }
        public Media media { get; set; }
        public string global_call_id { get; set; }
        public string display { get; set; }
        public string state { get; set; }
        public string call_type { get; set; }
        public string line_id { get; set; }
        public string overlap_dialing { get; set; }
    }

    /// <summary>
    /// Represents a transfer event.
    /// </summary>
    public class Transfer
    {
        public string state { get; set; }
        public string direction { get; set; }
    }

    /// <summary>
    /// Represents a sip server.
    /// </summary>
    public class SipServers
    {
        public List<Reg> reg { get; set; }
    }

    /// <summary>
    /// Represents a reg.
    /// </summary>
    public class Reg
    {
        public string username { get; set; }
        public string contact { get; set; }
        public string display { get; set; }
    }

    /// <summary>
    /// Represents a registration.
    /// </summary>
    public class Registration
    {
        public string domain { get; set; }
        /// <summary>
        /// A bool, so a missing key reads as unregistered.
        /// </summary>
        public bool registered { get; set; }
    }

    /// <summary>
    /// Represents a subscribe.
    /// </summary>
    public class Subscribe
    {
        public bool ok { get; set; }
        public string subId { get; set; }
    }

    /// <summary>
    /// Represents a call.
    /// </summary>
    public class Calling
    {
        public List<Call> call { get; set; }
    }

    /// <summary>
    /// Represents a successful result.
    /// </summary>
    public class Ok
    {
        /// <summary>
        /// An int, so a missing key reads as 0.
        /// </summary>
        public int server_connection { get; set; }
        public string call_id { get; set; }
        public string global_call_id { get; set; }
    }

    /// <summary>
    /// Represents a response to the query
    /// </summary>
    public class Reply
    {
        public string @ref { get; set; }
        public List<Out> @out { get; set; }
    }

    /// <summary>
    /// Represents a directory.
    /// </summary>
    public class Directory
    {
        public List<Dir> dir { get; set; }
    }

    /// <summary>
    /// Represents a dir.
    /// </summary>
    public class Dir
    {
        public string feature { get; set; }
        public string display { get; set; }
        public string username { get; set; }
    }

    /// <summary>
    /// Represents the DTMF received.
    /// </summary>
    public class DtmfReceived
    {
        public string digit { get; set; }
        public string call_id { get; set; }
        public string method { get; set; }
    }

    /// <summary>
    /// Represents a notify.
    /// </summary>
    public class Notify
    {
        public List<Event> @event { get; set; }
        public string @ref { get; set; }
    }

    /// <summary>
    /// Represents a zap servers.
    /// </summary>
    public class ZapServers
    {
        public List<Reg> reg { get; set; }
    }

    /// <summary>
    /// Represents a request license.
    /// </summary>
    public class RequestLicense
    {
        public Ok ok { get; set; }
    }

    /// <summary>
    /// Represents a call setup.
    /// </summary>
    public class CallSetup
    {
        /// <summary>
        /// A public field rather than a property, unlike every other member here. A serializer that
        /// maps only properties would leave it null.
        /// </summary>
        public Ok ok;
        public string call_id { get; set; }
    }

    /// <summary>
    /// Represents a call control.
    /// </summary>
    public class CallCtrl
    {
        public Ok ok { get; set; }
    }

    /// <summary>
    /// Represents a call transfer.
    /// </summary>
    public class CallTransfer
    {
        public Ok ok { get; set; }
    }

    /// <summary>
    /// Represents a edit.
    /// </summary>
    public class Edit
    {
        public bool ok { get; set; }
    }

    /// <summary>
    /// Represents a call end event.
    /// </summary>
    public class CallEnded
    {
        public string reason { get; set; }
    }

    /// <summary>
    /// Represents a forwarding destination.
    /// </summary>
    public class To
    {
        public string username { get; set; }
    }
    public class SipTrunk
    {
        /// <summary>
        /// Unlike Data, trunk members carry no [DataMember]-style attributes, so they bind by name
        /// alone, exactly as the other classes do.
        /// </summary>
        public string host { get; set; }
        public NumberRange number_range { get; set; }
        public string id { get; set; }
        public string display { get; set; }
        /// <summary>
        /// An int, so a missing port reads as 0 rather than any default port.
        /// </summary>
        public int port { get; set; }
    }

    public class NumberRange
    {
        /// <summary>
        /// start and stop are strings, so leading zeros survive: "0100" stays "0100" and does not
        /// become 100. Comparing them as numbers needs an explicit parse.
        /// </summary>
        public string start { get; set; }
        public string stop { get; set; }
    }

    public class SipTrunks
    {
        /// <summary>
        /// The key is singular, but it holds the whole list of trunks. It is null when no trunks
        /// are sent.
        /// </summary>
        public List<SipTrunk> sip_trunk { get; set; }
    }

}
