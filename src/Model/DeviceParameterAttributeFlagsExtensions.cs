namespace BulletTime.Model
{
	public static class DeviceParameterAttributeFlagsExtensions
	{
		/// <summary>
		/// Tells whether the int flags of a parameter definition hold the flag
		/// </summary>
		public static bool HasFlag(this int flags, DeviceParameterAttributeFlags flag)
		{
			// True only when every bit of flag is set, so None is always true.
			return ((DeviceParameterAttributeFlags) flags & flag) == flag;
		}
	}
}
