/*
 * Event data naming a machine whose status changed, typed by its machine and status classes.
 */
namespace BulletTime.Model.Events
{
	public class MachineStatusChangedEventArgs<TMachine, TMachineStatus>
		where TMachine : Machine<TMachineStatus>
		where TMachineStatus : MachineStatusBase
	{
		public TMachine Machine { get; }

		public MachineStatusChangedEventArgs(TMachine machine)
		{
			Machine = machine;
		}
	}
}
