/*
 * Request header packed with no padding: a request id, the body length, and a CRC chained over the
 * id's four bytes and then the length's four bytes.
 */
using System;
using System.Runtime.InteropServices;
using BulletTime.Services;

namespace BulletTime.Network.DataContracts
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NetRequestHeader
	{
		public int Request;
		public uint BodySize;
		public uint Crc;

		public NetRequestHeader(int request, uint bodySize)
		{
			Request = request;
			BodySize = bodySize;
		
			Crc = Services.Crc.Crc32(0, BitConverter.GetBytes(Request), 0, 4);
			Crc = Services.Crc.Crc32(Crc, BitConverter.GetBytes(BodySize), 0, 4);
		}
	}
}
