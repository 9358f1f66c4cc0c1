/*
 * Two connection event kinds, Connected as 0 and Disconnected as 1.
 */
namespace BulletTime.Model.Events
{
	public enum ConnectionEventType
	{
		Connected,
		Disconnected
	}
}
