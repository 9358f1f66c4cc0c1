namespace BulletTime.Model
{
	/// <summary>
	/// Image compression kinds numbered from 0; ImageCompressionMax follows the last real one.
	/// </summary>
	public enum ImageCompression
	{
		ImageCompressionUncomressed,
		ImageCompressionDcc,
		ImageCompressionJpeg,
		ImageCompressionJpeg2000,
		ImageCompressionH264,
		ImageCompressionH265,
		ImageCompressionMax
	}
}
