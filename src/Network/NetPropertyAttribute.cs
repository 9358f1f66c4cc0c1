/*
 * Gives a field its serialization order, null-terminated ASCII text, or a fixed UTF-16 slot of
 * FixedLength characters.
 */
using System;

namespace BulletTime.Network
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class NetPropertyAttribute : Attribute
	{
		public readonly int Order;
		public bool AsciiEncoding;
		public int FixedLength;

		public NetPropertyAttribute(int order)
		{
			Order = order;
		}
	}
}
