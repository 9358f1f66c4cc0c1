/*
 * Creates a machine of the given type from an id and a name.
 */
using BulletTime.Model;

namespace BulletTime.Services
{
	public interface IMachineFactory<out TMachine, TMachineStatus>
		where TMachine : Machine<TMachineStatus>
		where TMachineStatus : MachineStatusBase
	{
		TMachine CreateMachine(int id, string name);
	}
}
