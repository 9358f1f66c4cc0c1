/*
 * Parameter definition subclass adding no members to its base.
 */
namespace BulletTime.Model
{
	public class BoolDeviceParameterDefinition : DeviceParametersDefinition
	{
	}
}
