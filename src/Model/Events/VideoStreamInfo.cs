using System;

namespace BulletTime.Model.Events
{
	/// <summary>
	/// A video stream and its latest frame
	/// </summary>
	public class VideoStreamInfo
	{
		private readonly object _sync = new object();

		public VideoStreamFrame CurrentFrame { get; private set; }

		public event EventHandler<VideoStreamFrame> NewFrame;

		/// <summary>
		/// Keeps a reference on the frame as the current one, releases the one before and raises NewFrame
		/// </summary>
		public void PushFrame(VideoStreamFrame frame)
		{
			// A frame whose container was already freed is ignored and never becomes CurrentFrame.
			if (!frame.Accumulator.TryAddReference())
			{
				return;
			}

			VideoStreamFrame previous;
			lock (_sync)
			{
				previous = CurrentFrame;
				CurrentFrame = frame;
			}

			// Release and the event run outside the lock. A handler that keeps the frame must take
			// its own reference.
			previous?.Accumulator.Release();
			NewFrame?.Invoke(this, frame);
		}
	}
}
