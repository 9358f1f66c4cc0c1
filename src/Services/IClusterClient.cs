/*
 * Cluster client contract: a readiness flag plus events for server discovery, asynchronous
 * messages and status changes, and connect and disconnect events that carry the server's
 * configuration.
 */
using System;
using BulletTime.Model.Events;
using BulletTime.Network;

namespace BulletTime.Services
{
	public interface IClusterClient<TServerConfig> where TServerConfig : ServerConfigurationBase 
	{
		bool IsReady { get; }
		event EventHandler NewServerDiscovered;
		event EventHandler<object> AsyncEvent;
		event EventHandler<ClientStatusChangedEventArgs> StatusChanged;
		event EventHandler<TServerConfig> ServerConnected;
		event EventHandler<TServerConfig> ServerDisconnected;
	}
}
