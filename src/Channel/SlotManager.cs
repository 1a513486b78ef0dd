using System;
using System.Threading;
using CutterProtocol2.Types;

namespace CutterProtocol2.Channel
{
    /// <summary>
    /// Holds and manages comm channel slots over the number of retries and timeout for each slot.
    /// </summary>
    class SlotManager
    {
        /// <summary>
        /// A slot's index is also the ID written into its packet. A null entry means that ID is
        /// free.
        /// </summary>
        protected RequestSlot[]     mSlots;
        /// <summary>
        /// Allow for a loop through the slots by always saving the last used slot. 
        /// This way there will be the maximum time to a packet id collaps, also it
        /// finds ids faster since will not begin at the first slot.
        /// </summary>
        protected uint              mLastSlot;
        protected uint              mSlotCount;
        protected TimerCallback     mCallback;

        internal SlotManager(uint slotCount)
        {
            mCallback = new TimerCallback(Update);
            // Starting mLastSlot at mSlotCount makes the first search begin at index 1. For
            // example, with 64 slots the first ID tried is (1+64)%64 = 1.
            mLastSlot = mSlotCount = slotCount;
            mSlots = new RequestSlot[slotCount];
        }

        #region Manage Slots / Package Requests

        internal bool AddSlot(ICommunication comm, RequestSlot slot, out uint id)
        {
            id = 0;
            bool found = false;

            lock (mSlots)
            {
                // The search starts just after the last used slot and wraps around, checking every
                // index once. Index 0 is reached last.
                for (uint i = 1; i <= mSlotCount; i++)
                {
                    id = (i + mLastSlot) % mSlotCount;
                    if (mSlots[id] == null)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    return false;
                mLastSlot = id;
                mSlots[id] = slot;
                // The cast to byte is followed by SetID masking the value to 6 bits, so slotCount
                // should not exceed 64, or IDs will collide.
                slot.GetPacket().SetID((byte)id);
                slot.Start();
                // The timer fires every timeout period and drives Update, which handles retries
                // and expiry for this slot.
                slot.mTimer = new Timer(mCallback, new object[] { comm, slot, id }, slot.GetTimeout(), slot.GetTimeout());
            }

            return true;
        }

        internal bool AddSlot(ICommunication comm, RequestSlot slot)
        {
            uint id;
            return AddSlot(comm, slot, out id);
        }

        /// <summary>
        /// Returns false if the ID is out of range or the slot is already empty, because the null
        /// dereference throws and is caught.
        /// </summary>
        internal bool ClearSlot(uint id)
        {
            try
            {
                lock (mSlots)
                {
                    mSlots[id].Stop();
                    mSlots[id] = null;
                }
            }
            catch (Exception) { return false; }

            return true;
        }

        internal RequestSlot GetSlot(uint id)
        {
            try
            {
                return mSlots[id];
            }
            catch (Exception) { return null; }
        }

        #region Delivery Checks

        protected void Update(Object stateInfo)
        {
            try
            {
                Object[] state = (Object[])stateInfo;
                ICommunication comm = (ICommunication)state[0];
                RequestSlot slot = (RequestSlot)state[1];
                uint id = (uint)state[2];

                // When the slot's timeout has elapsed, the timer is restarted, and the packet is
                // either re-queued for another attempt or the slot is cleared once its retries are
                // used up. The ID is cleared only while this slot still holds it, as a response
                // may have freed it for a new request already.
                if (!slot.Valid()) 
                {
                    slot.Start();

                    if (slot.Retry())
                        comm.PushPacket(slot.GetPacket());
                    else
                    {
                        slot.Stop();
                        lock (mSlots)
                        {
                            if (mSlots[id] == slot)
                                ClearSlot(id);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        internal void CleanUp()
        {
            lock (mSlots)
            {
                for (uint i = 0; i < mSlotCount; i++)
                {
                    if (mSlots[i] != null && !mSlots[i].CanRetry())
                        ClearSlot(i);
                }
            }
        }

        #endregion

        #region Handle Packet Responses

        /// <summary>
        /// Verify if there is a packet registered awaiting this response. 
        /// Raise the response event.
        /// </summary>
        /// <param name="response">Response packet received.</param>
        internal bool HandleResponse(Packet response, UInt16 device)
        {
            // The bounds check comes before the lock so that an out-of-range ID from the wire
            // cannot index past the array.
            if (response.ID >= mSlotCount)
                return false;

            lock (mSlots)
            {
                if (mSlots[response.ID] == null)
                    return false;

                // Assure M2M Response is for Proper Source
                if (response.TargetDevice != mSlots[response.ID].GetPacket().SourceDevice &&
                    response.TargetDevice != SpecialAddress.BroadCast)
                    return false;

                mSlots[response.ID].HandleResponse(response);
                // The slot is freed right after dispatch, so the ID can be reused. A second
                // response with the same ID is then rejected.
                ClearSlot(response.ID);
            }
            return true;
        }

        #endregion

        #endregion

        #region Manage Devices

        internal bool AnyFreeSlot
        {
            get 
            {
                lock (mSlots)
                {
                    for (uint i = 0; i < mSlotCount; i++)
                    {
                        if (mSlots[i] == null)
                            return true;
                    }
                }
                return false;
            }
        }

        #endregion
    }
}
