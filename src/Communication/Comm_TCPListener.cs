/*
 * Accepts TCP connections on a port on all local interfaces and passes traffic between the owning
 * Comm_Base and every accepted client. Connect starts the listener and arms one asynchronous
 * accept. OnAcceptClient wraps each new socket in a Comm_TCPAccepted, stores it in the locked
 * client list and re-arms the accept. Packets popped from the base queue go to every client, and
 * packets received from a client are reported through the base. A lost client raises ClientLost
 * and is removed, and Disconnect stops the listener and all clients.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Generic;

using CutterProtocol2.Types;

namespace CutterProtocol2.Communication
{
	/// <summary>
	/// The return value matters only for AcceptClient, where false makes the listener stop the new
	/// client; ClientLost ignores it.
	/// </summary>
	public delegate bool AcceptClientDelegate(Comm_TCPAccepted client);
	public class Comm_TCPListener : Comm_Base
	{
		private ushort mPort;
		private IAsyncResult mResult;
		private TcpListener mListener;

		private List<Comm_TCPAccepted> mClients = new List<Comm_TCPAccepted>();

		private AsyncCallback mCallback;

		public event AcceptClientDelegate AcceptClient;
		public event AcceptClientDelegate ClientLost;

		public ushort Port { get { return mPort; } }

		#region Constructor
		public Comm_TCPListener(ushort port)
			: base(0)
		{
			mPort = port;
			mCallback = new AsyncCallback(OnAcceptClient);
		}
		#endregion

		#region Communication calls
		/// <summary>
		/// A second call while listening returns false, and a start failure is reported through
		/// _Exception and leaves the state Disconnected.
		/// </summary>
		protected override bool Connect()
		{
			try
			{
				if (mListener != null)
				{
					return false;
				}

				State = ConnectionState.Connecting;

				mListener = new TcpListener(IPAddress.Any, mPort);
				mListener.Start();

				mResult = mListener.BeginAcceptTcpClient(mCallback, null);

				State = ConnectionState.Connected;
			}
			catch (Exception ex)
			{
				_Exception(ex);
				State = ConnectionState.Disconnected;
				return false;
			}

			return true;
		}
		protected override bool Disconnect()
		{
			bool ret = true;

			try
			{
				// The field is cleared first, so the pending accept that stopping completes is
				// not armed again.
				TcpListener listener = mListener;
				mListener = null;
				listener.Stop();
			}
			catch (Exception ex)
			{
				_Exception(ex);
				ret = false;
			}

			try
			{
				Comm_TCPAccepted[] clients = Clients;
				foreach (Comm_TCPAccepted client in clients)
				{
					client.Stop();
				}
			}
			catch (Exception ex)
			{
				_Exception(ex);
				ret = false;
			}

			mListener = null;

			State = ConnectionState.Disconnected;

			return ret;
		}
		/// <summary>
		/// The max wait is ignored because Connect finishes synchronously, so the state already
		/// holds the result.
		/// </summary>
		protected override bool WaitConnect(TimeSpan max)
		{
			return State == ConnectionState.Connected;
		}
		protected override bool SendPackets()
		{
			Packet packet;
			bool ret = true;
			while ((packet = _PopPacket()) != null)
			{
				Comm_TCPAccepted[] clients = Clients;
				foreach (Comm_TCPAccepted client in clients)
				{
					// PushPacket stands before && so that a failing client does not keep the
					// packet from later clients; the result is false if any push failed.
					ret = client.PushPacket(packet) && ret;

				}
			}
			return ret;
		}

		#endregion

		// This method is used to return copy of clients, in critical part of code
		public Comm_TCPAccepted[] Clients
		{
			get
			{
				Comm_TCPAccepted[] ret;
				lock (mClients)
				{
					ret = mClients.ToArray();
				}
				return ret;
			}
		}
		private void OnAcceptClient(IAsyncResult res)
		{
			TcpClient client;
			try
			{
				// A null field means Disconnect ran; returning here leaves the accept unarmed, so
				// the listener stays stopped.
				if (mListener == null)
				{
					return;
				}
				client = mListener.EndAcceptTcpClient(res);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message + ex.StackTrace);
				client = null;
			}

			// A failed EndAcceptTcpClient only skips this client, and the accept below is still
			// re-armed.
			if (client != null)
			{
				try
				{
					Comm_TCPAccepted tcpClient = new Comm_TCPAccepted(client);
					tcpClient.Disconnected += new NotifyDelegate(acc_Disconnected);
					tcpClient.PacketReceived += new NotifyDelegate(acc_PacketReceived);

					lock (mClients)
					{
						mClients.Add(tcpClient);
					}
					// Reading starts only now, so every packet and a loss reach the handlers.
					tcpClient.BeginRead();

					try
					{
						if (AcceptClient != null)
						{
							// If the handler answers false, the client is stopped right after it
							// was added and began reading.
							if (!AcceptClient(tcpClient))
							{
								tcpClient.Stop();
							}
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.Message + ex.StackTrace);
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message + ex.StackTrace);
				}
			}

			try
			{
				// If re-arming throws, the whole listener is stopped through Stop().
				mResult = mListener.BeginAcceptTcpClient(mCallback, null);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message + ex.StackTrace);
				Stop();
			}
		}
		private void acc_PacketReceived(ICommunication comm)
		{
			_PacketReceivedAsync(comm);
		}
		private void acc_Disconnected(ICommunication comm)
		{
			// Notify about client disconnection
			try
			{
				// ClientLost runs before removal, so the handler still finds the client in
				// Clients, and its exceptions do not prevent the removal below.
				if (ClientLost != null)
				{
					ClientLost((Comm_TCPAccepted)comm);
				}
			}
			catch (Exception ex)
			{
				_Exception(ex);
			}

			// Remove client and stop communication with it
			try
			{
				lock (mClients)
				{
					mClients.Remove((Comm_TCPAccepted)comm);
				}
				comm.Stop();
			}
			catch (Exception ex)
			{
				_Exception(ex);
			}
		}
		public override string ToString()
		{
			return "TCP Listener @ " + mPort;
		}
	}
}
