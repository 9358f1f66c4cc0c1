/*
 * Packed stream header without padding: width, height, image format and compression, in that
 * order.
 */
using System.Runtime.InteropServices;
using BulletTime.Model;

namespace BulletTime.Network.DataContracts.Responses
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NetCameraStreamHeader
	{
		public int Width;
		public int Height;
		public NetImageFormat Format;
		public ImageCompression Compression;
	}
}
