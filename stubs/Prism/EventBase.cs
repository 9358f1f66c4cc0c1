// Stand-in for Prism.Core's Prism.Events.EventBase (Prism.Core is not served here).
using System.Threading;

namespace Prism.Events
{
	/// <summary>
	/// Unlike Prism's EventBase, this stub keeps no subscriptions and has no subscribe, publish or
	/// unsubscribe members.
	/// </summary>
	public abstract class EventBase
	{
		/// <summary>
		/// Context through which ThreadOption.UIThread subscribers are called; null calls them on the publishing thread.
		/// </summary>
		public SynchronizationContext SynchronizationContext { get; set; }
	}
}
