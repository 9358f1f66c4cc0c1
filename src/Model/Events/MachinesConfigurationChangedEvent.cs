/*
 * Prism event with an empty argument type, so publishing it is the whole message.
 */
using Prism.Events;

namespace BulletTime.Model.Events
{
	public class MachinesConfigurationChangedEvent : PubSubEvent<MachinesConfigurationChangedEventArgs>
	{
	}
}
