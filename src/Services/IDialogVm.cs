/*
 * Dialog view model that raises Closed with an object argument.
 */
using System;

namespace BulletTime.Services
{
	public interface IDialogVm
	{
		event EventHandler<object> Closed;
	}
}
