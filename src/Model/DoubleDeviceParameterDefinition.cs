/*
 * Parameter definition with double minimum, maximum and step values.
 */
namespace BulletTime.Model
{
	public class DoubleDeviceParameterDefinition : DeviceParametersDefinition
	{
		public double Min { get; set; }
		public double Max { get; set; }
		public double Step { get; set; }
	}
}
