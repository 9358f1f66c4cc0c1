/*
 * Pairs a device identifier with the parameter identifier and value pairs changed for it.
 */
using System.Collections.Generic;

namespace BulletTime.Model
{
	public class ChangedDeviceParameters
	{
		public int DeviceId { get; }
		public KeyValuePair<int, object>[] Parameters { get; }

		public ChangedDeviceParameters(int deviceId, KeyValuePair<int, object>[] parameters)
		{
			DeviceId = deviceId;
			Parameters = parameters;
		}
	}
}
