/*
 * Empty argument type; the event's publication itself is the message.
 */
namespace BulletTime.Model.Events
{
	public class MachinesConfigurationChangedEventArgs
	{
	}
}
