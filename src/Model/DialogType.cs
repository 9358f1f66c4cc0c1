/*
 * Three dialog kinds, error, confirmation and information, numbered 0 to 2.
 */
namespace BulletTime.Model
{
	public enum  DialogType
	{
		Error,
		Confirmation,
		Information
	}
}
