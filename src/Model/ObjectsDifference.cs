using System.Collections.Generic;
using System.Linq;

namespace BulletTime.Model
{
	/// <summary>
	/// Parameter values of a device that differ from another state of it
	/// </summary>
	public class ObjectsDifference
	{
		public int DeviceId { get; }
		public Dictionary<int, object> ChangedParameters { get; }

		private ObjectsDifference(int deviceId, Dictionary<int, object> changedParameters)
		{
			DeviceId = deviceId;
			ChangedParameters = changedParameters;
		}

		/// <summary>
		/// The values of actual that differ from original
		/// </summary>
		public static ObjectsDifference Build(ICaptureDevice actual, ICaptureDevice original)
		{
			// A key that original lacks reads as null there, so it counts as changed unless its
			// value is null too. Keys found only in original are not reported.
			return new ObjectsDifference(actual.Id, actual.Parameters.Values
				.Where(x => !Equals(x.Value, original.Parameters.GetValue(x.Key)))
				.ToDictionary(x => x.Key, x => x.Value));
		}

		/// <summary>
		/// All the values of actual
		/// </summary>
		public static ObjectsDifference Build(ICaptureDevice actual)
		{
			return new ObjectsDifference(actual.Id, actual.Parameters.Values.ToDictionary(x => x.Key, x => x.Value));
		}

		/// <summary>
		/// Only the values changed in both differences
		/// </summary>
		public ObjectsDifference Intersect(ObjectsDifference other)
		{
			// Keeps this side's values for keys that other also has; other's values are dropped.
			return new ObjectsDifference(DeviceId, ChangedParameters
				.Where(x => other.ChangedParameters.ContainsKey(x.Key))
				.ToDictionary(x => x.Key, x => x.Value));
		}

		public void Apply(ICaptureDevice device)
		{
			foreach (var pair in ChangedParameters)
			{
				// Writes by id as given, without checking against the definitions.
				device.Parameters.SetValue(pair.Key, pair.Value);
			}
		}
	}
}
