using System.Threading;
using CutterProtocol2.Types;

namespace CutterProtocol2.Channel
{
    /// <summary>
    /// Manages and holds packet OUT requests
    /// </summary>
    class NoRespSlot : RequestSlot
    {
        /// <summary>
        /// A fire-and-forget slot with a 50 ms timeout and no retries. Any response is ignored.
        /// </summary>
        internal NoRespSlot(Packet packet) : base(packet, System.TimeSpan.FromMilliseconds(50), 0)
        {
        }

        internal override void HandleResponse(Packet response)
        {
            // No response needed.
        }
    }
    /// <summary>
    /// A slot that a caller blocks on until a response arrives. The event is manual-reset, so once
    /// it is set, every later Wait returns true immediately.
    /// </summary>
    class SyncSlot : RequestSlot
    {
        /// <summary>
        /// The response packet
        /// </summary>
        protected Packet mResponse;
        /// <summary>
        /// Signals locks and Wait() when the response was received
        /// </summary>
        protected ManualResetEvent mEvent = new ManualResetEvent(false);

        internal SyncSlot(Packet packet, System.TimeSpan timeout, int retries) : base(packet, timeout, retries)
        {
        }

        /// <summary>
        /// Locks thread until response is received or the specified time elapses
        /// </summary>
        /// <param name="timeout">Time to wait</param>
        /// <returns>false on timeout or true if received in time</returns>
        internal bool Wait(System.TimeSpan timeout)
        {
            return mEvent.WaitOne(timeout, false);
        }

        /// <summary>
        /// Gets the response packet received for this request.
        /// </summary>
        /// <returns>null is not received yet or waited for too long, the response otherwise</returns>
        internal Packet GetResponse()
        {
            return mResponse;
        }

        /// <summary>
        /// Releases the wait handle once the response was taken; nothing sets it after that.
        /// </summary>
        internal void Close()
        {
            mEvent.Close();
        }

        /// <summary>
        /// Called from device (communication channel) to define the response packet and signal the locks (Wait() and GetResponse())
        /// </summary>
        /// <param name="response">New response packet</param>
        internal override void HandleResponse(Packet response)
        {
            // The response is stored before the event is set, so a thread released by Wait always
            // sees it through GetResponse.
            mResponse = response;
            mEvent.Set();
        }
    }

    /// <summary>
    /// Manages and holds packet request and response data using asynchronous callback.
    /// </summary>
    class AsyncHandlerSlot : RequestSlot
    {
        protected ResponseHandler mHandler;

        internal AsyncHandlerSlot(Packet packet, System.TimeSpan timeout, int retries, ResponseHandler handler)
            : base(packet, timeout, retries)
        {
            mHandler = handler;
        }

        internal override void HandleResponse(Packet response)
        {
            InvokeResponseHandler(mHandler, response);
        }
    }

    /// <summary>
    /// Manages and holds data owned by devices and attached to slots
    /// </summary>
    class AsyncDevicesSlot : RequestSlot
    {
        /// <summary>
        /// Each response is delivered to every device in the array in order. The array must not be
        /// null when a response arrives.
        /// </summary>
        protected IDevice[] mDevices;

        internal AsyncDevicesSlot(Packet packet, System.TimeSpan timeout, int retries, IDevice[] devices)
            : base(packet, timeout, retries)
        {
            mDevices = devices;
        }

        internal override void HandleResponse(Packet response)
        {
            foreach (IDevice device in mDevices)
            {
                InvokeResponseHandler(device.ProcessResponse, response);
            }
        }
    }
}
