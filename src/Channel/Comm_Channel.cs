using System;
using System.Collections.Generic;
using CutterProtocol2.Types;

namespace CutterProtocol2.Channel
{
	/// <summary>
	/// Comm Channel on the PC
	/// Allows, and handles, communications between
	/// the PC and the rest of the Blades/devices
	/// </summary>
	public class Comm_Channel : IChannel, IDisposable
	{
		private SlotManager mSlotManager = new SlotManager (64);
		/// <summary>
		/// Passed to the slot manager when matching responses. Changing it affects which replies
		/// slots accept.
		/// </summary>
		private ushort mMyAddress = Defines.Address_PCIWantThisPacket;
		/// <summary>
		/// Every error-reply kind is enabled by default. Each kind is tested as a separate flag
		/// before its reply is sent.
		/// </summary>
		private ErrorResponses mErrorPackets = ErrorResponses.All;
		private ICommunication mCommunication;
		private bool mDisposed;

		/// <summary>
		/// List of devices, hashed by their Blade's address
		/// </summary>
		protected volatile Dictionary<ushort, List<IDevice>> mDevices = new Dictionary<ushort, List<IDevice>>(32);

		#region Static part
		/// <summary>
		/// Keyed by the request code of an incoming reply. Only entries set to true cause a resend,
		/// and codes not listed are handled like false.
		/// </summary>
		private static Dictionary<byte, bool> mRetryOnError = new Dictionary<byte, bool>();
		static Comm_Channel()
		{
			InitializeRetryDict();
		}
		/// <summary>
		/// Dictionary.Add throws on a duplicate key, so this must run only once. The static
		/// constructor already calls it.
		/// </summary>
		protected static void InitializeRetryDict()
		{
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_RX_OVERFLOW, false); //Ignore
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_TX_OVERFLOW, false); //Ignore
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_GEN_ERR, false); //Ignore
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_DEVRQ_ERR, false); //Ignore
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_DEVID_ERR, false); //Ignore
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_DATABLOCK_ERR, true); //Retry (dont remove it from the queue)
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_PAR_OUTOFRAN, false); //Ignore
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_DATA_ERR, false); //Ignore
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_RX_TIMEOUT, true); //Retry (dont remove it from the queue)
			mRetryOnError.Add((byte)GlobalDefinitons.STAT_DEVICE_ERR, false); //Ignore
		}
		#endregion

		#region ChannelMethods
		public bool AnyFreeSlot
		{
			get { return mSlotManager.AnyFreeSlot; }
		}
		#region Async-Async
		public AsyncResult SendRequestAsync(ushort target, byte request, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(target, mMyAddress, Defines.RouteFlags_OriginAndTerminationResponses, request, null, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ushort target, byte request, byte[] data, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(target, mMyAddress, Defines.RouteFlags_OriginAndTerminationResponses, request, data, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ushort target, ushort source, byte request, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(target, source, Defines.RouteFlags_OriginAndTerminationResponses, request, null, timeout, retries);

		}
		public AsyncResult SendRequestAsync(ushort target, ushort source, byte request, byte[] data, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(target, source, Defines.RouteFlags_OriginAndTerminationResponses, request, data, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ushort target, RouteFlags routeDir, byte request, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(target, mMyAddress, routeDir, request, null, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ushort target, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(target, mMyAddress, routeDir, request, data, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ushort target, ushort source, RouteFlags routeDir, byte request, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(target, source, routeDir, request, null, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ushort target, ushort source, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries)
		{
			if (!IsConnected)
			{
				return AsyncResult.Disconnected;
			}

			// A target with no registered device is refused before any slot is taken or anything
			// is sent. Both null and empty count as none.
			IDevice[] devs = GetDevicesById(target);
			if (devs == null)
			{
				return AsyncResult.NoDevices;
			}
			else
			{
				if (devs.Length < 1)
				{
					return AsyncResult.NoDevices;
				}
			}

			Packet pck = new Packet(target, source, routeDir, 0, request, data);

			AsyncDevicesSlot slot = new AsyncDevicesSlot(pck, timeout, retries, devs);

			// The slot is registered before the packet is pushed, so a reply that comes back at
			// once can be matched to it.
			if (!mSlotManager.AddSlot(mCommunication, slot))
			{
				return AsyncResult.SlotsFull;
			}

			if (!mCommunication.PushPacket(pck))
			{
				return AsyncResult.SendingFailed;
			}

			return AsyncResult.Ok;
		}
		#endregion
		#region Async-Handlers
		public AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, byte request, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(handler, target, mMyAddress, Defines.RouteFlags_OriginAndTerminationResponses, request, null, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, byte request, byte[] data, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(handler, target, mMyAddress, Defines.RouteFlags_OriginAndTerminationResponses, request, data, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, ushort source, byte request, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(handler, target, source, Defines.RouteFlags_OriginAndTerminationResponses, request, null, timeout, retries);

		}
		public AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, ushort source, byte request, byte[] data, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(handler, target, source, Defines.RouteFlags_OriginAndTerminationResponses, request, data, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, RouteFlags routeDir, byte request, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(handler, target, mMyAddress, routeDir, request, null, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(handler, target, mMyAddress, routeDir, request, data, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, ushort source, RouteFlags routeDir, byte request, TimeSpan timeout, int retries)
		{
			return SendRequestAsync(handler, target, source, routeDir, request, null, timeout, retries);
		}
		public AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, ushort source, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout ,int retries)
		{
			if (!IsConnected)
			{
				return AsyncResult.Disconnected;
			}

			// A null handler is rejected before a slot is used.
			if (handler == null)
			{
				return AsyncResult.InvalidHandler;
			}

			Packet pck = new Packet(target, source, routeDir, 0, request, data);

			AsyncHandlerSlot slot = new AsyncHandlerSlot(pck, timeout, retries, handler);

			if (!mSlotManager.AddSlot(mCommunication, slot))
			{
				return AsyncResult.SlotsFull;
			}

			if (!mCommunication.PushPacket(pck))
			{
				return AsyncResult.SendingFailed;
			}
			return AsyncResult.Ok;
		}
		#endregion
		#region Send no response
		public AsyncResult SendRequestNoResponse(ushort target, byte request)
		{
			return SendRequestNoResponse(target, mMyAddress, Defines.RouteFlags_OriginAndTerminationResponses, request, null);
		}
		public AsyncResult SendRequestNoResponse(ushort target, byte request, byte[] data)
		{
			return SendRequestNoResponse(target, mMyAddress, Defines.RouteFlags_OriginAndTerminationResponses, request, data);
		}
		public AsyncResult SendRequestNoResponse(ushort target, ushort source, byte request)
		{
			return SendRequestNoResponse(target, source, Defines.RouteFlags_OriginAndTerminationResponses, request, null);

		}
		public AsyncResult SendRequestNoResponse(ushort target, ushort source, byte request, byte[] data)
		{
			return SendRequestNoResponse(target, source, Defines.RouteFlags_OriginAndTerminationResponses, request, data);
		}
		public AsyncResult SendRequestNoResponse(ushort target, RouteFlags routeDir, byte request)
		{
			return SendRequestNoResponse(target, mMyAddress, routeDir, request, null);
		}
		public AsyncResult SendRequestNoResponse(ushort target, RouteFlags routeDir, byte request, byte[] data)
		{
			return SendRequestNoResponse(target, mMyAddress, routeDir, request, data);
		}
		public AsyncResult SendRequestNoResponse(ushort target, ushort source, RouteFlags routeDir, byte request)
		{
			return SendRequestNoResponse(target, source, routeDir, request, null);
		}
		public AsyncResult SendRequestNoResponse(ushort target, ushort source, RouteFlags routeDir, byte request, byte[] data)
		{
			if (!IsConnected)
			{
				return AsyncResult.Disconnected;
			}

			Packet pck = new Packet(target, source, routeDir, 0, request, data);

			NoRespSlot slot = new NoRespSlot(pck);
			// AddSlot's result is not checked here. The packet is pushed whether or not a slot was
			// taken.
			mSlotManager.AddSlot(mCommunication, slot);

			if (!mCommunication.PushPacket(pck))
			{
				return AsyncResult.SendingFailed;
			}

			return AsyncResult.Ok;
		}
		#endregion
		#region Sync
		/// <summary>
		/// Sends a message and waits for response
		/// </summary>
		/// <param name="target">Target (Blade) ID</param>
		/// <param name="request">Request code</param>
		/// <param name="timeout">Time to wait for answer</param>
		/// <param name="retries">If not answered, how many times this request should be resent</param>
		/// <param name="resp">The response, if any, the received data</param>
		/// <returns>SyncResult.Ok if all fine</returns>
		public SyncResult SendRequestSync(ushort target, byte request, TimeSpan timeout, int retries, out Packet resp)
		{
			return SendRequestSync(target, mMyAddress, Defines.RouteFlags_OriginAndTerminationResponses, request, null, timeout, retries, out resp);
		}
		/// <summary>
		/// Sends a message and waits for response
		/// </summary>
		/// <param name="target">Target (Blade) ID</param>
		/// <param name="request">Request code</param>
		/// <param name="data">Data to send</param>
		/// <param name="timeout">Time to wait for answer</param>
		/// <param name="retries">If not answered, how many times this request should be resent</param>
		/// <param name="resp">The response, if any, the received data</param>
		/// <returns>SyncResult.Ok if all fine</returns>
		public SyncResult SendRequestSync(ushort target, byte request, byte[] data, TimeSpan timeout, int retries, out Packet resp)
		{
			return SendRequestSync(target, mMyAddress, Defines.RouteFlags_OriginAndTerminationResponses, request, data, timeout, retries, out resp);
		}
		public SyncResult SendRequestSync(ushort target, ushort source, byte request, TimeSpan timeout, int retries, out Packet resp)
		{
			return SendRequestSync(target, source, Defines.RouteFlags_OriginAndTerminationResponses, request, null, timeout, retries, out resp);
		}
		public SyncResult SendRequestSync(ushort target, ushort source, byte request, byte[] data, TimeSpan timeout, int retries, out Packet resp)
		{
			return SendRequestSync(target, source, Defines.RouteFlags_OriginAndTerminationResponses, request, data, timeout, retries, out resp);
		}
		public SyncResult SendRequestSync(ushort target, RouteFlags routeDir, byte request, TimeSpan timeout, int retries, out Packet resp)
		{
			return SendRequestSync(target, mMyAddress, routeDir, request, null, timeout, retries, out resp);
		}
		public SyncResult SendRequestSync(ushort target, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries, out Packet resp)
		{
			return SendRequestSync(target, mMyAddress, routeDir, request, data, timeout, retries, out resp);
		}
		public SyncResult SendRequestSync(ushort target, ushort source, RouteFlags routeDir, byte request, TimeSpan timeout, int retries, out Packet resp)
		{
			return SendRequestSync(target, source, routeDir, request, null, timeout, retries, out resp);
		}
		public SyncResult SendRequestSync(ushort target, ushort source, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries, out Packet resp)
		{
			// resp is cleared first so the out parameter holds null on every early return. Only
			// the Ok path fills it.
			resp = null;
			Packet pck = new Packet(target, source, routeDir, 0, request, data);

			SyncSlot slot = new SyncSlot(pck, timeout, retries);

			if (!IsConnected)
			{
				return SyncResult.Disconnected;
			}

			if (!mSlotManager.AddSlot(mCommunication, slot))
			{
				return SyncResult.SlotsFull;
			}

			if (!mCommunication.PushPacket(pck))
			{
				return SyncResult.SendingFailed;
			}

			// Total wait covers the first send plus every retry. For example, a 200 ms timeout
			// with 2 retries waits up to 600 ms before returning TimeOut.
			if (!slot.Wait(TimeSpan.FromMilliseconds(timeout.TotalMilliseconds * (retries + 1))))
			{
				return SyncResult.TimeOut;
			}

			resp = slot.GetResponse();
			slot.Close();


			return SyncResult.Ok;
		}
		#endregion
		#region Devices
		/// <summary>
		/// Registers a device
		/// </summary>
		/// <param name="dev">Object implementing IDevice interface</param>
		public void AddDevice(IDevice dev)
		{
			if (dev == null) { return; }

			lock (mDevices)
			{
				// Several devices may share one ID. The same instance is never added twice for
				// that ID.
				if (!mDevices.ContainsKey(dev.ID))
				{
					mDevices.Add(dev.ID, new List<IDevice>(2));
					mDevices[dev.ID].Add(dev);
				}
				else
				{
					if (!mDevices[dev.ID].Contains(dev))
					{
						mDevices[dev.ID].Add(dev);
					}
				}
			}
		}
		/// <summary>
		/// Removes a device registered on this channel
		/// </summary>
		/// <param name="dev">Object implementing IDevice interface</param>
		public void RemoveDevice(IDevice dev)
		{
			if (dev == null) { return; }

			lock (mDevices)
			{
				if (mDevices.ContainsKey(dev.ID))
				{
					if (mDevices[dev.ID].Contains(dev))
					{
						mDevices[dev.ID].Remove(dev);
					}

					// Empty lists are removed, so a key present in mDevices always has at least
					// one device.
					if (mDevices[dev.ID].Count < 1)
					{
						mDevices.Remove(dev.ID);
					}
				}
			}
		}
		/// <summary>
		/// Gets a copy of all registered devices in the system
		/// </summary>
		/// <returns>List of IDevice</returns>
		public IDevice[] GetAllDevices()
		{
			lock (mDevices)
			{
				List<IDevice> devs = new List<IDevice>(mDevices.Count + 1);
				foreach (ushort devid in mDevices.Keys)
				{
					devs.AddRange(mDevices[devid]);
				}
				return devs.ToArray();
			}
		}
		#endregion

		public ushort MyAddress
		{
			get
			{
				return mMyAddress;
			}
			set
			{
				mMyAddress = value;
			}
		}


		public bool IsConnected
		{
			get
			{
				return mCommunication != null && mCommunication.IsConnected;
			}
		}

		public ErrorResponses SendPacketErrors
		{
			get { return mErrorPackets; }
			set { mErrorPackets = value; }
		}
		#endregion
		#region EVENTS

		/// <summary>
		/// Devices unhandled requests
		/// </summary>
		public event RequestHandler UnhandledRequest
		{
			// Lock-free subscribe. If another thread changed the delegate between the read and the
			// swap, the loop recombines against the new value.
			add
			{
				RequestHandler origval = mUnhandledRequest;
				RequestHandler prevval;
				RequestHandler newval;
				do
				{
					prevval = origval;
					newval = (RequestHandler)Delegate.Combine(prevval, value);
					origval = System.Threading.Interlocked.CompareExchange(ref mUnhandledRequest, newval, prevval);
				}
				while ((object)origval != (object)prevval);
			}
			// Same compare-and-swap loop as add, so concurrent add and remove calls never lose a
			// subscriber.
			remove
			{
				RequestHandler origval = mUnhandledRequest;
				RequestHandler prevval;
				RequestHandler newval;
				do
				{
					prevval = origval;
					newval = (RequestHandler)Delegate.Remove(prevval, value);
					origval = System.Threading.Interlocked.CompareExchange(ref mUnhandledRequest, newval, prevval);
				}
				while ((object)origval != (object)prevval);
			}
		}
		/// <summary>
		/// Devices unhandled responses
		/// </summary>
		public event ResponseHandler UnhandledResponse
		{
			add
			{
				ResponseHandler origval = mUnhandledResponse;
				ResponseHandler prevval;
				ResponseHandler newval;
				do
				{
					prevval = origval;
					newval = (ResponseHandler)Delegate.Combine(prevval, value);
					origval = System.Threading.Interlocked.CompareExchange(ref mUnhandledResponse, newval, prevval);
				}
				while ((object)origval != (object)prevval);
			}
			remove
			{
				ResponseHandler origval = mUnhandledResponse;
				ResponseHandler prevval;
				ResponseHandler newval;
				do
				{
					prevval = origval;
					newval = (ResponseHandler)Delegate.Remove(prevval, value);
					origval = System.Threading.Interlocked.CompareExchange(ref mUnhandledResponse, newval, prevval);
				}
				while ((object)origval != (object)prevval);
			}
		}

		/// <summary>
		/// Delegate for unhandled requests
		/// </summary>
		private RequestHandler mUnhandledRequest;
		/// <summary>
		/// Delegate for unhandled responses
		/// </summary>
		private ResponseHandler mUnhandledResponse;


		#endregion

		/// <summary>
		/// The channel hooks the communication events here and unhooks them in Dispose. A null
		/// communication object is refused, and the refused object is never finalized.
		/// </summary>
		internal Comm_Channel(ICommunication comm)
		{
			if (comm == null)
			{
				GC.SuppressFinalize(this);
				throw new ArgumentNullException("Comm");
			}

			mCommunication = comm;
			mCommunication.PacketReceived += OnPacketReceived;
			mCommunication.InputError += OnInputError;
		}

		/// <summary>
		/// The finalizer runs the same unhooking as an explicit Dispose.
		/// </summary>
		~Comm_Channel()
		{
			Dispose();
		}
		/// <summary>
		/// After this, mCommunication is null, so IsConnected is false and every send returns
		/// Disconnected. A second call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (mDisposed)
			{
				return;
			}

			mCommunication.PacketReceived -= OnPacketReceived;
			mCommunication.InputError -= OnInputError;
			mCommunication = null;
			mDisposed = true;
		}

		public override string ToString()
		{
			// After Dispose, this returns the placeholder text instead of the communication's
			// description.
			if (mCommunication == null)
			{
				return "(VOID)";
			}

			return mCommunication.ToString();
		}

		/// <summary>
		/// Sends an error, if needed, for parsing problems detected
		/// </summary>
		/// <param name="error">Parsing error code</param>
		private void OnInputError(ICommunication comm, PacketParsingError error, ushort device, byte id)
		{
			// Only corrupted or incomplete input is answered, and only when the flag allows it.
			// The reply goes to the device and packet id reported by the parser, with
			// STAT_DATABLOCK_ERR.
			if (error == PacketParsingError.CorruptedData || error == PacketParsingError.IncomleteData)
			{
				if ((mErrorPackets & ErrorResponses.Corrupted) != ErrorResponses.None)
				{
					mCommunication.PushPacket(new Packet(device, Defines.Address_PCIWantThisPacket, Defines.RouteFlags_OriginAndTerminationResponses, id, (byte)GlobalDefinitons.STAT_DATABLOCK_ERR, null));
				}
			}
		}

		/// <summary>
		/// When a packet is received, this handles the packet
		/// </summary>
		private void OnPacketReceived(ICommunication comm)
		{
			//NOTE: Here we not only catch the handled one, but also the one we dont handle
			//thats why we 
			//test each response against the slots of requests sent...

			Packet packet = null;
			// All queued packets are drained on each event. Slot cleanup runs once, after the
			// queue is empty.
			while ((packet = comm.PopPacket()) != null)
			{
				if (packet.IsRequest)
				{
					HandleRequest(packet);
				}
				else
				{
					HandleResponse(packet);
				}
			}

			mSlotManager.CleanUp();
		}


		private void HandleRequest(Packet p)
		{
			ResponseType handled = ResponseType.Unhandled;
			List<Packet> responses = new List<Packet>(2);

			//Search for objects implementing this device
			IDevice[] devs = GetDevicesById(p.SourceDevice);

		

			// Lookup is by the sender's address. UnhandledRequest is consulted only when no device
			// is registered for it. If devices exist but all return Unhandled, the result stays
			// Unhandled.
			if ((devs != null) && (devs.Length > 0))
			{
				//Handle it asking, first, the devices attached to this ID
				handled = InvokeIncommingRequest(devs, p, responses);
			}
			else
			{
				// An exception from the UnhandledRequest subscriber is swallowed, which leaves the
				// request Unhandled.
				try
				{
					if (mUnhandledRequest != null)
					{
						handled = mUnhandledRequest(p, responses);
					}
				}
				catch { }
			}

			//Here there are three options:
			//1- Its not handled by anyone: we may send back a ResponseNotRecognised
			//2- Its handled by anyone: we may send back what the handler wanted to reply
			//3- Its handled, but it doesnt need a response: we should comply
			//NOTE: The response should be routed back to the originator
			switch (handled)
			{
				case ResponseType.DataError:
					if ((mErrorPackets & ErrorResponses.DataError) != ErrorResponses.None)
					{
						mCommunication.PushPacket(new Packet(p.SourceDevice, Defines.Address_PCIWantThisPacket, Defines.RouteFlags_OriginAndTerminationResponses, p.ID, (byte)GlobalDefinitons.STAT_DATA_ERR, null));
					}
					break;
				// Only this case sends the packets collected by the handlers. Any packets added
				// under another result are discarded.
				case ResponseType.Response:
					foreach (Packet res in responses)
					{
						mCommunication.PushPacket(res);
					}
					break;
				case ResponseType.TimeOut:
					if ((mErrorPackets & ErrorResponses.TimeOut) != ErrorResponses.None)
					{
						mCommunication.PushPacket(new Packet(p.SourceDevice, Defines.Address_PCIWantThisPacket, Defines.RouteFlags_OriginAndTerminationResponses, p.ID, (byte)GlobalDefinitons.STAT_RX_TIMEOUT, null));
					}
					break;
				case ResponseType.Unhandled:
					if ((mErrorPackets & ErrorResponses.Unhandled) != ErrorResponses.None)
					{
						mCommunication.PushPacket(new Packet(p.SourceDevice, Defines.Address_PCIWantThisPacket, Defines.RouteFlags_OriginAndTerminationResponses, p.ID, (byte)GlobalDefinitons.STAT_DEVRQ_ERR, null));
					}
					break;
				case ResponseType.DontResponse:
				default: break;
			}
		}

		

		private void HandleResponse(Packet p)
		{
			RequestSlot s = mSlotManager.GetSlot(p.ID);
			//Set to retry if needed...
			if (mRetryOnError.ContainsKey(p.Request))
			{
				if (mRetryOnError[p.Request])
				{
					if (s == null)
					{
						return;
					}

					if (s.Retry())
					{
						s.Start();
						mCommunication.PushPacket(s.GetPacket());
						return;
					}
				}
			}

			// Replies not claimed by any slot go to UnhandledResponse with a null list. Exceptions
			// thrown there are swallowed.
			if (!mSlotManager.HandleResponse(p, mMyAddress))
			{
				//Not answered...
				//Handle unprocessed responses...
				try
				{
					if (mUnhandledResponse != null)
					{
						mUnhandledResponse(p, null);
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Returns a copy so callers can iterate and invoke devices outside the lock. Returns null
		/// when the id has no entry.
		/// </summary>
		protected IDevice[] GetDevicesById(ushort id)
		{
			IDevice[] devs = null; //Found devices registered to handle this request
			lock (mDevices)	//Find device
			{
				//Search for objects implementing this device
				if (mDevices.ContainsKey(id))
				{
					devs = mDevices[id].ToArray();
				}
			}
			return devs;
		}

		/// <summary>
		/// Devices are asked in registration order, and the first result other than Unhandled wins.
		/// A device that throws is treated as Unhandled and the next one is tried. All devices
		/// share resps, so packets added by a device that then returns Unhandled stay in the list.
		/// </summary>
		protected ResponseType InvokeIncommingRequest(IDevice[] devs, Packet req, List<Packet> resps)
		{
			foreach(IDevice d in devs)
			{
				try
				{
					ResponseType handled = d.ProcessRequest(req, resps);
					if (handled != ResponseType.Unhandled)
					{
						return handled;
					}
				}
				catch (Exception)
				{ }
			}
			return ResponseType.Unhandled;
		}
	}
}
