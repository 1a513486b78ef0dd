/*
 * Routes request and response packets to handler tables keyed by request number. Subclasses fill
 * the tables in InitializeHandlers, which the base constructor calls. A request with no entry
 * falls through to the virtual unhandled methods.
 */
using System;
using System.Collections.Generic;

namespace CutterProtocol2.VirtualDevices
{
	public abstract class BaseDevice : Types.IDevice
	{
		#region IDevice implementation

		protected Dictionary<byte, Types.RequestHandler> mRequestHandlers = new Dictionary<byte, Types.RequestHandler>(128);
		protected Dictionary<byte, Types.ResponseHandler> mResponseHandlers = new Dictionary<byte, Types.ResponseHandler>(128);

		public BaseDevice()
		{
			// Runs before the derived constructor's body, so handlers must not depend on state
			// that body sets.
			InitializeHandlers();
		}

		public virtual Types.ResponseType ProcessUnhandledRequest(Types.Packet req, List<Types.Packet> resps)
		{
			return Types.ResponseType.Unhandled;
		}

		public virtual void ProcessUnhandledResponse(Types.Packet resp, Types.Packet req)
		{
		}

		public Types.ResponseType ProcessRequest(Types.Packet req, List<Types.Packet> resps)
		{
			// Masking drops the top bit, so requests 0x85 and 0x05 share handler 0x05.
			byte id = (byte)(req.Request & 0x7F);

			if (mRequestHandlers.ContainsKey(id))
				return mRequestHandlers[id].Invoke(req, resps);

			return ProcessUnhandledRequest(req, resps);
		}

		public void ProcessResponse(Types.Packet resp, Types.Packet req)
		{
			// Responses are dispatched by the request's number, not the response's.
			byte id = (byte)(req.Request & 0x7F);

			if (mResponseHandlers.ContainsKey(id))
				mResponseHandlers[id].Invoke(resp, req);
			else
				ProcessUnhandledResponse(resp, req);
		}

		public abstract string Name { get; }

		public abstract UInt16 ID { get; }

		#endregion

		public abstract void InitializeHandlers();
	}
}
