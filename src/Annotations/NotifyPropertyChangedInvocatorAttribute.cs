using System;

namespace BulletTime.Annotations
{
	/// <summary>
	/// Marks the method that raises INotifyPropertyChanged.PropertyChanged
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
	{
	}
}
