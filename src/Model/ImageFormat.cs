/*
 * Value type describing pixel layout, component bit depth and pixel size.
 */
namespace BulletTime.Model
{
	public struct ImageFormat
	{
		public PixelFormat PixelFormat { get; set; }
		public int ComponentBitDepth { get; set; }
		public uint PixelSize { get; set; }
	}
}
