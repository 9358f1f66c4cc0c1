/*
 * Prism event whose payload is the dialog to show.
 */
using BulletTime.Services;
using Prism.Events;

namespace BulletTime.Model.Events
{
	public class ShowDialogEvent : PubSubEvent<IDialog>
	{
	}
}
