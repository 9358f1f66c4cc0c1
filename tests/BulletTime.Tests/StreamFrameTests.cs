/*
 * Checks that a frame message becomes a VideoStreamFrame carrying the payload and header fields,
 * and that another stream type yields no frame. It also checks that frame memory returns to the
 * MemoryManager pool only after every holder has released it. Payload holds 150 counting bytes, so
 * any reordering or truncation in the copy shows up.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BulletTime.Memory;
using BulletTime.Model.Events;
using BulletTime.Network;
using BulletTime.Network.DataContracts.Responses;
using Xunit;

namespace BulletTime.Tests
{
	public class StreamFrameTests
	{
		private static readonly byte[] Payload = Enumerable.Range(0, 150).Select(x => (byte) x).ToArray();

		[Fact]
		public async Task FrameMessageBecomesAVideoStreamFrame()
		{
			using (var connection = new TestConnection())
			{
				var received = new TaskCompletionSource<object[]>();
				connection.AsyncMessage += (sender, args) =>
				{
					var frame = (VideoStreamFrame) args.Body;
					var bytes = new MemoryStream();
					frame.Accumulator.GetStream().CopyTo(bytes);
					received.TrySetResult(new object[] { bytes.ToArray(), frame.Format, frame.Width, frame.Height, frame.StreamId, frame.FrameNumber, frame.DeviceId });
				};

				connection.Server.SendMessage(TestConnection.FrameMessage, TestConnection.FrameMessageBody(NetStreamType.CameraStream, Payload));

				// The payload must come back byte for byte from the frame's accumulator stream.
				Assert.Equal(new object[] { Payload, VideoStreamFrameFormat.Jpeg, 640, 480, 7UL, 42UL, 3 }, await received.Task);
			}
		}

		[Fact]
		public async Task OtherStreamTypeGivesNoFrame()
		{
			using (var connection = new TestConnection())
			{
				var received = new TaskCompletionSource<AsyncMessageEventArgs>();
				connection.AsyncMessage += (sender, args) => received.TrySetResult(args);

				connection.Server.SendMessage(TestConnection.FrameMessage, TestConnection.FrameMessageBody((NetStreamType) 2, Payload));

				Assert.Null((await received.Task).Body);
			}
		}

		[Fact]
		public void BlocksGoBackOnceTheFrameAndEveryHolderReleasedIt()
		{
			var memoryManager = new MemoryManager(256);
			var block = memoryManager.Allocate();
			// Releasing the block puts it back in the pool, so the test can recognize it later by
			// identity.
			block.Release();
			var parser = new CameraStreamResponseParser<ServerConfigurationBase>(memoryManager);
			var body = TestConnection.FrameMessageBody(NetStreamType.CameraStream, Payload);

			var frame = (VideoStreamFrame) parser.Parse(body, (uint) body.Length, null, null);
			// Adds a second holder alongside the frame.
			Assert.True(frame.Accumulator.TryAddReference());
			frame.Dispose();
			// The frame's release alone does not free the block, so Allocate hands out a different
			// one.
			Assert.NotSame(block, memoryManager.Allocate());
			Assert.Equal(Payload, ((MemoryStream) frame.Accumulator.GetStream()).ToArray());

			frame.Accumulator.Release();
			// Once the last holder releases it, the same block is reused.
			Assert.Same(block, memoryManager.Allocate());
			// The count has reached zero, so no new holder can be added.
			Assert.False(frame.Accumulator.TryAddReference());
		}
	}
}
