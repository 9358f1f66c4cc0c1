/*
 * Holds a response with no registered parser, copying its first size bytes because the read buffer
 * is reused.
 */
using System;

namespace BulletTime.Network
{
	public class UnknownMessage
	{
		public readonly int Command;
		public readonly byte[] Body;

		public UnknownMessage(int command, byte[] body, int size)
		{
			Command = command;

			Body = new byte[size];
			Array.ConstrainedCopy(body, 0, Body, 0, size);
		}
	}
}
