/*
 * A machine with its identifier, name, cameras and status, whose class is the type argument, plus
 * its current operation and that operation's progress.
 */
using System.Collections.Generic;

namespace BulletTime.Model
{
	public class Machine<TMachineStatus> where TMachineStatus : MachineStatusBase
	{
		public int Id { get; }
		public string Name { get; }
		public TMachineStatus Status { get; set; }
		public List<Camera> Cameras { get; } = new List<Camera>();
		public object CurrentOperation { get; set; }
		public float CurrentOperationProgress { get; set; }

		public Machine(int id, string name)
		{
			Id = id;
			Name = name;
		}
	}
}
