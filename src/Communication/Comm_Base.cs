/*
 * Turns a raw byte stream into queued packets and raises connection and packet events for a
 * transport that subclasses supply through Connect, Disconnect, WaitConnect and SendPackets.
 * Subclasses hand received bytes to _ProcessData, which buffers them and lets StreamParser cut out
 * packets. Good packets go into a receive queue that callers drain with PopPacket, and each one is
 * announced through PacketReceived. Outgoing packets queue in PushPacket under mTxLock, and the
 * subclass takes them with _PopPacket while sending. Every parsed packet refreshes a keep-alive
 * timestamp, and CheckKeepAlive stops the connection once that timestamp grows older than the
 * configured timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CutterProtocol2.Communication
{
	public abstract class Comm_Base : Types.ICommunication
	{
		/// <summary>
		/// The protection argument is not used here. The EndInvoke callback is created once; the
		/// async raise queues its work on the thread pool and does not use it.
		/// </summary>
		internal Comm_Base (int protection)
		{
			mReceivedCallback = this.ReceivedHandlerFinished;
		}

		/// <summary>
		/// Each event in this class keeps its handlers in a private field and updates it with a
		/// compare-and-swap loop instead of a lock. The new handler list is built from a snapshot
		/// and written only if the field still holds that snapshot; otherwise the loop retries with
		/// the value another thread stored.
		/// </summary>
		private Types.NotifyDelegate mDisconnected;
		public event Types.NotifyDelegate Disconnected
		{
			add
			{
				Types.NotifyDelegate prev = mDisconnected;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Combine(comp, value);
					prev = Interlocked.CompareExchange(ref mDisconnected, next, comp);
				} while (prev != comp);
			}
			remove
			{
				Types.NotifyDelegate prev = mDisconnected;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Remove(comp, value);
					prev = Interlocked.CompareExchange(ref mDisconnected, next, comp);
				} while (prev != comp);
			}
		}

		private Types.NotifyDelegate mConnected;
		public event Types.NotifyDelegate Connected
		{
			add
			{
				Types.NotifyDelegate prev = mConnected;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Combine(comp, value);
					prev = Interlocked.CompareExchange(ref mConnected, next, comp);
				} while (prev != comp);
			}
			remove
			{
				Types.NotifyDelegate prev = mConnected;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Remove(comp, value);
					prev = Interlocked.CompareExchange(ref mConnected, next, comp);
				} while (prev != comp);
			}
		}
		
		private Types.NotifyDelegate mConnecting;
		public event Types.NotifyDelegate Connecting
		{
			add
			{
				Types.NotifyDelegate prev = mConnecting;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Combine(comp, value);
					prev = Interlocked.CompareExchange(ref mConnecting, next, comp);
				} while (prev != comp);
			}
			remove
			{
				Types.NotifyDelegate prev = mConnecting;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Remove(comp, value);
					prev = Interlocked.CompareExchange(ref mConnecting, next, comp);
				} while (prev != comp);
			}
		}

		private Types.NotifyDelegate mPacketReceived;
		public event Types.NotifyDelegate PacketReceived
		{
			add
			{
				Types.NotifyDelegate prev = mPacketReceived;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Combine(comp, value);
					prev = Interlocked.CompareExchange(ref mPacketReceived, next, comp);
				} while (prev != comp);
			}
			remove
			{
				Types.NotifyDelegate prev = mPacketReceived;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Remove(comp, value);
					prev = Interlocked.CompareExchange(ref mPacketReceived, next, comp);
				} while (prev != comp);
			}
		}

		private Types.NotifyDelegate mPacketSent;
		public event Types.NotifyDelegate PacketSent
		{
			add
			{
				Types.NotifyDelegate prev = mPacketSent;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Combine(comp, value);
					prev = Interlocked.CompareExchange(ref mPacketSent, next, comp);
				} while (prev != comp);
			}
			remove
			{
				Types.NotifyDelegate prev = mPacketSent;
				Types.NotifyDelegate comp;
				do
				{
					comp = prev;
					Types.NotifyDelegate next = (Types.NotifyDelegate)Delegate.Remove(comp, value);
					prev = Interlocked.CompareExchange(ref mPacketSent, next, comp);
				} while (prev != comp);
			}
		}

		private Types.ExceptionDelegate mError;
		public event Types.ExceptionDelegate Error
		{
			add
			{
				Types.ExceptionDelegate prev = mError;
				Types.ExceptionDelegate comp;
				do
				{
					comp = prev;
					Types.ExceptionDelegate next = (Types.ExceptionDelegate)Delegate.Combine(comp, value);
					prev = Interlocked.CompareExchange(ref mError, next, comp);
				} while (prev != comp);
			}
			remove
			{
				Types.ExceptionDelegate prev = mError;
				Types.ExceptionDelegate comp;
				do
				{
					comp = prev;
					Types.ExceptionDelegate next = (Types.ExceptionDelegate)Delegate.Remove(comp, value);
					prev = Interlocked.CompareExchange(ref mError, next, comp);
				} while (prev != comp);
			}
		}


		private Types.InputErrorDelegate mInputError;
		public event Types.InputErrorDelegate InputError
		{
			add
			{
				Types.InputErrorDelegate prev = mInputError;
				Types.InputErrorDelegate comp;
				do
				{
					comp = prev;
					Types.InputErrorDelegate next = (Types.InputErrorDelegate)Delegate.Combine(comp, value);
					prev = Interlocked.CompareExchange(ref mInputError, next, comp);
				} while (prev != comp);
			}
			remove
			{
				Types.InputErrorDelegate prev = mInputError;
				Types.InputErrorDelegate comp;
				do
				{
					comp = prev;
					Types.InputErrorDelegate next = (Types.InputErrorDelegate)Delegate.Remove(comp, value);
					prev = Interlocked.CompareExchange(ref mInputError, next, comp);
				} while (prev != comp);
			}
		}

		private Types.MalformedPacketDelegate mMalformedPacket;
		public event Types.MalformedPacketDelegate MalformedPacket
		{
			add
			{
				Types.MalformedPacketDelegate prev = mMalformedPacket;
				Types.MalformedPacketDelegate comp;
				do
				{
					comp = prev;
					Types.MalformedPacketDelegate next = (Types.MalformedPacketDelegate)Delegate.Combine(comp, value);
					prev = Interlocked.CompareExchange(ref mMalformedPacket, next, comp);
				} while (prev != comp);
			}
			remove
			{
				Types.MalformedPacketDelegate prev = mMalformedPacket;
				Types.MalformedPacketDelegate comp;
				do
				{
					comp = prev;
					Types.MalformedPacketDelegate next = (Types.MalformedPacketDelegate)Delegate.Remove(comp, value);
					prev = Interlocked.CompareExchange(ref mMalformedPacket, next, comp);
				} while (prev != comp);
			}
		}

		private Types.IntDelegate mDataRead;
		public event Types.IntDelegate DataRead
		{
			add
			{
				Types.IntDelegate prev = mDataRead;
				Types.IntDelegate comp;
				do
				{
					comp = prev;
					Types.IntDelegate next = (Types.IntDelegate)Delegate.Combine(comp, value);
					prev = Interlocked.CompareExchange(ref mDataRead, next, comp);
				} while (prev != comp);
			}
			remove
			{
				Types.IntDelegate prev = mDataRead;
				Types.IntDelegate comp;
				do
				{
					comp = prev;
					Types.IntDelegate next = (Types.IntDelegate)Delegate.Remove(comp, value);
					prev = Interlocked.CompareExchange(ref mDataRead, next, comp);
				} while (prev != comp);
			}
		}

		/// <summary>
		/// Raises the event matching the given state, and a state without a case here raises
		/// nothing. A subscriber's exception is swallowed, as in the other synchronous raise
		/// helpers below, so handler faults never reach the code that changed the state.
		/// </summary>
		protected void _InvokeConnectionState(Types.ConnectionState state)
		{
			try
			{
				switch (state)
				{
				case Types.ConnectionState.Connected:
					if (mConnected != null)
						mConnected(this);
					break;
				case Types.ConnectionState.Connecting:
					if (mConnecting != null)
						mConnecting(this);
					break;
				case Types.ConnectionState.Disconnected:
					if (mDisconnected != null)
						mDisconnected(this);
					break;
				}
			}
			catch (Exception)
			{
			}
		}

		protected void _PacketReceived()
		{
			_PacketReceived(this);
		}

		protected void _PacketReceived(Types.ICommunication comm)
		{
			try
			{
				if (mPacketReceived != null)
					mPacketReceived(comm);
			}
			catch (Exception)
			{
			}
		}

		protected void _PacketSent()
		{
			try
			{
				if (mPacketSent != null)
					mPacketSent(this);
			}
			catch (Exception)
			{
			}
		}

		protected void _Exception(Exception e)
		{
			try
			{
				if (mError != null)
					mError(this, e);
			}
			catch (Exception)
			{
			}
		}

		protected void _InputError(Types.PacketParsingError error, UInt16 device, byte id)
		{
			try
			{
				if (mInputError != null)
					mInputError(this, error, device, id);
			}
			catch (Exception)
			{
			}
		}

		protected void _MalformedPacket(Types.ICommunication comm, Types.Packet packet)
		{
			try
			{
				if (mMalformedPacket != null)
					mMalformedPacket(comm, packet);
			}
			catch (Exception)
			{
			}
		}

		protected void _DataRead(int length)
		{
			try
			{
				if (mDataRead != null)
					mDataRead(this, length);
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// A zero timeout means keep-alive checking is off. mLastTime is the moment of the last
		/// packet or reset, and CheckKeepAlive measures against it.
		/// </summary>
		private TimeSpan mKeepAlive = TimeSpan.Zero;
		private DateTime mLastTime = DateTime.UtcNow;
		
		private volatile Types.ConnectionState mState = Types.ConnectionState.Disconnected;

		/// <summary>
		/// The receive queue is filled by _PushPacket and drained by PopPacket under mRxLock. The
		/// transmit queue is filled by PushPacket and drained by _PopPacket under mTxLock.
		/// </summary>
		private volatile Queue<Types.Packet> mRxPackets = new Queue<Types.Packet>();
		private volatile Queue<Types.Packet> mTxPackets = new Queue<Types.Packet>();

		private volatile object mRxLock = new object();
		protected volatile object mTxLock = new object();
		private volatile object mUpdateKeepAliveLock = new object();

		private AsyncCallback mReceivedCallback;

		/// <summary>
		/// Runs subscribers on a pool thread, so the reader is not blocked. A failure to queue the
		/// work is reported through Error.
		/// </summary>
		protected void _PacketReceivedAsync(Types.ICommunication comm)
		{
			try
			{
				// With no subscribers nothing is queued.
				if (mPacketReceived == null)
					return;

				ThreadPool.QueueUserWorkItem(delegate { _PacketReceived(comm); });
			}
			catch (Exception ex)
			{
				_Exception(ex);
			}
		}

		/// <summary>
		/// Completes an asynchronous PacketReceived invocation begun with mReceivedCallback. It
		/// returns without ending the call if no subscribers remain, and an exception from
		/// EndInvoke goes to Error.
		/// </summary>
		protected void ReceivedHandlerFinished(IAsyncResult result)
		{
			try
			{
				if (mPacketReceived == null)
					return;

				mPacketReceived.EndInvoke(result);
			}
			catch (Exception ex)
			{
				_Exception(ex);
			}
		}

		#region ICommunication implementation

		private object mTag;
		public object Tag
		{
			get { return mTag; }
			set { mTag = value; }
		}

		private volatile string mName;
		public string Name
		{
			get { return mName; }
			set { mName = value; }
		}

		public bool IsSuspended
		{
			get { return false; }
		}

		public bool IsConnected
		{
			get { return State == Types.ConnectionState.Connected; }
		}

		public bool PacketAvailable
		{
			get
			{
				lock (mRxLock)
					return mRxPackets.Count > 0;
			}
		}

		public bool IsAlive
		{
			// True for every state except Disconnected, so a connection still in Connecting counts
			// as alive.
			get { return State != Types.ConnectionState.Disconnected; }
		}

		public Types.ConnectionState State
		{
			get { return mState; }
		    // Every assignment raises the matching event on the setting thread, even when the
		    // value equals the current state.
		    protected set
			{
				mState = value;
				_InvokeConnectionState(mState);
			}
		}
		
		public int KeepAlive
		{
			get
			{
				lock (mUpdateKeepAliveLock)
				{
					// Zero stands for disabled and reads back as -1; otherwise the result is in
					// whole seconds, so a 30-second timeout reads 30.
					if (mKeepAlive == TimeSpan.Zero)
						return -1;
					
					return (int)mKeepAlive.TotalSeconds;
				}
			}
			set
			{
				lock (mUpdateKeepAliveLock)
				{
					// Zero or negative input disables the check, so after setting -5 the getter
					// returns -1.
					if (value <= 0)
						mKeepAlive = TimeSpan.Zero;
					else
						mKeepAlive = TimeSpan.FromSeconds(value);
				}
				
				// Resets the last-activity time so a newly set timeout counts from now rather than
				// from the last packet.
				UpdateKeepAlive();
			}
		}

		/// <summary>
		/// The parser calls this for each complete packet: it refreshes the keep-alive time, queues
		/// the packet, then raises PacketReceived synchronously on the thread that fed
		/// _ProcessData. A null packet returns false and changes nothing.
		/// </summary>
		protected bool _PushPacket(Types.Packet p)
		{
			if (p == null)
				return false;

			UpdateKeepAlive();

			lock (mRxLock)
				mRxPackets.Enqueue(p);
			
			_PacketReceived();

			return true;
		}

		protected Types.Packet _PopPacket()
		{
			// When this runs inside SendPackets during PushPacket, the same thread already holds
			// mTxLock; C# locks are reentrant, so taking it again does not block.
			lock (mTxLock)
			{
				if (mTxPackets.Count < 1)
					return null;

				return mTxPackets.Dequeue();
			}
		}
		
		public void UpdateKeepAlive()
		{
			lock (mUpdateKeepAliveLock)
				mLastTime = DateTime.UtcNow;
		}
		
		public bool CheckKeepAlive()
		{
			lock (mUpdateKeepAliveLock)
			{
				// Returns false while the check is disabled or while the elapsed time is at most
				// the timeout. With KeepAlive 30, a gap of exactly 30 seconds passes and 31
				// seconds triggers Stop.
				if (mKeepAlive == TimeSpan.Zero)
					return false;
				
				if (DateTime.UtcNow.Subtract(mLastTime) <= mKeepAlive)
					return false;
			}
			
			// The lock is released before Stop, so Disconnect runs without holding
			// mUpdateKeepAliveLock.
			Stop();
			return true;
		}
		
		public bool Start()
		{
			return Connect();
		}

		public bool Stop()
		{
			return Disconnect();
		}

		public bool Restart()
		{
			// A failed Stop ends the restart without trying Start.
			if (!Stop())
				return false;

			return Start();
		}

		public bool WaitForConnection(TimeSpan maxTime)
		{
			return WaitConnect(maxTime);
		}

		public bool PushPacket(Types.Packet packet)
		{
			if (packet == null)
				return false;
			
			// Enqueue and SendPackets share one lock, so another PushPacket cannot slip in
			// between. The result is SendPackets' answer, not whether the packet was queued.
			lock (mTxLock)
			{
				mTxPackets.Enqueue(packet);
				return SendPackets();
			}
		}

		/// <summary>
		/// Returns and removes the oldest received packet, or null when the queue is empty;
		/// PeekPacket returns the same head but leaves it in place.
		/// </summary>
		public Types.Packet PopPacket()
		{
			lock (mRxLock)
			{
				if (mRxPackets.Count < 1)
					return null;

				return mRxPackets.Dequeue();
			}
		}

		public Types.Packet PeekPacket()
		{
			lock (mRxLock)
			{
				if (mRxPackets.Count < 1)
					return null;

				return mRxPackets.Peek();
			}
		}

		protected abstract bool Connect();
		protected abstract bool Disconnect();

		protected abstract bool WaitConnect(TimeSpan max);

		protected abstract bool SendPackets();

		private Channel.Comm_Channel mChannel;
		public Types.IChannel GetChannel()
		{
			// The channel is created on the first call, and the same instance is returned
			// afterwards.
			if (mChannel != null)
				return mChannel;

			mChannel = new Channel.Comm_Channel(this);
			return mChannel;
		}

		/// <summary>
		/// Holds received bytes not yet parsed into packets, kept across _ProcessData calls until a
		/// whole packet is present.
		/// </summary>
		private List<byte> mBytes = new List<byte>(8);

		protected void _ProcessData(byte[] data)
		{
			mBytes.AddRange(data);

			// Parses as many complete packets as the buffer holds; stops at the first incomplete
			// one.
			while (ProcessNextPacket()) {}
		}

		private bool ProcessNextPacket()
		{
			// Fewer bytes than a header are never parsed; the buffer waits for more data.
			if (mBytes.Count < Types.Packet.cPacketHeaderSize)
				return false;

			// The whole buffer is copied into a fresh stream on every attempt. Afterwards
			// stream.Position tells how many bytes the parser consumed, and that many are removed
			// from the front.
			var stream = new System.IO.MemoryStream(mBytes.ToArray());
			Types.Packet packet;
			UInt16 device;
			var result = StreamParser.ReadPacket(stream, out packet, out device);
			// When the parser produced no packet, 0 is reported as the id.
			byte id = (packet == null) ? (byte)0 : packet.ID;

			switch (result)
			{
			case Types.PacketParsingError.NoData:
				// NoData discards everything buffered and stops the loop.
				mBytes.Clear();
				return false;
			// An incomplete packet keeps all buffered bytes and ends the loop; the next
			// _ProcessData call appends more and parses again from the start.
			case Types.PacketParsingError.IncomleteHeader:
			case Types.PacketParsingError.IncomleteData:
				return false;
			case Types.PacketParsingError.CorruptedHeader:
				_InputError(result, device, id);
				// Only the bytes the parser read are dropped, then parsing goes on with a packet
				// that may follow in the buffer.
				mBytes.RemoveRange(0, (int)stream.Position);
				return true;
			// A bad payload is reported twice, as InputError and as MalformedPacket carrying the
			// parsed packet, then its bytes are skipped like a bad header.
			case Types.PacketParsingError.CorruptedData:
				_InputError(result, device, id);
				_MalformedPacket(this, packet);
				mBytes.RemoveRange(0, (int)stream.Position);
				return true;
			case Types.PacketParsingError.Ok:
				// For example, a buffer with one 20-byte packet and 3 bytes of the next ends at
				// Position 20. Those 20 bytes are removed, the packet is queued, and the loop then
				// tries the remaining 3 bytes.
				mBytes.RemoveRange(0, (int)stream.Position);
				_PushPacket(packet);
				return true;
			default:
				// Reached only for a parser result not listed above.
				throw new InvalidOperationException("This should not happen! (Invalid error code in PacketProcessing.cs)");
			}
		}

		#endregion
	}
}
