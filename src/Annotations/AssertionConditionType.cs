// ReSharper disable All
namespace BulletTime.Annotations
{
	/// <summary>
	/// Members carry explicit values, so renumbering changes what stored values mean.
	/// </summary>
	public enum AssertionConditionType
	{
		IS_TRUE = 0, // Conditional application method should return value equal to `true`

		IS_FALSE = 1, // Conditional application method should return value equal to `false`

		IS_NULL = 2, // Conditional application method should return value equal to `null`

		IS_NOT_NULL = 3 // Conditional application method should return value not equal to `null`
	}
}
