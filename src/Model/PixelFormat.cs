/*
 * Pixel layouts as 32-bit unsigned values numbered from 0, with ImageFormatInvalid at the highest
 * value.
 */
namespace BulletTime.Model
{
	public enum PixelFormat : uint
	{
		BayerRg = 0U,
		BayerGr,
		BayerBg,
		BayerGb,
		Mono,
		Rgb,
		Xrgb,
		Yuv,
		YuvPlanar444,
		YuvPlanar422,
		YuvPlanar411,
		YuvPlanar420,
		NV12,
		NV21,
		Float,
		ImageFormatInvalid = 0xffffffff
	}
}
