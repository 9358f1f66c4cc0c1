/*
 * Chroma subsampling choices for JPEG compression, numbered 0 to 4, with None as 0.
 */
using System;

namespace BulletTime.Model
{
	[Flags]
	public enum JpegCompressionFlags
	{
		None = 0,
		Subsampling444 = 1,
		Subsampling411 = 2,
		Subsampling420 = 3,
		Subsampling422 = 4,
	}
}
