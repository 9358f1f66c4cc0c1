/*
 * Opens sessions asynchronously; the constraints tie the session type to the same machine and
 * machine status types.
 */
using System.Threading.Tasks;
using BulletTime.Model;

namespace BulletTime.Services
{
	public interface IClusterSessionFactory<TSession, TMachine, TMachineStatus>
		where TSession : IClusterConnectionSession<TMachine, TMachineStatus>
		where TMachine : Machine<TMachineStatus>
		where TMachineStatus : MachineStatusBase
	{
		Task<TSession> StartSession();
	}
}
