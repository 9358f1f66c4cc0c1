/*
 * Immutable width and height pair, stored as a parameter value.
 */
namespace BulletTime.Model
{
	public struct ImageResolution
	{
		public int Width { get; }
		public int Height { get; }

		public ImageResolution(int width, int height)
		{
			Width = width;
			Height = height;
		}
	}
}
