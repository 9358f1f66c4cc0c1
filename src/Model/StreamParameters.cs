namespace BulletTime.Model
{
	/// <summary>
	/// Parameters of a preview stream, handed to the session that starts it
	/// </summary>
	public class StreamParameters
	{
	}
}
