/*
 * Marks a command body type for SendCommand. Command is the request id put in the header,
 * IsLongRunning picks LongOperationTimeout, and IsVariableLength selects the reflective
 * field-by-field serializer.
 */
using System;

namespace BulletTime.Network
{
	/// <summary>
	/// Use with overriding BulletTime.Network.MachineConnectionBase
	/// </summary>
	[AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
	public sealed class NetCommandAttribute : Attribute
	{
		public readonly int Command;
		public readonly bool IsLongRunning;
		public readonly bool IsVariableLength;

		public NetCommandAttribute(int command, bool isLongRunning = false, bool isVariableLength = false)
		{
			Command = command;
			IsLongRunning = isLongRunning;
			IsVariableLength = isVariableLength;
		}
	}
}
