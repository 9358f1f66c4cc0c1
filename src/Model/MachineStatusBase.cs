/*
 * Status shared by machine types; two statuses are equal only when of the same runtime type with
 * equal pending operations in the same order.
 */
using System.Linq;

namespace BulletTime.Model
{
	public class MachineStatusBase
	{
		public object[] PendingGlobalOperations { get; set; } = new object[0];

		public override bool Equals(object obj)
		{
			return obj != null && obj.GetType() == GetType()
				&& PendingGlobalOperations.SequenceEqual(((MachineStatusBase) obj).PendingGlobalOperations);
		}

		public override int GetHashCode()
		{
			return PendingGlobalOperations.Aggregate(17, (hash, x) => hash * 31 ^ (x?.GetHashCode() ?? 0));
		}
	}
}
