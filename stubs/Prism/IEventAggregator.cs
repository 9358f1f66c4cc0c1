// Stand-in for Prism.Core's Prism.Events.IEventAggregator (Prism.Core is not served here).
namespace Prism.Events
{
	public interface IEventAggregator
	{
		TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
	}
}
