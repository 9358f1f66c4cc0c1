using System.Collections.Generic;

namespace BulletTime.Memory
{
	/// <summary>
	/// Hands out reference-counted memory blocks of one size and reuses those given back
	/// </summary>
	public class MemoryManager
	{
		/// <summary>
		/// Released blocks are reused last in, first out. The lock is needed because Release can
		/// come from any thread.
		/// </summary>
		private readonly Stack<MemoryBlock> _freeBlocks = new Stack<MemoryBlock>();

		public int BlockSize { get; }

		public MemoryManager(int blockSize)
		{
			BlockSize = blockSize;
		}

		/// <summary>
		/// Gives a block held once for the caller
		/// </summary>
		public MemoryBlock Allocate()
		{
			MemoryBlock block = null;
			lock (_freeBlocks)
			{
				if (_freeBlocks.Count > 0)
				{
					block = _freeBlocks.Pop();
				}
			}

			// When no block is free, a new one is made outside the lock; the pool has no upper
			// bound.
			block = block ?? new MemoryBlock(this, new byte[BlockSize]);
			block.AddReference();
			return block;
		}

		internal void Free(MemoryBlock block)
		{
			lock (_freeBlocks)
			{
				_freeBlocks.Push(block);
			}
		}
	}
}
