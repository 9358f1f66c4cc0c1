/*
 * Hello reply type; Connect keeps it as Configuration for parsers.
 */
using System;

namespace BulletTime.Network
{
	public class ServerConfigurationBase
	{
		public int MachineId;
		public Guid InstanceId;
		public int MachinesInCluster;
	}
}
