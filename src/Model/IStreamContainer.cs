using System.IO;

namespace BulletTime.Model
{
	/// <summary>
	/// Reference-counted stream holder; FrameDisplay takes references with TryAddReference and
	/// gives them back with Release.
	/// </summary>
	public interface IStreamContainer
	{
		void AddReference();
		bool TryAddReference();
		void Release();
		Stream GetStream(bool readOnly=true);
	}
}
