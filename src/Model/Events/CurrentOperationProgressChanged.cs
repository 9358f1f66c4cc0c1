/*
 * Prism event publishing progress of the current operation.
 */
using Prism.Events;

namespace BulletTime.Model.Events
{
	public class CurrentOperationProgressChanged : PubSubEvent<CurrentOperationProgressChangedEventArgs>
	{
	}
}
