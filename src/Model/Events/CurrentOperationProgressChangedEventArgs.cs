/*
 * Carries a progress value and the operation object it belongs to.
 */
namespace BulletTime.Model.Events
{
	public class CurrentOperationProgressChangedEventArgs
	{
		public double Progress { get; }
		public object Operation { get; }

		public CurrentOperationProgressChangedEventArgs(double progress, object operation)
		{
			Progress = progress;
			Operation = operation;
		}
	}
}
