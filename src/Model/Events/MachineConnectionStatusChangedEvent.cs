/*
 * Prism event telling which kind of connection event happened and the server configuration of the
 * machine it concerns.
 */
using BulletTime.Network;
using Prism.Events;

namespace BulletTime.Model.Events
{
	public class MachineConnectionStatusChangedEvent : PubSubEvent<MachineConnectionStatusChangedEvent.EventArgs>
	{
		public class EventArgs
		{
			public ConnectionEventType EventType { get; }
			public ServerConfigurationBase ServerInfo { get; }

			public EventArgs(ConnectionEventType eventType, ServerConfigurationBase serverInfo)
			{
				EventType = eventType;
				ServerInfo = serverInfo;
			}
		}
	}
}
