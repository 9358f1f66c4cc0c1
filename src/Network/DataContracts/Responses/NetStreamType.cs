namespace BulletTime.Network.DataContracts.Responses
{
	public enum NetStreamType
	{
		/// <summary>
		/// Starts at 1, so the default value 0 names no member.
		/// </summary>
		CameraStream = 1, //camera stream of a specific camera. liveview *and* recording
	}
}
