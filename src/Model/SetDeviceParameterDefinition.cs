/*
 * Parameter definition holding a list of values.
 */
using System.Collections.Generic;

namespace BulletTime.Model
{
	public class SetDeviceParameterDefinition : DeviceParametersDefinition
	{
		public List<object> Values { get; } = new List<object>();
	}
}
