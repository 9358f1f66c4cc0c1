/*
 * One received frame: its payload container plus format, size and stream, frame and device
 * numbers. Each Dispose call releases one reference on the container, so a frame is disposed once
 * for the reference it holds.
 */
using System;

namespace BulletTime.Model.Events
{
	public class VideoStreamFrame : IDisposable
	{
		public IStreamContainer Accumulator { get; }
		public VideoStreamFrameFormat Format { get; }
		public int Width { get; }
		public int Height { get; }
		public ulong StreamId { get; }
		public ulong FrameNumber { get; }
		public int DeviceId { get; }

		public VideoStreamFrame(IStreamContainer container, VideoStreamFrameFormat format, int width, int height,
			ulong streamId, ulong frameNumber, int deviceId)
		{
			Accumulator = container;
			Format = format;
			Width = width;
			Height = height;
			StreamId = streamId;
			FrameNumber = frameNumber;
			DeviceId = deviceId;
		}

		public void Dispose()
		{
			Accumulator.Release();
		}
	}
}
