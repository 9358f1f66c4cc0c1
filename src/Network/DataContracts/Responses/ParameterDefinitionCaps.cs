/*
 * How a parameter definition bounds its values: none, an integer range, a double range or a set.
 */
namespace BulletTime.Network.DataContracts.Responses
{
	public enum ParameterDefinitionCaps
	{
		None = 0,
		IntRange = 1,
		DoubleRange = 2,
		Set = 3
	}
}
