/*
 * Keeps a frame's bytes in memory blocks under a count that starts at one for the creator; each
 * block gains one reference here and is released once when the count reaches zero.
 */
using System.IO;
using System.Threading;
using BulletTime.Model;

namespace BulletTime.Memory
{
	/// <summary>
	/// A frame's payload held in memory blocks, given back when the last reference is released
	/// </summary>
	public class StreamingFrameContainer : IStreamContainer
	{
		private readonly MemoryBlock[] _blocks;
		private int _references = 1;

		public StreamingFrameContainer(MemoryBlock[] blocks)
		{
			_blocks = blocks;
			foreach (var block in blocks)
			{
				block.AddReference();
			}
		}

		public void AddReference()
		{
			Interlocked.Increment(ref _references);
		}

		public bool TryAddReference()
		{
			// Refuses once the count has hit zero, so a released container is never revived; the
			// loop retries when another thread changes the count between the read and the swap.
			while (true)
			{
				var references = _references;
				if (references <= 0)
				{
					return false;
				}

				if (Interlocked.CompareExchange(ref _references, references + 1, references) == references)
				{
					return true;
				}
			}
		}

		public void Release()
		{
			if (Interlocked.Decrement(ref _references) == 0)
			{
				foreach (var block in _blocks)
				{
					block.Release();
				}
			}
		}

		/// <summary>
		/// Joins each block's used bytes into one buffer.
		/// </summary>
		public Stream GetStream(bool readOnly = true)
		{
			var stream = new MemoryStream();
			foreach (var block in _blocks)
			{
				stream.Write(block.Data, 0, block.Length);
			}

			return new MemoryStream(stream.GetBuffer(), 0, (int) stream.Length, !readOnly);
		}
	}
}
