/*
 * Parameter definition with long minimum, maximum and step values.
 */
namespace BulletTime.Model
{
	public class IntDeviceParameterDefinition : DeviceParametersDefinition
	{
		public long Min { get; set; }
		public long Max { get; set; }
		public long Step { get; set; }
	}
}
