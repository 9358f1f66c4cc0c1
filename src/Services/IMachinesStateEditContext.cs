/*
 * Edit context over a machine collection; SaveChanges is asynchronous and takes a cluster
 * connection session to work through.
 */
using System.Threading.Tasks;
using BulletTime.Model;

namespace BulletTime.Services
{
	public interface IMachinesStateEditContext<TMachine, TMachineStatus>
		where TMachine : Machine<TMachineStatus>
		where TMachineStatus : MachineStatusBase
	{
		IMachinesCollection<TMachine, TMachineStatus> Machines { get; }
		Task SaveChanges(IClusterConnectionSession<TMachine, TMachineStatus> communicationSession);
	}
}
