/*
 * Runs commands over a TestConnection and checks their wire form, error and timeout handling, CRC
 * failures, and unsolicited messages. SetCameraName uses one field for each kind of NetProperty
 * encoding. The server sends its body back, and no reply parser exists for command 11, so the
 * reply arrives as an UnknownMessage whose bytes can be compared directly. FailingCommand and
 * UnansweredCommand use request ids that the tests expect to produce an error reply or no reply.
 * xUnit makes a new instance for each test, so every test gets its own connection, which Dispose
 * closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BulletTime.Example;
using BulletTime.Network;
using Xunit;

namespace BulletTime.Tests
{
	public class MachineConnectionTests : IDisposable
	{
		private readonly TestConnection _connection = new TestConnection();

		[NetCommand(11, isVariableLength: true)]
		public struct SetCameraName
		{
			[NetProperty(0)] public int CameraId;
			[NetProperty(1, AsciiEncoding = true)] public string Name;
			/// <summary>
			/// FixedLength 3 gives three UTF-16 characters, six bytes, with zeros after the text.
			/// </summary>
			[NetProperty(2, FixedLength = 3)] public string Label;
			/// <summary>
			/// A string with no options is written as UTF-16 with a two-byte terminator.
			/// </summary>
			[NetProperty(3)] public string Note;
			/// <summary>
			/// Arrays get an int element count before their elements.
			/// </summary>
			[NetProperty(4)] public short[] Lenses;
			/// <summary>
			/// The byte array, last in the struct, goes out as raw bytes with no count.
			/// </summary>
			[NetProperty(5)] public byte[] Raw;
		}

		[NetCommand(TestConnection.ErrorRequest)]
		public struct FailingCommand
		{
			public int Value;
		}

		[NetCommand(TestConnection.UnansweredRequest)]
		public struct UnansweredCommand
		{
			public int Value;
		}

		[Fact]
		public async Task ConnectsAndRoundTripsCommands()
		{
			Assert.Equal(2, _connection.Configuration.MachineId);
			Assert.Equal(3, _connection.Configuration.MachinesInCluster);
			Assert.Equal(_connection.Server.InstanceId, _connection.Configuration.InstanceId);

			// SetExposure has a reply parser, so its returned reply comes back typed.
			var exposure = (SetExposure) await _connection.SendCommand(new SetExposure { CameraId = 4, Exposure = 0.02 }, null);
			Assert.Equal(4, exposure.CameraId);
			Assert.Equal(0.02, exposure.Exposure);

			var reply = await _connection.SendCommand(new SetCameraName
			{
				CameraId = 4, Name = "Left", Label = "ab", Note = "Hi", Lenses = new short[] { 5, 6 }, Raw = new byte[] { 9, 8 }
			}, null);

			// No parser is registered for this reply
			var message = Assert.IsType<UnknownMessage>(reply);
			Assert.Equal(11, message.Command);
			var expected = BitConverter.GetBytes(4)
				.Concat(Encoding.ASCII.GetBytes("Left\0"))
				.Concat(Encoding.Unicode.GetBytes("ab\0"))
				.Concat(Encoding.Unicode.GetBytes("Hi\0"))
				.Concat(BitConverter.GetBytes(2)).Concat(BitConverter.GetBytes((short) 5)).Concat(BitConverter.GetBytes((short) 6))
				.Concat(new byte[] { 9, 8 });
			Assert.Equal(expected, message.Body);
		}

		[Fact]
		public async Task NullFixedLengthTextAndArrayKeepTheirPlaces()
		{
			var reply = (UnknownMessage) await _connection.SendCommand(new SetCameraName { CameraId = 4, Raw = new byte[] { 9, 8 } }, null);

			// Empty ASCII name, three empty unicode characters, empty note, no lenses
			var expected = BitConverter.GetBytes(4).Concat(new byte[1 + 6 + 2 + 4]).Concat(new byte[] { 9, 8 });
			Assert.Equal(expected, reply.Body);
		}

		[Fact]
		public async Task ErrorReplyFailsTheCommandWithItsText()
		{
			var error = await Assert.ThrowsAsync<OperationCanceledException>(() => _connection.SendCommand(new FailingCommand(), null));
			// The exception message carries the server's error text.
			Assert.Equal("Camera is busy (1)", error.Message);

			// A failed command leaves the connection usable for the next one.
			Assert.NotNull(await _connection.SendCommand(new SetExposure(), null));
		}

		[Fact]
		public async Task UnansweredCommandTimesOutAndClosesTheConnection()
		{
			var disconnected = new TaskCompletionSource<bool>();
			_connection.Disconnected += (sender, args) => disconnected.TrySetResult(true);
			// Lowered so the test does not wait long for the timeout.
			_connection.OperationTimeout = 200;

			await Assert.ThrowsAsync<TimeoutException>(() => _connection.SendCommand(new UnansweredCommand(), null));

			// A timeout closes the connection, so later sends fail.
			Assert.True(await disconnected.Task);
			await Assert.ThrowsAnyAsync<Exception>(() => _connection.SendCommand(new SetExposure(), null));
		}

		[Fact]
		public async Task ConnectionClosedWithinAReplyFailsTheCommand()
		{
			_connection.Server.HalfAnsweredRequest = 10;

			// The closing connection may still abort the request's write
			var error = await Assert.ThrowsAnyAsync<Exception>(() => _connection.SendCommand(new SetExposure { CameraId = 4 }, null));
			// Either exception is accepted, depending on whether the close is noticed during the
			// write or while waiting for the reply.
			Assert.True(error is OperationCanceledException || error is IOException, error.ToString());
		}

		[Fact]
		public async Task WrongResponseCrcDisconnects()
		{
			var disconnected = new TaskCompletionSource<bool>();
			_connection.Disconnected += (sender, args) => disconnected.TrySetResult(true);

			// A message that fails its CRC check ends the connection rather than reaching
			// AsyncMessage.
			_connection.Server.SendMessage(1000, new byte[4], true);

			Assert.True(await disconnected.Task);
		}

		[Fact]
		public async Task UnsolicitedMessageRaisesAsyncMessage()
		{
			var received = new TaskCompletionSource<AsyncMessageEventArgs>();
			_connection.AsyncMessage += (sender, args) => received.TrySetResult(args);
			// Cancelling on disconnect makes the await throw instead of hanging if the connection
			// closes.
			_connection.Disconnected += (sender, args) => received.TrySetCanceled();

			// An error reply that no command waits for is passed over
			_connection.Server.SendMessage(TestConnection.ErrorRequest, new byte[4], result: 1);
			_connection.Server.SendMessage(1000, new byte[] { 1, 2, 3 });

			var message = await received.Task;
			Assert.Equal(1000, message.Type);
			Assert.Equal(0, message.Result);
			Assert.Equal(new byte[] { 1, 2, 3 }, ((UnknownMessage) message.Body).Body);
		}

		public void Dispose()
		{
			_connection.Dispose();
		}
	}
}
