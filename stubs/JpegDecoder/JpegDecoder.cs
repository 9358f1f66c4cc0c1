// Stand-in for VsClient.ImageProcessing.JpegDecoder, outside code that can't be had.
// It decodes with WPF's own JPEG decoder, so it builds here and runs only on Windows.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VsClient.ImageProcessing
{
	public class JpegDecoder
	{
		private readonly PixelFormat _format;

		public JpegDecoder(PixelFormat format)
		{
			_format = format;
		}

		/// <summary>
		/// Decodes size bytes of JPEG at jpeg into pixels, in the decoder's pixel format.
		/// </summary>
		public bool Decode(IntPtr jpeg, int size, IntPtr pixels)
		{
			try
			{
				var data = new byte[size];
				Marshal.Copy(jpeg, data, 0, size);
				using (var stream = new MemoryStream(data))
				{
					BitmapSource frame = new JpegBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
					if (frame.Format != _format)
					{
						frame = new FormatConvertedBitmap(frame, _format, null, 0);
					}

					var stride = (frame.PixelWidth * _format.BitsPerPixel + 7) / 8;
					frame.CopyPixels(Int32Rect.Empty, pixels, stride * frame.PixelHeight, stride);
					return true;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
