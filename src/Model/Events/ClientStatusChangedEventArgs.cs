/*
 * Event data holding whether a client became ready or not.
 */
using System;

namespace BulletTime.Model.Events
{
	public class ClientStatusChangedEventArgs : EventArgs
	{
		public bool IsReady { get; }

		public ClientStatusChangedEventArgs(bool isReady)
		{
			IsReady = isReady;
		}
	}
}
