/*
 * Builds a binary parameter-definition tree in memory and checks that DeviceParametersParser turns
 * it, and the value list that follows it, into typed definitions and a CameraParameters object.
 * The constructor writes the tree depth-first, and each node ends with the count of members that
 * follow it. A test then only appends its value bytes to the same stream before parsing. Parse
 * pins a snapshot of the stream for the parser, and ParseAll reads the definitions and then the
 * values from that one buffer.
 */
using System;
using System.IO;
using System.Text;
using BulletTime.Model;
using BulletTime.Network;
using BulletTime.Network.DataContracts.Responses;
using Xunit;

namespace BulletTime.Tests
{
	public class DeviceParametersParserTests
	{
		/// <summary>
		/// Shared by the constructor and the tests: every Write appends to it, and Parse reads
		/// whatever it holds at that moment.
		/// </summary>
		private readonly MemoryStream _buffer = new MemoryStream();
		private readonly BinaryWriter _writer;

		public DeviceParametersParserTests()
		{
			_writer = new BinaryWriter(_buffer);

			// Root, holding an int range, a double range, a set of resolutions, a bool and a group with a set of pixel formats
			Definition(0, DeviceParameterType.Custom, ParameterValueType.None, ParameterDefinitionCaps.None, "Root", 0, 5);
			// Gain's flags value 1 is what the test later reads as IsHard, and its caps data is
			// the long minimum, maximum and step.
			Definition(1, DeviceParameterType.Gain, ParameterValueType.Int, ParameterDefinitionCaps.IntRange, "Gain", 1, 0, 0L, 100L, 2L);
			Definition(2, DeviceParameterType.ShutterSpeed, ParameterValueType.Double, ParameterDefinitionCaps.DoubleRange, "Shutter", 0, 0, 0.5, 1.5, 0.25);
			// Set caps data is an entry count followed by each entry's ints, here two resolutions
			// of three ints each.
			Definition(3, DeviceParameterType.Resolution, ParameterValueType.Resolution, ParameterDefinitionCaps.Set, "Resolution", 0, 0,
				2, 640, 480, 0, 1920, 1080, 0);
			// Mirror's flags value 2 is read back as the DiscreteSteps flag.
			Definition(4, DeviceParameterType.Custom, ParameterValueType.Boolean, ParameterDefinitionCaps.None, "Mirror", 2, 0);
			Definition(5, DeviceParameterType.Custom, ParameterValueType.None, ParameterDefinitionCaps.None, "Group", 0, 1);
			// The enum is cast to int because Write drops any value that is not an int, long or
			// double.
			Definition(6, DeviceParameterType.PixelFormat, ParameterValueType.PixelFormat, ParameterDefinitionCaps.Set, "Format", 0, 0,
				1, (int) PixelFormat.Rgb, 8, 3);
		}

		/// <summary>
		/// Stream order for a node: id, type, value type and caps as ints, then the zero-terminated
		/// ASCII name, flags, caps data, and last the member count.
		/// </summary>
		private void Definition(int id, DeviceParameterType type, ParameterValueType valueType, ParameterDefinitionCaps caps,
			string name, int flags, int members, params object[] capsData)
		{
			Write(id, (int) type, (int) valueType, (int) caps);
			_writer.Write(Encoding.ASCII.GetBytes(name + "\0"));
			Write(flags);
			Write(capsData);
			Write(members);
		}

		/// <summary>
		/// Values of any other type, including uncast enums and strings, are skipped without error,
		/// so every argument must already be an int, long or double.
		/// </summary>
		private void Write(params object[] values)
		{
			foreach (var value in values)
			{
				switch (value)
				{
					case int x: _writer.Write(x); break;
					case long x: _writer.Write(x); break;
					case double x: _writer.Write(x); break;
				}
			}
		}

		/// <summary>
		/// The pointer is valid only inside the fixed block, so parse must finish all its reading
		/// before it returns; ToArray takes a copy, so later writes never reach a parse in
		/// progress.
		/// </summary>
		private unsafe T Parse<T>(Func<DeviceParametersParser, T> parse)
		{
			fixed (byte* buffer = _buffer.ToArray())
			{
				return parse(new DeviceParametersParser(buffer));
			}
		}

		/// <summary>
		/// The definition is parsed first because the parser moves forward through the buffer and
		/// the values come after the tree.
		/// </summary>
		private CameraParameters ParseAll()
		{
			return Parse(parser =>
			{
				var parameters = new CameraParameters(parser.ParseDeviceParameterDefinition());
				parser.ParseDeviceParameters(parameters);
				return parameters;
			});
		}

		[Fact]
		public void ReadsTheDefinitionTreeAndItsValues()
		{
			// A value count of 5, then one entry each for ids 1, 2, 3, 4 and 6; the bool of id 4
			// is written as 1L and read back as true.
			Write(5, 1, 10L, 0, 2, 0.75, 0, 3, 1920, 1080, 0, 4, 1L, 0, 6, (int) PixelFormat.Rgb, 8, 3);

			var parameters = ParseAll();

			var root = parameters.Definition;
			Assert.Equal(new[] { "Root", "Gain", "Shutter", "Resolution", "Mirror", "Group" }, new[] { root.Name, root.Members[0].Name,
				root.Members[1].Name, root.Members[2].Name, root.Members[3].Name, root.Members[4].Name });
			var gain = Assert.IsType<IntDeviceParameterDefinition>(root.Members[0]);
			Assert.Equal(new[] { 0L, 100L, 2L }, new[] { gain.Min, gain.Max, gain.Step });
			Assert.True(gain.IsHard);
			var shutter = Assert.IsType<DoubleDeviceParameterDefinition>(root.Members[1]);
			Assert.Equal(new[] { 0.5, 1.5, 0.25 }, new[] { shutter.Min, shutter.Max, shutter.Step });
			Assert.Equal(new object[] { new ImageResolution(640, 480), new ImageResolution(1920, 1080) },
				Assert.IsType<SetDeviceParameterDefinition>(root.Members[2]).Values);
			var mirror = Assert.IsType<BoolDeviceParameterDefinition>(root.Members[3]);
			Assert.True(mirror.Flags.HasFlag(DeviceParameterAttributeFlags.DiscreteSteps));
			Assert.False(mirror.IsHard);
			// Group holds only Format, whose set values come out as ImageFormat built from the
			// three ints.
			var format = Assert.IsType<SetDeviceParameterDefinition>(Assert.Single(root.Members[4].Members));
			Assert.Equal(typeof(ImageFormat), format.ValueType);
			var rgb = new ImageFormat { PixelFormat = PixelFormat.Rgb, ComponentBitDepth = 8, PixelSize = 3 };
			Assert.Equal(new object[] { rgb }, format.Values);

			Assert.Equal(10L, parameters.GetValue(1));
			Assert.Equal(0.75, parameters.GetValue(2));
			Assert.Equal(new ImageResolution(1920, 1080), parameters.GetValue(3));
			Assert.Equal(true, parameters.GetValue(4));
			Assert.Equal(rgb, parameters.ImageFormat);

			// Each camera's definition is parsed separately, and equal ones compare equal
			Assert.Equal(root, Parse(x => x.ParseDeviceParameterDefinition()));
			// Changing one nested member's flags is enough to break equality, so equality compares
			// the whole tree.
			root.Members[4].Members[0].Flags = 1;
			Assert.NotEqual(root, Parse(x => x.ParseDeviceParameterDefinition()));
		}

		[Fact]
		public void ValueOfAnUnknownIdIsSkipped()
		{
			// Id 99 is not in the tree, yet the parser still steps past its bytes, since the entry
			// for id 1 after it is read correctly.
			Write(2, 99, 7L, 0, 1, 10L, 0);

			var parameters = ParseAll();

			Assert.Equal(new[] { 1 }, parameters.Values.Keys);
			Assert.Equal(10L, parameters.GetValue(1));
		}

		[Fact]
		public void FindsNestedMembers()
		{
			var root = Parse(x => x.ParseDeviceParameterDefinition());

			Assert.Equal("Format", root.FindById(6).Name);
			Assert.Same(root.FindById(6), root.FindByType(DeviceParameterType.PixelFormat));
			// Root, Mirror and Group are all Custom, and root comes back, so the search checks a
			// node before its members.
			Assert.Same(root, root.FindByType(DeviceParameterType.Custom));
			Assert.Null(root.FindById(42));
			Assert.Null(root.FindByType(DeviceParameterType.Fps));
		}

		[Fact]
		public void CameraParametersByType()
		{
			var parameters = new CameraParameters(Parse(x => x.ParseDeviceParameterDefinition()));

			parameters.SetResolution(640, 480);
			parameters.SetValue(DeviceParameterType.Gain, 20L);
			// The tree has no Fps parameter, so setting FrameRate stores nothing and reading it
			// gives 0.
			parameters.FrameRate = 30;

			Assert.Equal(new ImageResolution(640, 480), parameters.GetValue(3));
			Assert.Equal(20L, parameters.GetValue(DeviceParameterType.Gain));
			Assert.Null(parameters.GetValue(DeviceParameterType.Fps));
			Assert.Equal(0, parameters.FrameRate);
			// Format (id 6) has a definition but no value was set, so ImageFormat stays null.
			Assert.Null(parameters.ImageFormat);
			// Only resolution and gain were stored.
			Assert.Equal(2, parameters.Values.Count);
		}

		[Fact]
		public unsafe void ReadsZeroTerminatedUtf8Text()
		{
			// The ü takes two bytes in UTF-8, and the trailing x shows where the reader stops.
			fixed (byte* bytes = Encoding.UTF8.GetBytes("Kamera Süd\0x"))
			{
				var p = bytes;
				Assert.Equal("Kamera Süd", SerializationUtils.ReadStringUtf8(ref p));
				// The reader leaves the pointer just past the terminator, on the x.
				Assert.Equal((byte) 'x', *p);
			}
		}
	}
}
