/*
 * Runs a request/response protocol with one machine over a TCP socket. Connect opens the socket
 * and starts a reader thread. If a hello request is defined, it sends that request and keeps the
 * reply as Configuration. SendCommand serializes a command behind a NetRequestHeader into a shared
 * write buffer, publishes a TaskCompletionSource in _waitForResponseTask, writes, and waits for
 * the reader or a timeout. The reader validates each header, reads the body and decodes it with
 * the parser registered for its type. It then either completes the pending task or raises
 * AsyncMessage. Socket failures and timeouts close the socket, and the reader then raises
 * Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BulletTime.Model;
using BulletTime.Network.DataContracts;
using BulletTime.Services;
using NLog;

namespace BulletTime.Network
{
	public abstract class MachineConnectionBase<TServerConfig> where TServerConfig : ServerConfigurationBase
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private Socket _controlSocket;
		private readonly ILocalizationService _localizationService;
		/// <summary>
		/// Reused for every response and always filled from index 0; it starts at 4 MiB (0x400 *
		/// 0x1000 bytes) and is grown by EnsureBufferSize.
		/// </summary>
		private byte[] _readBuffer = new byte[0x400 * 0x1000];
		private NetworkStream _stream;
		/// <summary>
		/// Holds the one request being built; it is replaced by a larger array when a request does
		/// not fit.
		/// </summary>
		private byte[] _writeBuffer = new byte[0x400 * 0x1000];
		/// <summary>
		/// Length of the request built so far; SendCommand resets it to 0 after taking it as the
		/// write length.
		/// </summary>
		private int _writeBufferOffset;
		/// <summary>
		/// The single pending command, set by the sending thread and completed or cleared by the
		/// reader thread, hence volatile.
		/// </summary>
		private volatile TaskCompletionSource<object> _waitForResponseTask;
		/// <summary>
		/// The caller's userData for the in-flight command, handed to whichever parser decodes the
		/// next response.
		/// </summary>
		private object _currentCommandUserData;
		/// <summary>
		/// Allows one command in flight at a time, so one pending task and one write buffer are
		/// enough.
		/// </summary>
		private readonly AsyncLock _sendLock = new AsyncLock();

		private readonly Dictionary<int, IResponseParser<TServerConfig>> _responseParsers =
			new Dictionary<int, IResponseParser<TServerConfig>>();

		/// <summary>
		/// Milliseconds to wait for a normal reply before the connection is aborted.
		/// </summary>
		public int OperationTimeout { get; set; } = 5000;

		/// <summary>
		/// Milliseconds for commands marked IsLongRunning; 300000 ms is five minutes.
		/// </summary>
		public int LongOperationTimeout { get; set; } = 300000;

		/// <summary>
		/// Milliseconds allowed for writing one request to the stream.
		/// </summary>
		public int WriteSocketTimeout { get; set; } = 5000;

		public TServerConfig Configuration { get; private set; }

		public event EventHandler Disconnected;
		public event EventHandler<AsyncMessageEventArgs> AsyncMessage;

		protected MachineConnectionBase(ILocalizationService localizationService)
		{
			_localizationService = localizationService;
		}

		/// <summary>
		/// Registering the same message id again replaces the earlier parser.
		/// </summary>
		protected void RegisterResponseParser(int message, IResponseParser<TServerConfig> responseParser)
		{
			_responseParsers[message] = responseParser;
		}

		/// <summary>
		/// Returns the number of bytes SerializeVariableLengthObject writes for obj, so the two
		/// must follow the same rules; expectedType only matters when obj is null.
		/// </summary>
		private int MeasureObjectSize(Type expectedType, object obj)
		{
			var size = 0;
			var type = obj?.GetType();

			// UTF-16 text plus a two-byte terminator: "abc" gives 3 * 2 + 2 = 8 bytes.
			if (type == typeof(string) || (type == null && expectedType == typeof(string)))
			{
				var str = (string)obj;
				if (str != null)
				{
					size += 2 * str.Length;
				}
				return size + sizeof(short);
			}

			// Byte arrays are written raw, with no count prefix.
			if (obj is byte[])
			{
				return ((byte[])obj).Length;
			}

			// Other arrays take a four-byte count plus their elements: an int[3] is 3 * 4 + 4 = 16
			// bytes.
			if (obj is Array)
			{
				foreach (var item in obj as Array)
				{
					size += MeasureObjectSize(null, item);
				}

				return size + sizeof(int);
			}

			// Enums count as their underlying integer, and structs not marked variable-length
			// count at their marshaled size; variable-length structs fall through to the field
			// walk.
			if (type != null && type.IsValueType)
			{
				if (type.IsEnum)
				{
					return Marshal.SizeOf(type.GetEnumUnderlyingType());
				}
				var attr = type.GetCustomAttribute<NetCommandAttribute>();
				if (attr == null || !attr.IsVariableLength)
				{
					return Marshal.SizeOf(type);
				}
			}

			// A null array still costs its four-byte zero count; any other null writes nothing.
			if (obj == null)
			{
				return expectedType?.IsArray == true ? sizeof(int) : 0;
			}

			// Public instance fields are summed in NetProperty Order; fields without the attribute
			// sort as 0, and OrderBy keeps ties in reflection order.
			foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(x =>
			{
				var attr = x.GetCustomAttribute<NetPropertyAttribute>();
				if (attr != null)
				{
					return attr.Order;
				}

				return 0;
			}).ToArray())
			{
				var attr = field.GetCustomAttribute<NetPropertyAttribute>();
				if (attr != null && field.FieldType == typeof(string) && attr.AsciiEncoding)
				{
					// ASCII fields take one byte per character plus one for the terminator.
					size += (((string)field.GetValue(obj))?.Length ?? 0) + 1;
				}
				else if (attr != null && field.FieldType == typeof(string) && attr.FixedLength != 0)
				{
					// Fixed-length fields take a slot of FixedLength UTF-16 characters, whatever
					// the string's length.
					size += attr.FixedLength * 2;
				}
				else
				{
					size += MeasureObjectSize(field.FieldType, field.GetValue(obj));
				}
			}

			return size;
		}

		/// <summary>
		/// Writes val at offset and advances offset past it. field supplies the declared type and
		/// the NetProperty settings. It is null for top-level objects and array elements, so
		/// strings there always use the null-terminated UTF-16 form.
		/// </summary>
		private unsafe void SerializeVariableLengthObject(FieldInfo field, object val, ref byte* offset)
		{
			var type = val?.GetType();

			if (type == typeof(string) || (type == null && field?.FieldType == typeof(string)))
			{
				var attr = field?.GetCustomAttribute<NetPropertyAttribute>();
				var str = (string)val;
				if (attr != null && attr.AsciiEncoding)
				{
					// Writes ASCII text
					if (val != null)
					{
						fixed (byte* buf = Encoding.ASCII.GetBytes(str))
						{
							Interop.memcpy((IntPtr)(offset), (IntPtr)(buf), str.Length);
						}

						offset += str.Length;
					}

					*(short*)offset = 0;
					offset++;
				}
				else if (attr != null && attr.FixedLength != 0)
				{
					// Writes unicode fixed length text
					Interop.ZeroMemory(offset, 2 * attr.FixedLength);
					// The slot was zeroed first, so shorter strings are zero padded and longer
					// ones are cut to FixedLength characters; FixedLength 8 with "abc" writes 6
					// text bytes and 10 zeros and advances 16.
					if (val != null)
					{
						fixed (byte* buf = Encoding.Unicode.GetBytes(str))
						{
							Interop.memcpy((IntPtr)(offset), (IntPtr)(buf), 2 * Math.Min(str.Length, attr.FixedLength));
						}
					}

					offset += 2 * attr.FixedLength;
				}
				else
				{
					if (val != null)
					{
						fixed (byte* buf = Encoding.Unicode.GetBytes(str))
						{
							Interop.memcpy((IntPtr)(offset), (IntPtr)(buf), 2 * str.Length);
						}

						offset += 2 * str.Length;
					}
					// Writes unicode null-terminated text
					*(short*)offset = 0;
					offset += 2;
				}

				return;
			}

			// Byte arrays are copied raw with no count; a null byte[] field instead reaches the
			// array branch below and writes a count of 0.
			if (type == typeof(byte[]))
			{
				var buf = (byte[])val;
				fixed (byte* dataPtr = buf)
				{
					Interop.memcpy((IntPtr)(offset), (IntPtr)(dataPtr), buf.Length);
				}

				offset += buf.Length;
				return;
			}

			// A count is written first and then each element with no field, so an empty or null
			// array writes only a four-byte zero.
			if (val is Array || field != null && field.FieldType.IsArray)
			{
				var array = (Array)val;
				*(int*)offset = array?.Length ?? 0;
				offset += 4;

				if (array != null)
				{
					foreach (var elem in array)
					{
						SerializeVariableLengthObject(null, elem, ref offset);
					}
				}
				
				return;
			}

			if (type != null && type.IsValueType)
			{
				int size;
				if (type.IsEnum)
				{
					size = Marshal.SizeOf(type.GetEnumUnderlyingType());
					// Enums are converted to their underlying integer, so StructureToPtr writes a
					// plain number of that size.
					val = Convert.ChangeType(val, type.GetEnumUnderlyingType());
				}
				else
				{
					size = Marshal.SizeOf(type);
				}
				var attr = type.GetCustomAttribute<NetCommandAttribute>();
				// Structs not marked variable-length are marshaled whole; variable-length ones are
				// walked field by field below.
				if (attr == null || !attr.IsVariableLength)
				{
					Marshal.StructureToPtr(val, (IntPtr)offset, false);
					offset += size;
					return;
				}
			}

			// Any other null value writes nothing, matching its zero measured size.
			if (val == null)
			{
				return;
			}

			// Fields are visited in the same order as in MeasureObjectSize, which keeps the
			// measured size and the written bytes in step.
			foreach (var cfield in type.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(x =>
			{
				var attr = x.GetCustomAttribute<NetPropertyAttribute>();
				if (attr != null)
				{
					return attr.Order;
				}

				return 0;
			}).ToArray())
			{
				SerializeVariableLengthObject(cfield, cfield.GetValue(val), ref offset);
			}
		}

		/// <summary>
		/// Measuring first gives both the header's BodySize and the capacity to reserve before
		/// anything is written.
		/// </summary>
		private unsafe void SerializeVariableLengthCommand(object body, int request)
		{
			var sizePayload = MeasureObjectSize(null, body);
			var message = new NetRequestHeader(request, (uint)(sizePayload));

			// Growing replaces the array, so it must happen before the array is pinned below.
			EnsureBufferSize(ref _writeBuffer, sizePayload + Marshal.SizeOf(message));

			WriteBytes(message);
			// The payload is written through a raw pointer rather than WriteBytes, so the offset
			// is moved past it here; SendCommand uses this offset as the request length.
			_writeBufferOffset += sizePayload;

			fixed (byte* buf = _writeBuffer)
			{
				var offset = buf + Marshal.SizeOf(message);
				SerializeVariableLengthObject(null, body, ref offset);
			}
		}

		/// <summary>
		/// Serializes body, sends it, and returns the object the reader thread parses from the
		/// reply. A write timeout or a response timeout aborts the connection.
		/// </summary>
		public async Task<object> SendCommand<TCommand>(TCommand body, object userData)
		{
			var type = body.GetType();
			var netCommandAttr = type.GetCustomAttribute<NetCommandAttribute>();
			if (netCommandAttr == null)
			{
				throw new ArgumentException("Command body type is not marked with NetCommandAttribute attribute",
					nameof(body));
			}

			// The lock is held until the reply arrives or the wait ends, so the write buffer,
			// offset, user data and pending task belong to this call alone.
			using (await _sendLock.Lock())
			{
				var request = netCommandAttr.Command;

				if (!_controlSocket.Connected)
				{
					throw new Exception(_localizationService.GetString("ConnectionIsClosed"));
				}

				if (netCommandAttr.IsVariableLength)
				{
					SerializeVariableLengthCommand(body, request);
				}
				else
				{
					// Fixed-length commands are marshaled straight after the header at their
					// marshaled size.
					var sizePayload = Marshal.SizeOf(body);
					var message = new NetRequestHeader(request, (uint)(sizePayload));
					EnsureBufferSize(ref _writeBuffer, sizePayload + Marshal.SizeOf(message));

					WriteBytes(message);
					WriteBytes(body);
				}

				// The length is taken before the offset is reset, so the next command starts at 0.
				var reqLength = _writeBufferOffset;
				_writeBufferOffset = 0;
				// Stored before the write, so the reader can pass it to the parser of the reply.
				_currentCommandUserData = userData;

				var task = new TaskCompletionSource<object>();
				var timeoutCancellationTokenSource = new CancellationTokenSource();

				var writeCancellationSource = new CancellationTokenSource(WriteSocketTimeout);

				var timeout = SelectTimeout(body, netCommandAttr);

				lock (_sendLock)
				{
					// The task is published before writing, so a reply that arrives at once still
					// finds a waiter.
					_waitForResponseTask = task;
				}

				try
				{
					await _stream.WriteAsync(_writeBuffer, 0, reqLength, writeCancellationSource.Token);
				}
				catch (OperationCanceledException)
				{
					// A write that runs past WriteSocketTimeout closes the socket and rethrows the
					// cancellation.
					_currentCommandUserData = null;
					AbortConnection();
					throw;
				}

				try
				{
					// If the reader completes the task first, the delay is cancelled and the
					// task's result or exception is returned to the caller; a machine error
					// arrives here as an OperationCanceledException with its text and code.
					if (await Task.WhenAny(task.Task,
							Task.Delay(timeout, timeoutCancellationTokenSource.Token)) == task.Task)
					{
						timeoutCancellationTokenSource.Cancel();
						return await task.Task;
					}
				}
				finally
				{
					_currentCommandUserData = null;
				}

				// On timeout the pending task is cancelled and the socket closed, which stops the
				// reader thread.
				task.TrySetCanceled();
				AbortConnection();
				throw new TimeoutException(_localizationService.GetString("TheOperationHasTimedOut"));
			}
		}

		private int SelectTimeout<TCommand>(TCommand body, NetCommandAttribute netCommandAttr)
		{
			if (netCommandAttr.IsLongRunning)
			{
				return LongOperationTimeout;
			}

			return OperationTimeout;
		}

		private void AbortConnection()
		{
			// Close failures are only logged, so the caller's own exception still propagates.
			try
			{
				Close();
			}
			catch (Exception e)
			{
				Logger.Error(e, "Unable to abort connection");
			}
		}

		/// <summary>
		/// Only grows, to one and a half times the needed size, and drops the old contents; callers
		/// grow before writing. Needing 5,000,000 bytes with a 4,194,304-byte buffer gives
		/// 7,500,000.
		/// </summary>
		private static void EnsureBufferSize(ref byte[] buffer, int size)
		{
			if (buffer.Length < size)
			{
				buffer = new byte[(int) (size * 1.5)];
			}
		}

		/// <summary>
		/// Marshals body at the current write offset and advances the offset by its marshaled size;
		/// capacity must already be ensured.
		/// </summary>
		private void WriteBytes<TCommand>(TCommand body)
		{
			unsafe
			{
				fixed (byte* bytes = _writeBuffer)
				{
					Marshal.StructureToPtr(body, (IntPtr)bytes + _writeBufferOffset, true);
					_writeBufferOffset += Marshal.SizeOf(body);
				}
			}
		}

		/// <summary>
		/// Fills _readBuffer from index 0 with exactly bytesToRead bytes, looping because Receive
		/// may return fewer. It returns false when the peer closes and Receive returns 0. Each call
		/// overwrites what the previous one read.
		/// </summary>
		private bool Read(int bytesToRead)
		{
			var offset = 0;

			EnsureBufferSize(ref _readBuffer, bytesToRead);
			while (bytesToRead > 0)
			{
				var len = _controlSocket.Receive(_readBuffer, offset, bytesToRead, SocketFlags.None);
				if (len == 0)
				{
					return false;
				}

				bytesToRead -= len;
				offset += len;
			}

			return true;
		}

		private T Deserialize<T>(int offset) where T : struct
		{
			unsafe
			{
				fixed (byte* buf = _readBuffer)
				{
					return Marshal.PtrToStructure<T>((IntPtr) (buf + offset));
				}
			}
		}

		/// <summary>
		/// Runs on the reader thread until the socket fails or is closed, handling one response per
		/// pass of the loop.
		/// </summary>
		private unsafe void ReadMessagesWorkingProc()
		{
			var hasObjectDisposedException = false;
			string disconnectReason = "Machine was disconnected";
			// Read once when the thread starts, before this connection's hello reply can set
			// Configuration, so logs show the previous connection's id or -1.
			var machineId = Configuration?.MachineId ?? -1;

			while (true)
			{
				try
				{
					if (!Read(sizeof(NetResponseHeader)))
					{
						Logger.Trace($"Connection to machine {machineId} disconnected by remote host");
						break;
					}

					var respHeader = Deserialize<NetResponseHeader>(0);
					// The CRC covers every header byte but the last four; a mismatch ends the loop
					// and closes the connection.
					var calculatedCrc = Crc.Crc32(0, _readBuffer, 0, sizeof(NetResponseHeader) - 4);
					if (respHeader.Crc != calculatedCrc)
					{
						disconnectReason = $"Invalid message header received from machine {machineId}";
						Logger.Trace($"Invalid message header received from machine {machineId}");
						break;
					}

					var errorMessageText = "<unknown>";
					if (respHeader.ErrorTextLength != 0)
					{
						if (!Read(respHeader.ErrorTextLength))
						{
							Logger.Trace($"Connection to machine {machineId} disconnected by remote host");
							break;
						}

						// Decoded now because the body read below reuses the same buffer and
						// overwrites the text.
						errorMessageText = Encoding.UTF8.GetString(_readBuffer, 0, respHeader.ErrorTextLength);
					}

					// A failed reply to a command fails the pending task with the text and code,
					// e.g. "<unknown> (5)" when no text came. The body is then read and dropped so
					// the next header starts in the right place.
					if (respHeader.Result != 0 && !IsAsyncResponse(respHeader))
					{
						var requestTask = _waitForResponseTask;
						_waitForResponseTask = null;

						requestTask?.TrySetException(new OperationCanceledException(
							$"{errorMessageText} ({respHeader.Result})"));

						if (!Read((int) respHeader.BodySize))
						{
							Logger.Trace($"Connection to machine {machineId} disconnected by remote host");
							break;
						}

						continue;
					}

					if (!Read((int) respHeader.BodySize))
					{
						Logger.Trace($"Connection to machine {machineId} disconnected by remote host");
						break;
					}

					object result;

					// Unregistered types become UnknownMessage, which copies the body because
					// _readBuffer is reused by the next read.
					if (!_responseParsers.TryGetValue(respHeader.ResponseType, out var responseParser))
					{
						result = new UnknownMessage(respHeader.ResponseType, _readBuffer, (int) respHeader.BodySize);
					}
					else
					{
						result = responseParser.Parse(_readBuffer, respHeader.BodySize, Configuration,
							_currentCommandUserData);
					}

					// Replies complete the pending command. Async messages go to
					// OnAsyncNotification on this thread and are disposed right after, so handlers
					// must not keep a disposable body.
					if (!IsAsyncResponse(respHeader))
					{
						var requestTask = _waitForResponseTask;
						_waitForResponseTask = null;
						requestTask?.TrySetResult(result);
					}
					else
					{
						try
						{
							OnAsyncNotification(respHeader.ResponseType, result, respHeader.Result, errorMessageText);
						}
						finally
						{
							if (result is IDisposable)
							{
								((IDisposable)result).Dispose();
							}
						}
					}
				}
				catch (SocketException e)
				{
					disconnectReason = e.Message;
					break;
				}
				catch (ObjectDisposedException)
				{
					hasObjectDisposedException = true;
					break;
				}
				catch (Exception e)
				{
					// A parser failure fails the pending command, but the loop keeps reading.
					Logger.Trace(e, $"Machine {machineId}: Failed to parse response");
					if (_waitForResponseTask != null && !_waitForResponseTask.Task.IsCompleted)
					{
						_waitForResponseTask.TrySetException(new OperationCanceledException(e.Message));
					}
				}
			}

			if (disconnectReason != null)
			{
				Logger.Trace($"Connection to machine {machineId} was closed because: {disconnectReason}");
			}

			// A command still waiting when the loop ends fails with the disconnect reason instead
			// of waiting for its timeout.
			if (_waitForResponseTask != null && !_waitForResponseTask.Task.IsCompleted)
			{
				_waitForResponseTask.TrySetException(new OperationCanceledException(disconnectReason));
			}

			if (!hasObjectDisposedException)
			{
				Close();
			}

			// Raised on the reader thread.
			OnDisconnected();
		}

		private Thread _readMessagesThread;

		/// <summary>
		/// Decides whether a response is an unsolicited notification rather than the reply to the
		/// pending command.
		/// </summary>
		protected abstract bool IsAsyncResponse(NetResponseHeader header);

		/// <summary>
		/// Returning null skips the hello exchange; otherwise the reply must be a TServerConfig.
		/// </summary>
		public abstract object BuildHelloRequest();

		/// <summary>
		/// Replaces any current connection: the old socket is closed and its reader thread joined
		/// before a new one starts, so two readers never share the buffers.
		/// </summary>
		public void Connect(IPEndPoint endpoint)
		{
			Close();
			_readMessagesThread?.Join();

			_controlSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
			_controlSocket.Connect(endpoint);

			_stream = new NetworkStream(_controlSocket);

			// The reader starts before the hello is sent, since only the reader can complete the
			// hello's task.
			_readMessagesThread = new Thread(ReadMessagesWorkingProc);
			_readMessagesThread.Start();

			if (BuildHelloRequest() != null)
			{
				// Blocks the calling thread until the reply arrives; failures surface through
				// Result wrapped in AggregateException.
				var hello = SendCommand(BuildHelloRequest(), null).Result as TServerConfig;
				if (hello == null)
				{
					throw new Exception("Invalid response to SayHello");
				}

				Configuration = hello;
			}
		}

		/// <summary>
		/// Only closes the socket; the reader thread then leaves its loop and raises Disconnected.
		/// </summary>
		public void Close()
		{
			_controlSocket?.Close();
		}

		protected virtual void OnDisconnected()
		{
			Disconnected?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Called on the reader thread; body is disposed when this returns if it is IDisposable.
		/// </summary>
		protected virtual void OnAsyncNotification(int type, object body, int result, string errorText)
		{
			AsyncMessage?.Invoke(this, new AsyncMessageEventArgs(type, body, result, errorText));
		}
	}
}
