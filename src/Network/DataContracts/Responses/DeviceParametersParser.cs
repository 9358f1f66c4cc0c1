using System;
using BulletTime.Model;

namespace BulletTime.Network.DataContracts.Responses
{
	/// <summary>
	/// Reads definitions and values from a raw buffer and moves Buffer past each item. The caller
	/// must keep the memory pinned and long enough for everything read.
	/// </summary>
	public class DeviceParametersParser
	{
		public unsafe byte* Buffer;

		public unsafe DeviceParametersParser(byte* buffer)
		{
			Buffer = buffer;
		}

		/// <summary>
		/// Every value fills a 12-byte slot whatever its type, so Buffer always moves by 12. For
		/// example, a long uses 8 bytes and leaves 4 unread.
		/// </summary>
		public unsafe object ReadDeviceParameterValue(Type type)
		{
			object value;

			if (type == typeof(long))
			{
				value = *(long*) Buffer;
			}
			else if (type == typeof(double))
			{
				value = *(double*) Buffer;
			}
			else if (type == typeof(ImageResolution))
			{
				// Width is at offset 0 and height at offset 4.
				var width = *(int*) Buffer;
				var height = *(int*)(Buffer + 4);
				value = new ImageResolution(width, height);
			}
			else if (type == typeof(ImageFormat))
			{
				// Pixel format uint at offset 0, bit depth int at 4, pixel size uint at 8.
				var format = (PixelFormat) (*(uint*) Buffer);
				var bitsPerPixel = *(int*)(Buffer + 4 );
				var pixelSize = *(uint*)(Buffer + 8);

				value = new ImageFormat()
				{
					ComponentBitDepth = bitsPerPixel,
					PixelFormat = format,
					PixelSize = pixelSize
				};
			}
			else if (type == typeof(bool))
			{
				// Stored as a long; any nonzero value is true.
				value = *(long*) Buffer != 0;
			}
			else
			{
				throw new Exception("Unsupported device parameter value type");
			}

			Buffer += 12;

			return value;
		}

		/// <summary>
		/// None maps to null, and ParseDeviceParameters then skips that parameter's slot.
		/// </summary>
		public static Type ConvertValueType(ParameterValueType valueType)
		{
			switch (valueType)
			{
				case ParameterValueType.None:
					return null;
				case ParameterValueType.Int:
					return typeof(long);
				case ParameterValueType.Double:
					return typeof(double);
				case ParameterValueType.PixelFormat:
					return typeof(ImageFormat);
				case ParameterValueType.Resolution:
					return typeof(ImageResolution);
				case ParameterValueType.Boolean:
					return typeof(bool);
				default:
					throw new ArgumentOutOfRangeException(nameof(valueType), valueType, null);
			}
		}

		private unsafe DeviceParametersDefinition ParseSetDeviceParameterDefinition(Type valueType)
		{
			var def = new SetDeviceParameterDefinition();
			// A count prefix comes first, then that many values. A zero or negative count gives an
			// empty set.
			var len = SerializationUtils.Read<int>(ref Buffer);

			for (; len > 0; len--)
			{
				def.Values.Add(ReadDeviceParameterValue(valueType));
			}

			return def;
		}

		private unsafe DeviceParametersDefinition ParseIntDeviceParameterDefinition()
		{
			// Fields come in the order min, max, step.
			var min = SerializationUtils.Read<long>(ref Buffer);
			var max = SerializationUtils.Read<long>(ref Buffer);
			var step = SerializationUtils.Read<long>(ref Buffer);

			return new IntDeviceParameterDefinition()
			{
				Min = min,
				Max = max,
				Step = step
			};
		}

		private unsafe DeviceParametersDefinition ParseDoubleDeviceParameterDefinition()
		{
			var min = SerializationUtils.Read<double>(ref Buffer);
			var max = SerializationUtils.Read<double>(ref Buffer);
			var step = SerializationUtils.Read<double>(ref Buffer);

			return new DoubleDeviceParameterDefinition()
			{
				Min = min,
				Max = max,
				Step = step
			};
		}

		public unsafe DeviceParametersDefinition ParseDeviceParameterDefinition()
		{
			// The order is fixed: id, type, value type, caps, name, flags, then caps-specific
			// data, then the member count and the members.
			var defId = SerializationUtils.Read<int>(ref Buffer);
			var type = SerializationUtils.Read<DeviceParameterType>(ref Buffer);

			var valueType = ConvertValueType(SerializationUtils.Read<ParameterValueType>(ref Buffer));
			var caps = SerializationUtils.Read<ParameterDefinitionCaps>(ref Buffer);
			var defaultName = SerializationUtils.ReadStringAscii(ref Buffer);
			var flags = SerializationUtils.Read<int>(ref Buffer);

			DeviceParametersDefinition definition;
			switch (caps)
			{
				case ParameterDefinitionCaps.None:
					// Only a bool with no caps gets its own subclass.
					if (valueType == typeof(bool))
					{
						definition = new BoolDeviceParameterDefinition();
					}
					else
					{
						definition = new DeviceParametersDefinition();
					}
					break;
				case ParameterDefinitionCaps.IntRange:
					definition = ParseIntDeviceParameterDefinition();
					break;
				case ParameterDefinitionCaps.DoubleRange:
					definition = ParseDoubleDeviceParameterDefinition();
					break;
				case ParameterDefinitionCaps.Set:
					definition = ParseSetDeviceParameterDefinition(valueType);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			// Common fields are set only now, because the object's class depends on caps.
			definition.Flags = flags;
			definition.Id = defId;
			definition.Name = defaultName;
			definition.Type = type;
			definition.ValueType = valueType;

			var len = SerializationUtils.Read<int>(ref Buffer);

			for (var i = 0; i < len; i++)
			{
				// Members are parsed recursively in order, and each one consumes its own bytes.
				definition.Members.Add(ParseDeviceParameterDefinition());
			}

			return definition;
		}

		public unsafe void ParseDeviceParameters(IDeviceParameters deviceParameters)
		{
			var len = SerializationUtils.Read<int>(ref Buffer);

			for (var i = 0; i < len; i++)
			{
				var paramId = SerializationUtils.Read<int>(ref Buffer);
				var param = deviceParameters.Definition.FindById(paramId);

				// Unknown, negative or valueless ids still take a 12-byte slot. It is skipped so
				// the next id stays aligned.
				if (paramId >= 0 && param != null && param.ValueType != null)
				{
					deviceParameters.SetValue(paramId, ReadDeviceParameterValue(param.ValueType));
				}
				else
				{
					Buffer += 12;
				}
			}
		}
	}
}
