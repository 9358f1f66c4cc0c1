/*
 * Runs a MachineServer in process and connects to it over loopback, for tests of the connection
 * and its frame parsing. FrameMessageBody builds the raw bytes of a streaming frame message for
 * those tests.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using BulletTime.Example;
using BulletTime.Memory;
using BulletTime.Network;
using BulletTime.Network.DataContracts;
using BulletTime.Network.DataContracts.Responses;
using BulletTime.Stubs;

namespace BulletTime.Tests
{
	/// <summary>
	/// A caller's connection to the machine stand-in, which it starts
	/// </summary>
	public class TestConnection : MachineConnection, IDisposable
	{
		public const int FrameMessage = 2063, ErrorRequest = 20, UnansweredRequest = 21;

		/// <summary>
		/// Built with port 0; the constructor connects through the Port the server reports after
		/// Start.
		/// </summary>
		public readonly MachineServer Server = new MachineServer(0, Program.HelloRequest)
		{
			MachineId = 2, MachinesInCluster = 3, ErrorRequest = ErrorRequest, ErrorText = "Camera is busy", UnansweredRequest = UnansweredRequest
		};

		public readonly MemoryManager MemoryManager = new MemoryManager(64);

		public TestConnection()
		{
			// The frame parser is registered before connecting, so that frame messages arriving
			// right after the connection are parsed.
			RegisterResponseParser(FrameMessage, new CameraStreamResponseParser<ServerConfigurationBase>(MemoryManager));
			Server.Start();
			Connect(new IPEndPoint(IPAddress.Loopback, Server.Port));
		}

		/// <summary>
		/// A streaming frame message: its notification, camera header and payload
		/// </summary>
		public static byte[] FrameMessageBody(NetStreamType type, byte[] payload)
		{
			var notification = new NetStreamingFrameNotification
			{
				Type = (int) type, StreamId = 7, DeviceId = 3, FrameNumber = 42,
				PayloadHeaderSize = Marshal.SizeOf<NetCameraStreamHeader>(), PayloadSize = payload.Length
			};
			var header = new NetCameraStreamHeader { Width = 640, Height = 480 };
			// The body consists of the notification, then the camera header, then the payload. For
			// a 10-byte payload the length is both structure sizes plus 10.
			var body = new byte[Marshal.SizeOf(notification) + Marshal.SizeOf(header) + payload.Length];
			// The array is pinned so that StructureToPtr can write into it, and it is freed once
			// both structures are written.
			var handle = GCHandle.Alloc(body, GCHandleType.Pinned);
			Marshal.StructureToPtr(notification, handle.AddrOfPinnedObject(), false);
			Marshal.StructureToPtr(header, handle.AddrOfPinnedObject() + Marshal.SizeOf(notification), false);
			handle.Free();
			// The payload starts directly after the two structures.
			payload.CopyTo(body, body.Length - payload.Length);
			return body;
		}

		public void Dispose()
		{
			// The client side is closed before the server is disposed.
			Close();
			Server.Dispose();
		}
	}
}
