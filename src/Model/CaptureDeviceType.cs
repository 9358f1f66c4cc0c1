/*
 * Byte-sized kind of capture device: Camera is 0, Audio is 1.
 */
namespace BulletTime.Model
{
	public enum CaptureDeviceType : byte
	{
		Camera,
		Audio
	}
}
