/*
 * Stores a device's parameter values by definition identifier, and reaches them by parameter type
 * by searching the definition tree for the first definition of that type.
 */
using System.Collections.Generic;

namespace BulletTime.Model
{
	public class CameraParameters : IDeviceParameters
	{
		public DeviceParametersDefinition Definition { get; }
		public Dictionary<int, object> Values { get; } = new Dictionary<int, object>();

		public CameraParameters(DeviceParametersDefinition definition)
		{
			Definition = definition;
		}

		public object GetValue(int id)
		{
			// An identifier with no stored value gives null.
			Values.TryGetValue(id, out var value);
			return value;
		}

		public void SetValue(int id, object value)
		{
			Values[id] = value;
		}

		public object GetValue(DeviceParameterType type)
		{
			var definition = Definition.FindByType(type);
			return definition == null ? null : GetValue(definition.Id);
		}

		public void SetValue(DeviceParameterType type, object value)
		{
			var definition = Definition.FindByType(type);
			// A type missing from the definition tree is dropped, not stored.
			if (definition != null)
			{
				SetValue(definition.Id, value);
			}
		}

		public double FrameRate
		{
			// Missing values, and values not boxed as double (a stored int 30 included), read as
			// 0.
			get => GetValue(DeviceParameterType.Fps) as double? ?? 0;
			set => SetValue(DeviceParameterType.Fps, value);
		}

		public ImageFormat? ImageFormat
		{
			get => GetValue(DeviceParameterType.PixelFormat) as ImageFormat?;
			set => SetValue(DeviceParameterType.PixelFormat, value);
		}

		public void SetResolution(int width, int height)
		{
			SetValue(DeviceParameterType.Resolution, new ImageResolution(width, height));
		}
	}
}
