/*
 * Dialog contract: navigation permissions, a view key and its view model.
 */
namespace BulletTime.Services
{
	public interface IDialog
	{
		bool AllowNavigation { get; }
		string ViewKey { get; }
		IDialogVm ViewModel { get; }
		bool AllowSystemNavigation { get; }
	}
}
