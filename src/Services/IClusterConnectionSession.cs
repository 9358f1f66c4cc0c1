/*
 * Disposable cluster session whose asynchronous calls fetch machine status and configuration,
 * change camera parameters on a machine and return the affected devices, and start, stop and list
 * preview streams identified by long ids.
 */
using System;
using System.Threading.Tasks;
using BulletTime.Model;

namespace BulletTime.Services
{
	public interface IClusterConnectionSession<TMachine, TMachineStatus> : IDisposable
		where TMachine : Machine<TMachineStatus>
		where TMachineStatus : MachineStatusBase
	{
		Task<TMachine[]> GetStatus();
		Task<TMachine> GetConfiguration(TMachine machine);
		Task<ICaptureDevice[]> ChangeCameraParameters(int machineId, ChangedDeviceParameters[] parameters);
		Task StopPreview(long streamId);
		Task StartPreview(ICaptureDevice device, long streamId, StreamParameters parameters);
		Task<long[]> GetStreams();
	}
}
