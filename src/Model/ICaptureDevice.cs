/*
 * Capture device contract: a global id, its machine, a local id and its parameters.
 */
namespace BulletTime.Model
{
	public interface ICaptureDevice
	{
		int Id { get; }
		int Machine { get; }
		int LocalId { get; }
		IDeviceParameters Parameters { get; }
	}
}
