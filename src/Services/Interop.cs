/*
 * Gives low-level memory helpers: the C runtime's memcpy through P/Invoke, and a byte-wise zero
 * fill for unsafe pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace BulletTime.Services
{
    public static class Interop
    {
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);

        public static unsafe void ZeroMemory(void* ptr, int size)
        {
            byte *p = (byte*) ptr;
            // Writes one zero byte per step; a size of zero or less writes nothing.
            for (; size > 0; size--)
            {
                *p = 0;
                p++;
            }
        }
    }
}
