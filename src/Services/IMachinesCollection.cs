/*
 * Read-only machine collection with integer indexing, covariant in the machine type.
 */
using System.Collections.Generic;
using BulletTime.Model;

namespace BulletTime.Services
{
	public interface IMachinesCollection<out TMachine, TMachineStatus>
		: IReadOnlyCollection<TMachine> where TMachine : Machine<TMachineStatus> where TMachineStatus : MachineStatusBase
	{
		TMachine this[int index] { get; }
	}
}
