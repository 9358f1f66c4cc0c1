/*
 * A camera with fixed machine, global and local identifiers and parameters, plus settable name,
 * placement and lens values; the explicit interface property exposes the same CameraParameters
 * object through ICaptureDevice.
 */
namespace BulletTime.Model
{
	public class Camera : ICaptureDevice
	{
		public int Machine { get; }
		public int Id { get; }
		public int LocalId { get; }
		public string HardwareId { get; set; }
		public CameraParameters Parameters { get; }
		public string Name { get; set; }
		public double Direction { get; set; }
		public double Position { get; set; }
		public double Rotation { get; set; }
		public string Lens { get; set; }

		IDeviceParameters ICaptureDevice.Parameters => Parameters;

		public Camera(int machine, int id, int localId, string hardwareId, CameraParameters parameters)
		{
			Machine = machine;
			Id = id;
			LocalId = localId;
			HardwareId = hardwareId;
			Parameters = parameters;
		}
	}
}
