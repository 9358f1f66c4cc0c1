using System.Runtime.InteropServices;
using BulletTime.Model;

namespace BulletTime.Network.DataContracts.Responses
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NetImageFormat
	{
		/// <summary>
		/// PixelFormat is uint-backed, so this struct is 12 bytes: three 4-byte fields.
		/// </summary>
		public PixelFormat PixelFormat; //of LibctrlPixelFormat enum
		public int ComponentBitDepth; //of image data, e.g. 10 for 10bit per channel
		public int PixelSize; //in bytes
		/*The actual frame data start at 4-byte aligned offset (including PixelFormat)*/
	}
}
