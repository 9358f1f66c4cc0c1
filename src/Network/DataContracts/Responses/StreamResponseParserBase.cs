/*
 * Parses a streaming-frame response: Parse pins the buffer, reads the notification header from its
 * start and hands the rest of the body to a subclass, which can copy payload bytes into memory
 * blocks.
 */
using System;
using System.Runtime.InteropServices;
using BulletTime.Memory;

namespace BulletTime.Network.DataContracts.Responses
{
	public abstract class StreamResponseParserBase<TServerConf> : IResponseParser<TServerConf>
		where TServerConf : ServerConfigurationBase
	{
		private readonly MemoryManager _memoryManager;

		protected StreamResponseParserBase(MemoryManager memoryManager)
		{
			_memoryManager = memoryManager;
		}

		public unsafe object Parse(byte[] readBuffer, uint headerBodySize, TServerConf serverConfiguration, object userData)
		{
			fixed (byte* start = readBuffer)
			{
				var buffer = start;
				var header = SerializationUtils.Read<NetStreamingFrameNotification>(ref buffer);
				// Bytes left are the header-plus-body size minus what the header read advanced;
				// e.g. a total of 1000 with a 40-byte header leaves 960.
				return Parse(buffer, (int) (headerBodySize - (buffer - start)), header, serverConfiguration, userData);
			}
		}

		protected abstract unsafe object Parse(byte* buffer, int bufferSize, NetStreamingFrameNotification header,
			TServerConf serverConfiguration, object userData);

		/// <summary>
		/// Copies size bytes into blocks of the memory manager, each held once for the caller
		/// </summary>
		protected unsafe MemoryBlock[] ReadBufferToBlocks(byte* buffer, int size)
		{
			// Rounds up: with 4096-byte blocks, 10000 bytes fill 3 blocks of 4096, 4096 and 1808;
			// a size of 0 gives no blocks.
			var blocks = new MemoryBlock[(size + _memoryManager.BlockSize - 1) / _memoryManager.BlockSize];
			for (var i = 0; i < blocks.Length; i++)
			{
				blocks[i] = _memoryManager.Allocate();
				blocks[i].Length = Math.Min(size, _memoryManager.BlockSize);
				Marshal.Copy((IntPtr) buffer, blocks[i].Data, 0, blocks[i].Length);
				buffer += blocks[i].Length;
				size -= blocks[i].Length;
			}

			return blocks;
		}
	}
}
