using System;
using System.Collections.Generic;
using System.Linq;

namespace CutterProtocol2.Types
{
    /// <summary>
    /// Handler for a request received from the network.
    /// </summary>
    public delegate ResponseType RequestHandler(Packet req, List<Packet> resp);

    /// <summary>
    /// Handler for a response received from the network.
    /// </summary>
    public delegate void ResponseHandler(Packet resp, Packet req);

    /// <summary>
    /// A channel wraps one communication and dispatches requests and responses to the registered
    /// devices by address. Disposing it releases the Unhandled event handlers.
    /// </summary>
    public interface IChannel : IDisposable
    {
        /// <summary>
        /// Manually registers a handler to an unhandled request for this channel,
        /// (packets with unreachable device).
        /// Unregisters automatically when disposed.
        /// </summary>
        event RequestHandler UnhandledRequest;

        /// <summary>
        /// Manually registers a handler to an unhandled response for this channel,
        /// (packets with unreachable device).
        /// Unregisters automatically when disposed.
        /// </summary>
        event ResponseHandler UnhandledResponse;

        /// <summary>
        /// Local address as seen by communications layer.
        /// </summary>
        ushort MyAddress { get; set; }

        /// <summary>
        /// Registers a new device in the channel.
        /// </summary>
        /// <param name="dev">device to register</param>
        void AddDevice(IDevice dev);

        /// <summary>
        /// Removes a device from the channel
        /// </summary>
        /// <param name="dev">device to remove</param>
        void RemoveDevice(IDevice dev);

        /// <summary>
        /// Obtains all the registered devices.
        /// </summary>
        /// <returns>array with the devices</returns>
        IDevice[] GetAllDevices();

        /// <summary>
        /// False when every pending-request slot is taken; a request sent then fails with
        /// SlotsFull.
        /// </summary>
        bool AnyFreeSlot { get; }

        /// <summary>
        /// Mirrors the underlying communication; requests sent while false fail with Disconnected.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Blocks the calling thread until a response arrives or the timeout elapses on every
        /// attempt. retries counts resends after the first attempt, so the worst-case wait is
        /// timeout multiplied by retries plus one, for example 500 ms and 2 retries gives 1.5 s.
        /// resp is only meaningful when the result is Ok.
        /// </summary>
        SyncResult SendRequestSync(ushort target, byte request, TimeSpan timeout, int retries, out Packet resp);
        SyncResult SendRequestSync(ushort target, byte request, byte[] data, TimeSpan timeout, int retries, out Packet resp);
        /// <summary>
        /// Overloads taking source send on behalf of another address instead of MyAddress.
        /// </summary>
        SyncResult SendRequestSync(ushort target, ushort source, byte request, TimeSpan timeout, int retries, out Packet resp);
        SyncResult SendRequestSync(ushort target, ushort source, byte request, byte[] data, TimeSpan timeout, int retries, out Packet resp);
        /// <summary>
        /// routeDir sets the routing bits of the packet; overloads without it use the channel's
        /// default routing.
        /// </summary>
        SyncResult SendRequestSync(ushort target, RouteFlags routeDir, byte request, TimeSpan timeout, int retries, out Packet resp);
        SyncResult SendRequestSync(ushort target, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries, out Packet resp);
        SyncResult SendRequestSync(ushort target, ushort source, RouteFlags routeDir, byte request, TimeSpan timeout, int retries, out Packet resp);
        SyncResult SendRequestSync(ushort target, ushort source, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries, out Packet resp);

        /// <summary>
        /// Returns immediately with a handle on the pending request; it takes a slot until answered
        /// or timed out, same as the sync form.
        /// </summary>
        AsyncResult SendRequestAsync(ushort target, byte request, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ushort target, byte request, byte[] data, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ushort target, ushort source, byte request, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ushort target, ushort source, byte request, byte[] data, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ushort target, RouteFlags routeDir, byte request, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ushort target, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ushort target, ushort source, RouteFlags routeDir, byte request, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ushort target, ushort source, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries);

        /// <summary>
        /// The handler is called with the response and the original request when the response
        /// arrives, on the thread that receives packets, not the caller's.
        /// </summary>
        AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, byte request, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, byte request, byte[] data, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, ushort source, byte request, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, ushort source, byte request, byte[] data, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, RouteFlags routeDir, byte request, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, ushort source, RouteFlags routeDir, byte request, TimeSpan timeout, int retries);
        AsyncResult SendRequestAsync(ResponseHandler handler, ushort target, ushort source, RouteFlags routeDir, byte request, byte[] data, TimeSpan timeout, int retries);

        /// <summary>
        /// Sends once with no timeout or retries and takes no response slot, so delivery is not
        /// confirmed.
        /// </summary>
        AsyncResult SendRequestNoResponse(ushort target, byte request);
        AsyncResult SendRequestNoResponse(ushort target, byte request, byte[] data);
        AsyncResult SendRequestNoResponse(ushort target, ushort source, byte request);
        AsyncResult SendRequestNoResponse(ushort target, ushort source, byte request, byte[] data);
        AsyncResult SendRequestNoResponse(ushort target, RouteFlags routeDir, byte request);
        AsyncResult SendRequestNoResponse(ushort target, RouteFlags routeDir, byte request, byte[] data);
        AsyncResult SendRequestNoResponse(ushort target, ushort source, RouteFlags routeDir, byte request);
        AsyncResult SendRequestNoResponse(ushort target, ushort source, RouteFlags routeDir, byte request, byte[] data);
    }
}
