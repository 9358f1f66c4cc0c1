/*
 * Answers whether a parameter of the given type was changed.
 */
using BulletTime.Model;

namespace BulletTime.Services
{
	public interface IParametersEditChanges
	{
		bool ParameterOfTypeChanged(DeviceParameterType type);
	}
}
