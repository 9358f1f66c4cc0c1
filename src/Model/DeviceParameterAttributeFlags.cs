/*
 * Bit flags for a parameter definition's attributes, combinable by OR.
 */
using System;

namespace BulletTime.Model
{
	[Flags]
	public enum DeviceParameterAttributeFlags
	{
		None = 0,
		Hard = 1,
		DiscreteSteps = 2
	}
}
