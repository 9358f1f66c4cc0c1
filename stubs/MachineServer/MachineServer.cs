// Stand-in for the camera machine's server, which can't be had. A plain TCP listener on a loopback port:
// it answers the hello request with its own settings, echoes every other request's body under the
// request's code, and can send an unsolicited message to the connected client.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BulletTime.Network.DataContracts;
using BulletTime.Services;

namespace BulletTime.Stubs
{
	public class MachineServer : IDisposable
	{
		private readonly TcpListener _listener;
		private readonly int _helloRequest;
		private readonly object _sendSync = new object();
		private Socket _client;

		public int MachineId { get; set; } = 1;
		public Guid InstanceId { get; set; } = Guid.NewGuid();
		public int MachinesInCluster { get; set; } = 1;

		/// <summary>
		/// Request code answered with Result 1 and ErrorText
		/// </summary>
		public int ErrorRequest { get; set; } = -1;
		public string ErrorText { get; set; } = "Error";

		/// <summary>
		/// Request code left unanswered
		/// </summary>
		public int UnansweredRequest { get; set; } = -1;

		/// <summary>
		/// Request code answered with half its body, after which the connection is closed
		/// </summary>
		public int HalfAnsweredRequest { get; set; } = -1;

		public int Port => ((IPEndPoint) _listener.LocalEndpoint).Port;

		/// <param name="port">Loopback port to listen on, 0 for any free one</param>
		/// <param name="helloRequest">Request code answered with MachineId, InstanceId and MachinesInCluster</param>
		public MachineServer(int port, int helloRequest)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_helloRequest = helloRequest;
		}

		public void Start()
		{
			_listener.Start();
			new Thread(AcceptProc) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Sends an unsolicited message to the connected client, with a wrong header CRC and a result where asked
		/// </summary>
		public void SendMessage(int type, byte[] body, bool wrongCrc = false, int result = 0)
		{
			Send(type, body, result, null, wrongCrc);
		}

		public void Dispose()
		{
			_listener.Stop();
			_client?.Close();
		}

		private void AcceptProc()
		{
			try
			{
				while (true)
				{
					_client = _listener.AcceptSocket();
					try
					{
						Serve(_client);
					}
					catch (SocketException)
					{
						// This client's connection failed: accept the next one
					}
				}
			}
			catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
			{
			}
		}

		private void Serve(Socket client)
		{
			while (true)
			{
				var header = Receive(client, 12);
				if (header == null)
				{
					return;
				}

				var request = BitConverter.ToInt32(header, 0);
				var bodySize = BitConverter.ToUInt32(header, 4);
				var body = Receive(client, (int) bodySize);
				if (BitConverter.ToUInt32(header, 8) != new NetRequestHeader(request, bodySize).Crc || body == null)
				{
					client.Close();
					return;
				}

				if (request == _helloRequest)
				{
					var hello = new MemoryStream();
					var writer = new BinaryWriter(hello);
					writer.Write(MachineId);
					writer.Write(InstanceId.ToByteArray());
					writer.Write(MachinesInCluster);
					Send(request, hello.ToArray(), 0, null, false);
				}
				else if (request == ErrorRequest)
				{
					Send(request, body, 1, ErrorText, false);
				}
				else if (request == HalfAnsweredRequest)
				{
					Send(request, body, 0, null, false, body.Length / 2);
					client.Close();
					return;
				}
				else if (request != UnansweredRequest)
				{
					Send(request, body, 0, null, false);
				}
			}
		}

		private static byte[] Receive(Socket client, int size)
		{
			var buffer = new byte[size];
			for (var offset = 0; offset < size;)
			{
				var len = client.Receive(buffer, offset, size - offset, SocketFlags.None);
				if (len == 0)
				{
					return null;
				}

				offset += len;
			}

			return buffer;
		}

		private void Send(int type, byte[] body, int result, string errorText, bool wrongCrc, int leftOut = 0)
		{
			var text = Encoding.UTF8.GetBytes(errorText ?? string.Empty);
			var message = new MemoryStream();
			var writer = new BinaryWriter(message);
			writer.Write(type);
			writer.Write((uint) body.Length);
			writer.Write(result);
			writer.Write(text.Length);
			var crc = Crc.Crc32(0, message.GetBuffer(), 0, 16);
			writer.Write(wrongCrc ? ~crc : crc);
			writer.Write(text);
			writer.Write(body);

			lock (_sendSync)
			{
				_client.Send(message.ToArray(), (int) message.Length - leftOut, SocketFlags.None);
			}
		}
	}
}
