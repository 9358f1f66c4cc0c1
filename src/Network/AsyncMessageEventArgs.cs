/*
 * Event data for a message: its type code, body object, result code and error text.
 */
using System;

namespace BulletTime.Network
{
	public class AsyncMessageEventArgs : EventArgs
	{
		public int Type { get; }
		public object Body { get; }
		public int Result { get; }
		public string ErrorText { get; }

		public AsyncMessageEventArgs(int type, object body, int result, string errorText)
		{
			Type = type;
			Body = body;
			Result = result;
			ErrorText = errorText;
		}
	}
}
