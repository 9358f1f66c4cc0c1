/*
 * Contract for objects that expose a single parameterless Initialize step.
 */
namespace BulletTime
{
	public interface IInitializable
	{
		void Initialize();
	}
}
