/*
 * Prism event carrying a set of camera parameter edit changes to its subscribers.
 */
using BulletTime.Services;
using Prism.Events;

namespace BulletTime.Model.Events
{
	public class CameraParametersChangedEvent : PubSubEvent<CameraParametersChangedEvent.EventArgs>
	{
		public class EventArgs
		{
			public IParametersEditChanges Changes { get; }

			public EventArgs(IParametersEditChanges changes)
			{
				Changes = changes;
			}
		}
	}
}
