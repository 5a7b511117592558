using System;
using System.Collections.Generic;
using System.Linq;
using com.selrevel.intercom.vspulse.util.json;
using LogManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenreMex.Zap.Client
{
	/// <summary>
	/// Public face of the IC-Edge controller connection. Requests are single JSON objects
	/// {"ref": ..., "&lt;command&gt;": {...}} with the command named as Out names it; SendMessage ends
	/// each with a form feed. Frames from the controller arrive split by ZAP_TCPClient, are read into
	/// RootObject and raised as the events below, all on the listener thread.
	/// </summary>
	public class ZAP_NetClient : IDisposable
	{
		public delegate void TCPConnectingHandler(int attemptCount);
		public delegate void TCPConnectionUpHandler();
		public delegate void TCPConnectionDownHandler(string message);
		public delegate void SubscribeAckHandler();
		public delegate void SIP_UpdateRegistrationHandler(string userName, string ipAddr, string displayName, bool dereg);
		public delegate void SIP_UpdateCallInformationHandler(string src, string dst, string state, string callId);
		public delegate void SIP_RegistrationListHandler(CSIP_RegistrationListEvent sip_reg_list);
		public delegate void KeepAliveReplyHandler();
		public delegate void DialDigitsHandler(string callId, bool sourceDigits, string digits);

		public event TCPConnectingHandler OnTCPConnecting;
		public event TCPConnectionUpHandler OnTCPConnectionUp;
		public event TCPConnectionDownHandler OnTCPConnectionDown;
		public event SubscribeAckHandler OnSubscribeRegistrationInfoAckHandler;
		public event SubscribeAckHandler OnSubscribeCallInfoAckHandler;
		public event SIP_UpdateRegistrationHandler OnSIP_UpdateRegistrationHandler;
		public event SIP_UpdateCallInformationHandler OnSIP_UpdateCallInformationHandler;
		public event SIP_RegistrationListHandler OnSIP_RegistrationListReceived;
		// No request this client builds is answered by a keep-alive reply, so nothing raises it.
#pragma warning disable 0067
		public event KeepAliveReplyHandler OnKeepAliveReplyHandler;
#pragma warning restore 0067
		public event DialDigitsHandler OnDialDigitsHandler;

		// Paths of the controller's data the client subscribes to or reads.
		private const string PATH_ACTIVE_CALL = "/active_call";
		private const string PATH_SIP_SERVERS = "/sip_servers";

		// Fixed refs, so a subscribe ack (which names no path) tells which subscription it answers.
		private const string REF_SUBSCRIBE_ACTIVE_CALL = "subscribe_active_call";
		private const string REF_SUBSCRIBE_SIP_SERVERS = "subscribe_sip_servers";
		private const string REF_GET_SIP_SERVERS = "get_sip_servers";

		// A registration change with this op reports the device as gone.
		private const string OP_DELETE = "delete";

		private readonly ZAP_TCPClient _connection;
		private int _connectAttempts = 0;

		public bool IsConnected { get; private set; } = false;

		public ZAP_NetClient(string server, int port)
		{
			_connection = new ZAP_TCPClient(server, port);
			_connection.OnZAP_NetClientConnectionUp += Connection_Up;
			_connection.OnZAP_NetClientConnectionDown += Connection_Down;
			_connection.OnZAP_DataMessageReceivedHandler += Connection_DataMessageReceived;
		}

		public void Connect()
		{
			_connectAttempts++;
			OnTCPConnecting?.Invoke(_connectAttempts);
			_connection.StartListening();
		}

		public bool SendMessage(string message)
		{
			return _connection.Write(message + "\f");
		}

		public void SafeStopListen()
		{
			_connection.SafeStopListen();
		}

		/// <summary>
		/// Detaches from the connection first, so a disposed client raises no further events, then
		/// closes it.
		/// </summary>
		public void Dispose()
		{
			_connection.OnZAP_NetClientConnectionUp -= Connection_Up;
			_connection.OnZAP_NetClientConnectionDown -= Connection_Down;
			_connection.OnZAP_DataMessageReceivedHandler -= Connection_DataMessageReceived;
			_connection.StopListen();
			_connection.Dispose();
			IsConnected = false;
		}

		public string ZAP_CallSetup(string from, string to, string id)
		{
			return Request(id, "call_setup", new JObject { ["source"] = from, ["destination"] = new JArray(to) });
		}

		public string ZAP_HangUp(string callId)
		{
			return Request(callId, "call_ctrl", new JObject { ["call_id"] = callId, ["action"] = "hangup" });
		}

		public string ZAP_SubscribeChangeActiveCalls()
		{
			return Request(REF_SUBSCRIBE_ACTIVE_CALL, "subscribe", new JObject { ["path"] = PATH_ACTIVE_CALL });
		}

		public string ZAP_SubscribeChange_SIP_Servers()
		{
			return Request(REF_SUBSCRIBE_SIP_SERVERS, "subscribe", new JObject { ["path"] = PATH_SIP_SERVERS });
		}

		public string ZAP_Request_SIP_Servers()
		{
			return Request(REF_GET_SIP_SERVERS, "get", new JObject { ["path"] = PATH_SIP_SERVERS });
		}

		private static string Request(string reference, string command, JObject arguments)
		{
			return new JObject { ["ref"] = reference, [command] = arguments }.ToString(Formatting.None);
		}

		private void Connection_Up()
		{
			IsConnected = true;
			OnTCPConnectionUp?.Invoke();
		}

		private void Connection_Down(string message)
		{
			IsConnected = false;
			OnTCPConnectionDown?.Invoke(message);
		}

		private void Connection_DataMessageReceived(string message)
		{
			LogMan.Instance.Log("IC-Edge->PC: " + message);
			RootObject root;
			try
			{
				root = JsonConvert.DeserializeObject<RootObject>(message);
			}
			catch (JsonException e)
			{
				LogMan.Instance.Log("ZAP_NetClient: message is not valid JSON: " + e.Message);
				return;
			}
			if (root?.reply != null)
				HandleReply(root.reply);
			if (root?.notify != null)
				HandleNotify(root.notify);
		}

		private void HandleReply(Reply reply)
		{
			foreach (Out result in reply.@out ?? new List<Out>())
			{
				if (result.subscribe != null && result.subscribe.ok)
				{
					if (reply.@ref == REF_SUBSCRIBE_ACTIVE_CALL)
						OnSubscribeCallInfoAckHandler?.Invoke();
					else if (reply.@ref == REF_SUBSCRIBE_SIP_SERVERS)
						OnSubscribeRegistrationInfoAckHandler?.Invoke();
				}
				else if (result.get != null && result.get.ok && result.get.path == PATH_SIP_SERVERS)
				{
					CSIP_RegistrationListEvent list = new CSIP_RegistrationListEvent();
					foreach (Reg reg in result.get.data?.reg ?? new List<Reg>())
						list.addRegistration(reg.username, IpFromContact(reg.contact), reg.display);
					OnSIP_RegistrationListReceived?.Invoke(list);
				}
			}
		}

		/// <summary>
		/// A change carrying active_call reports call states; one carrying reg reports registrations
		/// (op "delete" when the device went away); source_digits or dest_digits on a call change
		/// are the digits dialled on that call.
		/// </summary>
		private void HandleNotify(Notify notify)
		{
			foreach (Event ev in notify.@event ?? new List<Event>())
			{
				Data data = ev?.change?.data;
				if (data == null)
					continue;

				foreach (Active_call call in data.active_call ?? new List<Active_call>())
					OnSIP_UpdateCallInformationHandler?.Invoke(call.source, call.destination?.FirstOrDefault(), call.call_state, call.call_Id);

				foreach (Reg reg in data.reg ?? new List<Reg>())
					OnSIP_UpdateRegistrationHandler?.Invoke(reg.username, IpFromContact(reg.contact), reg.display, ev.change.op == OP_DELETE);

				string callId = data.active_call?.FirstOrDefault()?.call_Id;
				if (data.source_digits != null)
					OnDialDigitsHandler?.Invoke(callId, true, data.source_digits);
				if (data.dest_digits != null)
					OnDialDigitsHandler?.Invoke(callId, false, data.dest_digits);
			}
		}

		/// <summary>
		/// The host part of a SIP contact: "sip:201@127.0.0.5:5060;transport=udp" gives "127.0.0.5".
		/// </summary>
		private static string IpFromContact(string contact)
		{
			if (string.IsNullOrEmpty(contact))
				return contact;
			string host = contact.Substring(contact.IndexOf('@') + 1);
			if (host.StartsWith("sip:"))
				host = host.Substring(4);
			int end = host.IndexOfAny(new[] { ':', ';', '>' });
			return end < 0 ? host : host.Substring(0, end);
		}
	}
}
