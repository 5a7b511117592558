/*
 * Keeps a TCP link to a controller and splits its incoming text into separate JSON messages.
 * StartListening starts a background thread running Listen. Listen connects, raises the up event,
 * then reads lines and raises the data event for each brace-balanced object it finds. Connection
 * failures and end of stream raise the down event. Write sends UTF-8 text on the same stream from
 * the caller's thread. The listener loop and the stop methods share IsConnected, _tcpClient and
 * _ZAP_NetStream across threads, and StartListening may be called again only once the earlier
 * thread has ended.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LogManager;

namespace ZenreMex.Zap.Client
{
	/// <summary>
	/// Contract for a controller connection: the owner subscribes to the three events, calls
	/// StartListening, and later calls one of the stop methods.
	/// </summary>
	internal abstract class ZAP_NetConnection
	{
		public delegate void ZAP_NetConnectionUpHandler();

		public delegate void ZAP_NetConnectionDownHandler(string message);

		public delegate void ZAP_DataMessageReceivedHandler(string message);

		public abstract event ZAP_NetConnectionUpHandler OnZAP_NetClientConnectionUp;
		public abstract event ZAP_NetConnectionDownHandler OnZAP_NetClientConnectionDown;
		public abstract event ZAP_DataMessageReceivedHandler OnZAP_DataMessageReceivedHandler;
		internal abstract void StartListening();
		internal abstract void StopListen();
		internal abstract void SafeStopListen();
		internal abstract bool Write(string cmd);
		public abstract void Dispose();
	}

	internal class ZAP_TCPClient : ZAP_NetConnection, IDisposable
	{
		/// <summary>
		/// Set by the constructor, where IPAddress.Parse throws on an unparseable string rather
		/// than leaving this null.
		/// </summary>
		private IPAddress _ZAP_Controller_IP_Addr 
			= null;
		private readonly int _ZAP_Controller_PortNo 
			= ZAP_CONTROLLER_TCP_PORT;

		// Internal IC-Edge ZAP TCP listener port
		private const Int32 ZAP_CONTROLLER_TCP_PORT = 50004;

		// Main ZAP listener thread
		private Thread _listenThread;
		/// <summary>
		/// Set only by AbortThread; it keeps Listen from raising a second down event and calling
		/// StopListen after a forced abort.
		/// </summary>
		private bool _aborting = false;

		private TcpClient _tcpClient;
		private NetworkStream _ZAP_NetStream;
		private readonly Encoding _messageEncoding = Encoding.UTF8;

		/// <summary>
		/// Written by the listener thread and by the stop methods on other threads; the read loop
		/// checks it before each line.
		/// </summary>
		private bool IsConnected = false;

		/// <summary>
		/// Handlers for these events run on the listener thread, not on the thread that called
		/// StartListening.
		/// </summary>
		public override event ZAP_NetConnectionUpHandler OnZAP_NetClientConnectionUp;
		public override event ZAP_NetConnectionDownHandler OnZAP_NetClientConnectionDown;
		public override event ZAP_DataMessageReceivedHandler OnZAP_DataMessageReceivedHandler;

		/// <summary>
		/// A port of zero or below falls back to the default, so 0 or -1 both select 50004.
		/// </summary>
		internal ZAP_TCPClient(string controllerIp, int controllerPort)
		{
			_ZAP_Controller_IP_Addr = IPAddress.Parse(controllerIp);
			
			if (controllerPort>0)
				_ZAP_Controller_PortNo = controllerPort;
			else
				_ZAP_Controller_PortNo = ZAP_CONTROLLER_TCP_PORT;
		}

		/// <summary>
		/// If _tcpClient is still set from an earlier run, no new connection is made, and that
		/// client's current Connected state decides what happens next.
		/// </summary>
		private void Listen()
		{
			string statusMessage = "";

			try
			{
				if (_tcpClient == null)
				{
					if (_ZAP_Controller_IP_Addr != null)
					{
						// Note that TcpClient.Connect() also opens the connection!
						_tcpClient = new TcpClient();
						_tcpClient.Connect(_ZAP_Controller_IP_Addr, _ZAP_Controller_PortNo);
					}
				}
			}
			catch (Exception e)
			{
				LogMan.Instance.Log("ZAP_TCPClient.Listen(Start): " + e.ToString());
				statusMessage =
					"Error: Exeption while Trying to connect to the Server:\r\n " +
					e.Message;
				OnZAP_NetClientConnectionDown?.Invoke(statusMessage);
				return;
			}
			if (_tcpClient == null)
			{
				statusMessage = "System Error: Not able to make TCP Connection to the Server";
				OnZAP_NetClientConnectionDown?.Invoke(statusMessage);
				return;
			}

			// Covers a Connect that returned without a connection, and a reused client whose
			// socket has closed.
			if (_tcpClient.Connected)
			{
				try
				{
					_ZAP_NetStream = _tcpClient.GetStream();
				}
				catch (Exception e)
				{
					LogMan.Instance.Log("ZAP_TCPClient.Listen. GetStream: " + e.ToString());
					statusMessage = "System Error: Not able to make TCP Stream:\r\n " + e.Message;
					OnZAP_NetClientConnectionDown?.Invoke(statusMessage);
					return;
				}
				IsConnected = true;
			}
			else
			{
				statusMessage = "System Error: Not able to make TCP Connection to the Server";
				OnZAP_NetClientConnectionDown?.Invoke(statusMessage);
				return;
			}

			bool endListen = false;
			try
			{
				// The reader is not disposed here; the stream is closed by StopListen.
				StreamReader sr = new StreamReader(_ZAP_NetStream, _messageEncoding);

				OnZAP_NetClientConnectionUp?.Invoke();

				string received = string.Empty;

				while (IsConnected && !endListen)
				{
					// Blocks until a line arrives, and null means the peer closed the stream. The
					// line terminator is dropped, so buffered lines are joined without it.
					string line = sr.ReadLine();
					if (line != null)
					{
						received += line;

						// Parsing starts only once the buffer holds both braces and a form feed;
						// until then the text stays buffered for the next read.
						if (received.Contains("{") && received.Contains("}") && received.Contains("\f"))
						{
							int i = 0;
							int numOfBrackets = 0;
							bool firstBracketChecked = false;
							bool lastBracketChecked = false;
							string json = string.Empty;

							// For example, received "x{"a":{}}\f{"b"": 'x' is skipped, depth goes
							// 1,2,1,0, and "{"a":{}}" is raised. The remainder "\f{"b"" is
							// rescanned from index 0, reaches depth 1 and ends, so it stays in
							// received until later lines close it.
							while (i < received.Length)
							{
								if (received[i] == '{')
								{
									numOfBrackets++;
									firstBracketChecked = true;
								}
								else if (received[i] == '}')
								{
									numOfBrackets--;
									lastBracketChecked = true;
								}
								if (firstBracketChecked)
								{
									json += received[i];
								}
								i++;

								if ((numOfBrackets == 0) && firstBracketChecked && lastBracketChecked)
								{
									OnZAP_DataMessageReceivedHandler?.Invoke(json);

									// Drops the consumed object so the next scan starts at the
									// remaining text.
									if (i < received.Length)
									{
										received = received.Substring(i);
									}
									else
									{
										received = string.Empty;
									}
									json = string.Empty;
									i = 0;
									firstBracketChecked = false;
									lastBracketChecked = false;
								}
							}
						}
					}
					else
					{
						LogMan.Instance.Log("Exception catched in ZAP_TCPClient.Listen: line = se.ReadLine() returns null");
						statusMessage = "System Error: NULL string from stream";
						OnZAP_NetClientConnectionDown?.Invoke(statusMessage);
						// StopListen closes the socket here; setting endListen keeps the block
						// after the loop from raising the down event twice.
						StopListen();
						endListen = true;
					}
				}
			}
			catch (Exception e)
			{
				// Catches read failures, such as the stream being closed by StopListen from
				// another thread. No down event is raised here; the block after the loop raises
				// it.
				LogMan.Instance.Log("Exception catched in ZAP_TCPClient.Listen: " + e.ToString());
			}
			LogMan.Instance.Log("Stopped Listening...");
			// _aborting is set only by AbortThread, so a normal end of the loop reports the link
			// as down and closes the socket, unless the loop already did so on a closed stream.
			if (!_aborting && !endListen) // Don't need to call this when host app explicitly calling abort.
			{
				statusMessage = "ZAP_TCPClient.Listen has been aborted";
				OnZAP_NetClientConnectionDown?.Invoke(statusMessage);
				StopListen();
			}
			// Marks the link down on every exit through here, including after an abort, when
			// StopListen was skipped.
			IsConnected = false;
		}
		/// <summary>
		/// Returns as soon as the thread starts, and the connection result arrives through the
		/// events. A failure to create or start the thread is logged, not thrown.
		/// </summary>
		internal override void StartListening()
		{
			LogMan.Instance.Log("ZAP_NetTCPClient.StartListening()");

			if (_listenThread != null)
			{
				if (_listenThread.IsAlive)
				{
					throw (new Exception("Trying to start a new ZAP Listen Thread on an already running thread. Make sure the thread is stopped before starting a new one."));
				}
			}

			try
			{
				// Being a background thread, it does not keep the process alive on exit.
				_listenThread = new Thread(new ThreadStart(this.Listen))
				{
					Name = "IC-Edge Controller Listener",
					IsBackground = true
				};

				_listenThread.Start();
			}
			catch (Exception e)
			{
				LogMan.Instance.Log("ZAP_NetTCPClient.StartListening() exception: " + e.ToString());
			}
		}

		// Stop and close socket connection completely.
		internal override void StopListen()
		{
			// The stream and client are closed whenever a client is held, also after SafeStopListen has
			// cleared the flag; the references are cleared in every case, so a later StartListening
			// creates a fresh TcpClient.
			if (_tcpClient != null)
			{
				try
				{
					LogMan.Instance.Log("ZAP_NetTCPClient: ZAP_NetStream.Close() called.");
					_ZAP_NetStream?.Close();
				}
				catch (Exception e)
				{
					LogMan.Instance.Log("Exception while forcible closing the ZAP stream and releasing resources: " + e.ToString());
				}
				try
				{
					LogMan.Instance.Log("ZAP_NetTCPClient: _tcpClient.Close() called.");
					_tcpClient.Close();
				}
				catch (Exception e)
				{
					LogMan.Instance.Log("Exception while forcible closing the ZAP connection and releasing resources: " + e.ToString());
				}

				IsConnected = false;
			}
			_ZAP_NetStream = null;
			_tcpClient = null;
		}

		// Clears the flag checked by the listener loop; the thread ends
		// after the next line has been read from the stream.
		internal override void SafeStopListen()
		{
			IsConnected = false;
		}

		/// <summary>
		/// Forces the listener thread to end and waits at most 500 ms for it. The socket is left
		/// open, so StopListen is still needed to close it.
		/// </summary>
		void AbortThread()
		{
			_aborting = true;
			if (_listenThread != null)
			{
				try
				{
					if (_listenThread.IsAlive)
					{
						_listenThread.Abort();
						_listenThread.Join(500);
					}
				}
				catch (Exception e)
				{
					LogMan.Instance.Log("Exception while forcible closing the ZAP connection and releasing resources: " + e.ToString());
				}
			}
		}

		internal override bool Write(string cmd)
		{
			// No terminator is appended, so any framing the controller expects has to be in cmd.
			byte[] buf = _messageEncoding.GetBytes(cmd);
			bool success = false;

			// Returns false without sending when no stream is open; an exception from the write
			// itself reaches the caller.
			// The field is read once, as the listener thread may clear it in StopListen meanwhile.
			NetworkStream stream = _ZAP_NetStream;
			if (stream != null && stream.CanWrite)
			{
				stream.Write(buf, 0, buf.Length);
				LogMan.Instance.Log("PC->IC-Edge: " + cmd);
				success = true;
			}

			return success;
		}

		/// <summary>
		/// Releases nothing; the socket is closed only through StopListen.
		/// </summary>
		public override void Dispose()
		{
		}
	}
}
