/*
 * Value types a device parameter can hold, numbered from None as 0.
 */
namespace BulletTime.Network.DataContracts.Responses
{
	public enum ParameterValueType
	{
		None = 0,
		Int,
		Double,
		PixelFormat,
		Resolution,
		Boolean

	}
}
