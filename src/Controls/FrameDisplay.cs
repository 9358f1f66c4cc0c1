/*
 * Shows a video stream's frames as a WPF image. NewFrame events hand frames to OnNewFrame, which
 * keeps only the newest one pending and releases any older one, so frames are dropped when
 * decoding falls behind. A background thread waits on _sync, takes the pending frame, decodes JPEG
 * or copies raw 24-bit bytes into a reused buffer, then has the dispatcher copy that buffer into a
 * WriteableBitmap shown as Source. Loaded and Unloaded start or stop that thread and subscribe or
 * unsubscribe through StreamChanged.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BulletTime.Model;
using BulletTime.Model.Events;
using VsClient.ImageProcessing;
using Image = System.Windows.Controls.Image;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace BulletTime.Controls
{
	public class FrameDisplay : Image
	{
		/// <summary>
		/// Registers Stream; every change of its value runs StreamChanged, which moves the NewFrame
		/// subscription to the new stream.
		/// </summary>
		public static readonly DependencyProperty StreamProperty = DependencyProperty.Register("Stream",
			typeof(VideoStreamInfo), typeof(FrameDisplay), new PropertyMetadata(null, StreamChanged));

		/// <summary>
		/// Guards the pending frame, the reset and stop flags, the thread field and the subscribed
		/// stream; the decode thread also waits on it.
		/// </summary>
		private readonly object _sync = new object();

		private readonly JpegDecoder _jpegDecoder = new JpegDecoder(PixelFormats.Bgra32);
		private VideoStreamInfo _streamInfo;

		public FrameDisplay()
		{
			Unloaded += OnUnloaded;
			Loaded += OnLoaded;
		}

		protected override void OnInitialized(EventArgs e)
		{
			_decodeThread = new Thread(DecodeProc) { IsBackground = true };
			_decodeThread.Start();
			base.OnInitialized(e);
		}

		/// <summary>
		/// Newest undecoded frame, holding one accumulator reference that must be released when it
		/// is replaced, taken or dropped.
		/// </summary>
		private VideoStreamFrame _pendingFrame;
		/// <summary>
		/// Set when a null frame arrives or Reset drops the pending frame, so the decode thread
		/// blanks Source.
		/// </summary>
		private bool _reset;

		public VideoStreamInfo Stream
		{
			get { return (VideoStreamInfo) GetValue(StreamProperty); }
			set { SetValue(StreamProperty, value); }
		}
		public double WindowWidth { get; set; }
		public double WindowHeight { get; set; }

		/// <summary>
		/// Wakes the decode thread so it releases any pending frame and exits, then unsubscribes by
		/// replaying a change to null; the Stream value itself stays set.
		/// </summary>
		private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
		{
			lock (_sync)
			{
				_stopDecodeThread = true;
				Monitor.PulseAll(_sync);
			}
			Reset();
			StreamChanged(this, new DependencyPropertyChangedEventArgs(StreamProperty, Stream, null));
		}

		/// <summary>
		/// Restarts the decode thread if it has exited, then resubscribes with the current Stream
		/// and shows its current frame.
		/// </summary>
		private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
		{
			lock (_sync)
			{
				_stopDecodeThread = false;
				if (_decodeThread == null)
				{
					_decodeThread = new Thread(DecodeProc) { IsBackground = true };
					_decodeThread.Start();
				}
			}
			StreamChanged(this, new DependencyPropertyChangedEventArgs(StreamProperty, null, Stream));
		}

		private WriteableBitmap _bitmap;
		private byte[] _readFrameBuffer;
		private byte[] _decodeFrameBuffer;
		private Thread _decodeThread;
		private bool _stopDecodeThread;
		
		/// <summary>
		/// Checks stop, then a pending frame, then reset, so stop wins and an unloaded control
		/// decodes nothing more. Clearing _decodeThread on exit lets OnLoaded start a new thread.
		/// </summary>
		private unsafe void DecodeProc()
		{
			while (true)
			{
				VideoStreamFrame frame;
				lock (_sync)
				{
					frame = null;
					while (true)
					{
						if (_stopDecodeThread)
						{
							if (_pendingFrame!=null)
							{
								_pendingFrame.Accumulator.Release();
								_pendingFrame = null;
							}
							_decodeThread = null;
							return;
						}
						if (_pendingFrame != null)
						{
							frame = _pendingFrame;
							_pendingFrame = null;
							break;
						}
						if(_reset)
						{
							_reset = false;
							break;
						}
						// Releases the lock until OnNewFrame, Reset or OnUnloaded pulses.
						Monitor.Wait(_sync);
					}
				}
				if (frame != null)
				{
					try
					{
						PixelFormat frameFormat;
						// Jpeg maps to 32 bits per pixel, matching the decoder's Bgra32 output; an
						// unknown format continues the loop, and the finally still releases the
						// frame.
						switch (frame.Format)
						{
							case VideoStreamFrameFormat.Jpeg:
								frameFormat = PixelFormats.Bgr32;
								break;
							case VideoStreamFrameFormat.Rgb24:
								frameFormat =  PixelFormats.Rgb24;
								break;
							case VideoStreamFrameFormat.Bgr24:
								frameFormat = PixelFormats.Bgr24;
								break;
							default:
								// unsupported format
								continue;
						}
						if (frame.Width <= 0 || frame.Height <= 0)
						{
							throw new Exception("Invalid frame dimensions");
						}
						// For example 640×480 Rgb24 gives 640*480*24/8 = 921600 bytes; an overflow
						// throws and the catch drops the frame.
						int decodeFrameSize = checked(frame.Width*frame.Height*frameFormat.BitsPerPixel/8);
						// Buffers only grow, so later smaller frames reuse them.
						if (_decodeFrameBuffer == null || decodeFrameSize > _decodeFrameBuffer.Length)
						{
							_decodeFrameBuffer = new byte[decodeFrameSize];
						}
						using (var frameStream = frame.Accumulator.GetStream())
						{
							if (_readFrameBuffer == null || frameStream.Length > _readFrameBuffer.Length)
							{
								// Half again the stream length, e.g. 100000 bytes gives 150000, so
								// slightly larger later frames need no new buffer.
								_readFrameBuffer = new byte[(int) (frameStream.Length*1.5)];
							}
							frameStream.Read(_readFrameBuffer, 0, Math.Min(_readFrameBuffer.Length, (int) frameStream.Length));
							fixed (byte* decoded = _decodeFrameBuffer, compressed = _readFrameBuffer)
							{
								switch (frame.Format)
								{
									case VideoStreamFrameFormat.Jpeg:
										if (!_jpegDecoder.Decode((IntPtr)compressed, (int) frameStream.Length, (IntPtr)decoded))
										{
											throw new Exception("Decompression failed");
										}
										break;
									case VideoStreamFrameFormat.Rgb24:
									case VideoStreamFrameFormat.Bgr24:
										// Raw data must hold at least one full image before it is
										// copied.
										if (frameStream.Length < decodeFrameSize || _readFrameBuffer.Length < decodeFrameSize)
										{
											throw new Exception("Incomplete frame");
										}
										Services.Interop.memcpy((IntPtr)decoded, (IntPtr)compressed, decodeFrameSize);
										break;
									default:
										continue;
								}
							}
						}
						// Invoke blocks until the UI thread has copied the buffer, so the next
						// decode can't overwrite it mid-copy; it is called outside _sync, so UI
						// code taking the lock is not held up by it.
						Dispatcher.Invoke(() =>
							{
								//copy
								LoadRaw(frame, frameFormat, _decodeFrameBuffer);
							});
					}
					catch(Exception)
					{}
					finally
					{
						// Gives back the reference taken in OnNewFrame, whether decoding succeeded
						// or threw.
						frame.Accumulator.Release();
					}
				}
				else
				{
					// A reset with no frame blanks the image.
					Dispatcher.Invoke(() =>
						{
							Source = null;
						});
				}
			}
		}
		/// <summary>
		/// Runs on the UI thread; reuses the bitmap unless size or format changed, and copies
		/// width*height*bytes per pixel from the buffer into its back buffer.
		/// </summary>
		private unsafe void LoadRaw(VideoStreamFrame frame, PixelFormat format, byte[] decodeFrameBuffer)
		{
			if (_bitmap == null || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height || _bitmap.Format != format)
			{
				_bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, format, null);
			}
			_bitmap.Lock();
			fixed (byte* pixels = decodeFrameBuffer)
			{
				//copy
				Services.Interop.memcpy(_bitmap.BackBuffer, (IntPtr)pixels, frame.Width * frame.Height * format.BitsPerPixel / 8);
			}
			// Marking the full frame dirty before Unlock makes WPF redraw all of it.
			_bitmap.AddDirtyRect(new Int32Rect(0, 0, frame.Width, frame.Height));
			_bitmap.Unlock();
			Source = _bitmap;
		}

		/// <summary>
		/// Called by the stream's NewFrame event and by StreamChanged. A frame whose reference
		/// can't be taken is ignored; a null frame sets _reset so the thread blanks the image.
		/// </summary>
		private void OnNewFrame(object sender, VideoStreamFrame e)
		{
			lock (_sync)
			{
				if(_stopDecodeThread)
					return;
				if (e?.Accumulator != null)
				{
					if (!e.Accumulator.TryAddReference())
					{
						return;
					}
				}
				_pendingFrame?.Accumulator.Release();
				_pendingFrame = e;
				_reset = _pendingFrame == null;
				Monitor.PulseAll(_sync);
			}
		}

		/// <summary>
		/// Averages the colour of a square around a point given as fractions of the image size;
		/// null when no bitmap is shown. E.g. window 10 at (0.5, 0.5) on 640×480 gives x 315..325
		/// and y 235..245, 121 pixels, clamped to the image edges; channel sums are divided with
		/// truncation.
		/// </summary>
		public Color? GetColor(Point relativeLocation, int averagingWindow)
		{
			var wb = Source as WriteableBitmap;
			if (wb == null)
				return null;
			averagingWindow /= 2;
			relativeLocation = new Point(relativeLocation.X * wb.PixelWidth, relativeLocation.Y * wb.PixelHeight);
			int x0 = (int) Math.Max(0, relativeLocation.X - averagingWindow);
			int x1 = (int)Math.Min(wb.PixelWidth - 1, relativeLocation.X + averagingWindow);
			int y0 = (int)Math.Max(0, relativeLocation.Y - averagingWindow);
			int y1 = (int)Math.Min(wb.PixelHeight - 1, relativeLocation.Y + averagingWindow);
			// Bgr32 and Bgr24 pixels start with blue, Rgb24 pixels with red
			var pixelSize = wb.Format.BitsPerPixel / 8;
			var blue = wb.Format == PixelFormats.Rgb24 ? 2 : 0;
			var pixels = new byte[(x1 - x0 + 1) * (y1 - y0 + 1) * pixelSize];
			wb.CopyPixels(new Int32Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1), pixels, (x1 - x0 + 1) * pixelSize, 0);
			int r = 0;
			int g = 0;
			int b = 0;
			for (int i = 0; i < pixels.Length; i += pixelSize)
			{
				r += pixels[i + 2 - blue];
				g += pixels[i + 1];
				b += pixels[i + blue];
			}
			var count = pixels.Length / pixelSize;
			return Color.FromRgb((byte) (r/count), (byte) (g/count), (byte) (b/count));
		}

		/// <summary>
		/// Drops the pending frame and signals a reset only if one was pending; otherwise it does
		/// nothing.
		/// </summary>
		private void Reset()
		{
			lock (_sync)
			{
				if (_pendingFrame != null)
				{
					_pendingFrame.Accumulator.Release();
					_pendingFrame = null;
					_reset = true;
					Monitor.PulseAll(_sync);
				}
			}
		}


		/// <summary>
		/// Also called directly by Loaded and Unloaded. Unsubscribes the old stream, drops any
		/// pending frame and blanks the image, then shows the new stream's current frame before
		/// subscribing. Reset and OnNewFrame take _sync again, which works because Monitor locks
		/// are reentrant.
		/// </summary>
		private static void StreamChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			var fd = (FrameDisplay) sender;
			var value = (VideoStreamInfo) args.NewValue;
			lock (fd._sync)
			{
				if (fd._streamInfo != null)
				{
					fd._streamInfo.NewFrame -= fd.OnNewFrame;
				}
				fd._streamInfo = value;
				fd.Reset();
				fd.Source = null;
				if (fd._streamInfo == null)
				{
					fd.LayoutTransform = null;
				}
				else
				{
					fd.OnNewFrame(null, value.CurrentFrame);
					fd._streamInfo.NewFrame += fd.OnNewFrame;
				}
			}
		}
	}
}
