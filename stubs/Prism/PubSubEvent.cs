// Stand-in for Prism.Core's Prism.Events.PubSubEvent<TPayload> (Prism.Core is not served here).
using System;
using System.Collections.Generic;

namespace Prism.Events
{
	public class PubSubEvent<TPayload> : EventBase
	{
		private readonly List<Action<TPayload>> _subscribers = new List<Action<TPayload>>();

		/// <summary>
		/// Ignores threadOption and keeps strong references, unlike Prism, which honours the option
		/// and references weakly.
		/// </summary>
		public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
		{
			lock (_subscribers)
			{
				_subscribers.Add(action);
			}

			return new SubscriptionToken(() =>
			{
				lock (_subscribers)
				{
					_subscribers.Remove(action);
				}
			});
		}

		public void Publish(TPayload payload)
		{
			Action<TPayload>[] subscribers;
			lock (_subscribers)
			{
				subscribers = _subscribers.ToArray();
			}

			foreach (var subscriber in subscribers)
			{
				if (SynchronizationContext == null)
				{
					subscriber(payload);
				}
				else
				{
					SynchronizationContext.Post(state => subscriber(payload), null);
				}
			}
		}
	}
}
