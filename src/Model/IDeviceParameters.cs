using System.Collections.Generic;

namespace BulletTime.Model
{
	/// <summary>
	/// A device's parameter set: its definition plus values keyed by integer id, read and written
	/// by id.
	/// </summary>
	public interface IDeviceParameters
	{
		DeviceParametersDefinition Definition { get; }
		Dictionary<int, object> Values{get;}
		object GetValue(int id);
		void SetValue (int id, object value);
	}
}
