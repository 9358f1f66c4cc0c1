/*
 * Marshals a struct of type T from the start of the read buffer; the body must hold at least
 * Marshal.SizeOf<T> bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace BulletTime.Network.DataContracts.Responses
{
	public class DefaultResponseParser<T, TServerConfig> : IResponseParser<TServerConfig> where T : struct where TServerConfig : ServerConfigurationBase
	{
		public virtual object Parse(byte[] readBuffer, uint headerBodySize, TServerConfig serverConfiguration, object userData)
		{
			unsafe
			{
				fixed (byte* p = readBuffer)
				{
					return Marshal.PtrToStructure<T>((IntPtr)p);
				}
			}
		}
	}
}
