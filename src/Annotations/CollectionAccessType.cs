using System;

namespace BulletTime.Annotations
{
	/// <summary>
	/// Collection access types
	/// </summary>
	[Flags]
	public enum CollectionAccessType
	{
		/// <summary>
		/// Indicates that collection or enumerable value is not used somehow
		/// (may be read, mutated, iterated, etc. depending on the given type)
		/// </summary>
		None = 0,

		/// <summary>
		/// Indicates that collection or enumerable is read somehow
		/// (included content check, conversion to array, use in 'foreach', etc.),
		/// but contents is not changed
		/// </summary>
		Read = 1,

		/// <summary>
		/// Indicates that collection (not enumerable) is mutated somehow.
		/// Fails on enumerables, because it's unable to detect actual mutation 
		/// of contents of some enumerables (e.g. iterators)
		/// </summary>
		ModifyExistingContent = 2,

		/// <summary>
		/// Indicates that collection content is set to completely new value.
		/// Fails, when collection cannot be mutated (does not have explicit or implicit public setter)
		/// or in case of enumerables
		/// </summary>
		UpdatedContent = ModifyExistingContent | 4
	}
}
