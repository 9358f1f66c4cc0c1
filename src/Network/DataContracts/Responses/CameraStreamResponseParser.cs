/*
 * Turns a camera stream notification's payload into a JPEG VideoStreamFrame that carries the
 * camera's width and height; any other stream type gives null.
 */
using BulletTime.Memory;
using BulletTime.Model;
using BulletTime.Model.Events;
using BulletTime.Network.DataContracts.Responses;

namespace BulletTime.Network.DataContracts.Responses
{
	public class CameraStreamResponseParser<TServerConf>: StreamResponseParserBase<TServerConf> where TServerConf : ServerConfigurationBase
	{
		public CameraStreamResponseParser(MemoryManager memoryManager) : base(memoryManager)
		{
		}

		protected override unsafe object Parse(byte* buffer, int bufferSize, NetStreamingFrameNotification header,
			TServerConf serverConfiguration, object userData)
		{
			if (header.Type != (int)NetStreamType.CameraStream)
			{
				return null;
			}

			// Read moves buffer past the camera header, so the payload blocks start right after
			// it.
			var camHeader = SerializationUtils.Read<NetCameraStreamHeader>(ref buffer);
			var blocks = ReadBufferToBlocks(buffer, header.PayloadSize);
			var container = new StreamingFrameContainer(blocks);
			// The blocks are released only after the container has been built from them.
			foreach (var block in blocks)
			{
				block.Release();
			}

			return new VideoStreamFrame(container, VideoStreamFrameFormat.Jpeg, camHeader.Width, camHeader.Height,
				header.StreamId, header.FrameNumber, header.DeviceId);
		}
	}
}
