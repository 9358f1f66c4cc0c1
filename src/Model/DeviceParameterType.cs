/*
 * Kinds of device parameters: video ones run 0 to 12, audio ones 30 to 33, and Custom is 100.
 */
namespace BulletTime.Model
{
	public enum DeviceParameterType
	{
		PixelFormat = 0,
		Resolution = 1,
		Fps = 2,
		Compression = 3,
		ColorTemperature = 4,
		ShutterSpeed = 5,
		Gain = 6,
		RGain = 7,
		BGain = 8,
		BlackLevel = 9,
		ISO = 10,
		Aperture = 11,
		Bitrate = 12,
		AudioFormat = 30,
		SamplingRate = 31,
		BitsPerSample = 32,
		Channels = 33,
		Custom = 100
	}
}
