/*
 * Machine store contract: the machine collection, the cluster machine, camera lookup by id, an
 * edit context for configuration changes, a disposable progress tracker per code, and asynchronous
 * hardware parameter synchronization through a session, optionally forced.
 */
using System;
using System.Threading.Tasks;
using BulletTime.Model;

namespace BulletTime.Services
{
	public interface IMachineRepositoryBase<TMachine, TMachineStatus>
		where TMachine : Machine<TMachineStatus>
		where TMachineStatus : MachineStatusBase
	{
		IMachinesCollection<TMachine, TMachineStatus> Machines { get; }
		TMachine Cluster { get; }
		Camera GetCamera(int cameraId);
		IMachinesStateEditContext<TMachine, TMachineStatus> EditConfiguration();
		IDisposable TrackProgress(object code);
		Task SynchronizeMachineHwParameters(IClusterConnectionSession<TMachine, TMachineStatus> session, bool force);
	}
}
