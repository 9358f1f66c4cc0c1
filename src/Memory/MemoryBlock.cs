using System.Threading;

namespace BulletTime.Memory
{
	/// <summary>
	/// A block of a MemoryManager, given back to it when its reference count falls to zero
	/// </summary>
	public class MemoryBlock
	{
		private readonly MemoryManager _owner;
		/// <summary>
		/// Starts at zero; Allocate adds the first reference.
		/// </summary>
		private int _references;

		public byte[] Data { get; }

		/// <summary>
		/// Bytes of Data in use
		/// </summary>
		public int Length { get; set; }

		internal MemoryBlock(MemoryManager owner, byte[] data)
		{
			_owner = owner;
			Data = data;
		}

		public void AddReference()
		{
			Interlocked.Increment(ref _references);
		}

		public void Release()
		{
			// Length is cleared before the block goes back to the pool, so reuse starts empty.
			if (Interlocked.Decrement(ref _references) == 0)
			{
				Length = 0;
				_owner.Free(this);
			}
		}
	}
}
