using System;
using System.IO;
using System.Collections.Generic;

namespace CutterProtocol2.Types
{
	// This fake stream simulates stream communication (packets received and sent).
	// Data written to this stream could be read back by reading from the same stream.
	public class FlowStream : Stream
	{
		private Queue<byte> mData;
		public FlowStream(int capacity)
		{
			mData = new Queue<byte>(capacity);
		}
		public override bool CanRead
		{
			// Always readable; Read returns zero while no bytes are queued.
			get { return true; }
		}
		public override bool CanSeek
		{
			get { return false; }
		}
		public override bool CanWrite
		{
			get { return true; }
		}
		public override long Length
		{
			get
			{
				int ret;
				lock (mData)
				{
					ret = mData.Count;
				}
				return ret;
			}
		}
		public override long Position
		{
			// Always zero because reading removes the data.
			get { return 0; }
			set { throw new InvalidOperationException("Seeking is not possible!"); }
		}
		public override void Flush()
		{
		}
		public override int Read(byte[] buffer, int offset, int count)
		{
			int i = 0;
			lock (mData)
			{
				try
				{
					// Returns fewer than count bytes, or zero, when the queue runs dry instead of
					// blocking.
					for (i = 0; i < count; ++i)
					{
						if (mData.Count <= 0)
						{
							break;
						}
						buffer[offset + i] = mData.Dequeue();
					}
				}
				catch (Exception) { }
			}
			return i;
		}
		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new InvalidOperationException("Seeking is not possible!");
		}
		public override void SetLength(long value)
		{
		}
		public override void Write(byte[] buffer, int offset, int count)
		{
			lock (mData)
			{
				try
				{
					for (int i = 0; i < count; ++i)
					{
						mData.Enqueue(buffer[offset + i]);
					}
				}
				catch (Exception) { }
			}
		}
	}
}
