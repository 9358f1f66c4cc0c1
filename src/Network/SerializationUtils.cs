/*
 * Helpers that read values from a raw byte pointer, most of them advancing the pointer past what
 * they consumed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using BulletTime.Services;

namespace BulletTime.Network
{
	public static class SerializationUtils
	{
		/// <summary>
		/// Scans to the first zero byte, which must exist, leaves the pointer just past it, and
		/// decodes the text before it.
		/// </summary>
		public static unsafe string ReadStringAscii(ref byte* readBuffer)
		{
			var p = readBuffer;

			while (true)
			{
				if (*readBuffer == 0x00)
				{
					readBuffer++;
					break;
				}

				readBuffer++;
			}

			return BytePtrToAsciiString(p, (int)(readBuffer - p));
		}

		/// <summary>
		/// Decodes UTF-16 up to the first zero code unit within size bytes, but always advances by
		/// the full size; size 16 holding "ab" and then zeros returns "ab" and moves 16.
		/// </summary>
		public static unsafe string ReadUtf32String(ref byte* ptr, int size)
		{
			var i = 0;

			for (; i < size; i += 2)
			{
				if (ptr[i] == 0 && ptr[i + 1] == 0)
				{
					break;
				}
			}

			if (i > 0)
			{
				var buf = new byte[i];

				fixed (byte* bufPtr = buf)
				{
					Interop.memcpy((IntPtr)bufPtr, (IntPtr)ptr, i);
				}

				ptr += size;

				return Encoding.Unicode.GetString(buf);
			}

			ptr += size;

			return string.Empty;
		}

		/// <summary>
		/// Stops at the first zero byte or after size bytes, whichever comes first; text is not
		/// moved.
		/// </summary>
		public static unsafe string BytePtrToAsciiString(byte* text, int size)
		{
			int i = 0;

			for (; i < size; i++)
			{
				if (text[i] == 0)
				{
					break;
				}
			}

			if (i > 0)
			{
				var buf = new byte[i];

				fixed (byte* bufPtr = buf)
				{
					Interop.memcpy((IntPtr)bufPtr, (IntPtr)text, i);
				}

				return Encoding.ASCII.GetString(buf);
			}

			return string.Empty;
		}

		/// <summary>
		/// Decodes up to the zero byte and leaves the pointer just past it.
		/// </summary>
		public static unsafe string ReadStringUtf8(ref byte* bytes)
		{
			int size = 0;
			var p = bytes;

			for (; *bytes != 0; bytes++)
			{
				size++;
			}

			bytes++;

			return Encoding.UTF8.GetString(p, size);
		}

		/// <summary>
		/// Enums are read as four-byte ints; other structs are marshaled, and the pointer moves by
		/// Marshal.SizeOf&lt;T&gt;.
		/// </summary>
		public static unsafe T Read<T>(ref byte* buffer) where T : struct
		{
			if (typeof(T).IsEnum)
			{
				var integer = *(int*)buffer;
				buffer += 4;
				return (T)(object)integer;
			}

			var size = Marshal.SizeOf<T>();
			var result = Marshal.PtrToStructure<T>((IntPtr) buffer);

			buffer += size;

			return result;
		}
	}
}
