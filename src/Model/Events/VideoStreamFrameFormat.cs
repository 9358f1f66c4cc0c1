/*
 * Encodings a frame can carry; FrameDisplay decodes Jpeg and copies both raw 24-bit layouts
 * directly.
 */
namespace BulletTime.Model.Events
{
	public enum VideoStreamFrameFormat
	{
		Jpeg,
		Rgb24,
		Bgr24
	}
}
