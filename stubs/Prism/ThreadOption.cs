// Stand-in for Prism.Core's Prism.Events.ThreadOption (Prism.Core is not served here).
namespace Prism.Events
{
	public enum ThreadOption
	{
		UIThread
	}
}
