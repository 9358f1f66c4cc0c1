using System.Runtime.InteropServices;

namespace BulletTime.Network.DataContracts
{
	/// <summary>
	/// Pack = 1 keeps this at 20 bytes: five 4-byte fields with no padding.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NetResponseHeader
	{
		public int ResponseType; //of ResponseTypeId enum
		public uint BodySize; //size in bytes of the data following this header
		public int Result; //of ResultId enum 
		public int ErrorTextLength; //size in bytes of the non-zero-terminated utf-8 string following the data payload, or 0 if no error text
		public uint Crc;
	}
}
