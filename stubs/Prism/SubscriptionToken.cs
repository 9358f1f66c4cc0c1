// Stand-in for Prism.Core's Prism.Events.SubscriptionToken (Prism.Core is not served here).
using System;

namespace Prism.Events
{
	public class SubscriptionToken : IDisposable
	{
		private Action _unsubscribe;

		public SubscriptionToken(Action unsubscribe)
		{
			_unsubscribe = unsubscribe;
		}

		public void Dispose()
		{
			_unsubscribe?.Invoke();
			_unsubscribe = null;
		}
	}
}
