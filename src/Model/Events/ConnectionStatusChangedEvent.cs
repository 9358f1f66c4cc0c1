/*
 * Prism event publishing whether the connection is up, with the exception behind a failure where
 * there is one.
 */
using System;
using Prism.Events;

namespace BulletTime.Model.Events
{
	public class ConnectionStatusChangedEvent : PubSubEvent<ConnectionStatusChangedEvent.EventArgs>
	{
		public class EventArgs
		{
			public bool IsConnected { get; }
			public Exception Error { get; }

			public EventArgs(bool isConnected, Exception error)
			{
				IsConnected = isConnected;
				Error = error;
			}
		}
	}
}
