/*
 * Test doubles for the cluster layer: a bare machine, status and factory, plus a session class
 * that serves as both the session and its own factory. A test registers cameras per machine id
 * with AddCamera, using a parameter definition from Definition and pairs built by Value. The
 * session then reports those machines and cameras through GetStatus and GetConfiguration.
 * Parameter changes and preview start and stop calls are recorded in Log and Changes for later
 * assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BulletTime.Model;
using BulletTime.Services;
using Prism.Events;

namespace BulletTime.Tests
{
	public class TestStatus : MachineStatusBase
	{
	}

	public class TestMachine : Machine<TestStatus>
	{
		public TestMachine(int id, string name) : base(id, name)
		{
		}
	}

	public class TestMachineFactory : IMachineFactory<TestMachine, TestStatus>
	{
		public TestMachine CreateMachine(int id, string name)
		{
			return new TestMachine(id, name);
		}
	}

	/// <summary>
	/// A cluster session that serves the remote cameras the test made and logs what it is asked
	/// </summary>
	public class TestSession : IClusterConnectionSession<TestMachine, TestStatus>, IClusterSessionFactory<TestSession, TestMachine, TestStatus>
	{
		/// <summary>
		/// Parameter ids used by Definition; tests pass them to Value to address the same members.
		/// </summary>
		public const int FpsId = 1, ResolutionId = 2, GainId = 3, CustomId = 4;

		public readonly Dictionary<int, List<Camera>> RemoteCameras = new Dictionary<int, List<Camera>>();
		public readonly List<string> Log = new List<string>();
		public readonly List<ChangedDeviceParameters> Changes = new List<ChangedDeviceParameters>();
		/// <summary>
		/// Returned as-is by GetStreams, so a test sets it before the code under test asks for
		/// streams.
		/// </summary>
		public long[] Streams = new long[0];
		/// <summary>
		/// Counts StartSession calls; every session is this same object, so Log and Changes
		/// accumulate across sessions.
		/// </summary>
		public int Sessions;

		/// <summary>
		/// The root definition holds four members: an fps set built from the given values, a
		/// resolution set of 1920x1080 and 640x480, a gain integer with Max 100, and a nested
		/// custom definition.
		/// </summary>
		public static DeviceParametersDefinition Definition(params double[] fps)
		{
			var root = new DeviceParametersDefinition { Type = DeviceParameterType.Custom };
			var fpsSet = new SetDeviceParameterDefinition { Id = FpsId, Type = DeviceParameterType.Fps, ValueType = typeof(double) };
			fpsSet.Values.AddRange(fps.Cast<object>());
			var resolutions = new SetDeviceParameterDefinition { Id = ResolutionId, Type = DeviceParameterType.Resolution, ValueType = typeof(ImageResolution) };
			resolutions.Values.AddRange(new object[] { new ImageResolution(1920, 1080), new ImageResolution(640, 480) });
			root.Members.AddRange(new[]
			{
				fpsSet, resolutions,
				new IntDeviceParameterDefinition { Id = GainId, Type = DeviceParameterType.Gain, ValueType = typeof(long), Max = 100 },
				new DeviceParametersDefinition { Id = CustomId, Type = DeviceParameterType.Custom, ValueType = typeof(long) }
			});
			return root;
		}

		/// <summary>
		/// The camera's third argument is id - 1 and its name is "hw" plus id, so id 3 gives 2 and
		/// "hw3". Values are applied in the order given. The first camera for a machine creates its
		/// list.
		/// </summary>
		public Camera AddCamera(int machine, int id, DeviceParametersDefinition definition, params KeyValuePair<int, object>[] values)
		{
			var camera = new Camera(machine, id, id - 1, "hw" + id, new CameraParameters(definition));
			foreach (var value in values)
			{
				camera.Parameters.SetValue(value.Key, value.Value);
			}

			if (!RemoteCameras.ContainsKey(machine))
			{
				RemoteCameras[machine] = new List<Camera>();
			}

			RemoteCameras[machine].Add(camera);
			return camera;
		}

		public Task<TestMachine[]> GetStatus()
		{
			// Reports one machine named "remote" for each machine id that has cameras, each with a
			// fresh status, in the dictionary's key order.
			return Task.FromResult(RemoteCameras.Keys.Select(x => new TestMachine(x, "remote") { Status = new TestStatus() }).ToArray());
		}

		public Task<TestMachine> GetConfiguration(TestMachine machine)
		{
			// Only machine.Id selects the cameras; an id never passed to AddCamera makes the
			// dictionary indexer throw KeyNotFoundException.
			var result = new TestMachine(machine.Id, machine.Name);
			result.Cameras.AddRange(RemoteCameras[machine.Id]);
			return Task.FromResult(result);
		}

		public Task<ICaptureDevice[]> ChangeCameraParameters(int machineId, ChangedDeviceParameters[] parameters)
		{
			Log.Add("Change");
			// Only changes that carry at least one parameter are kept, but the result still has
			// one camera per entry, including empty ones.
			Changes.AddRange(parameters.Where(x => x.Parameters.Length > 0));
			return Task.FromResult(parameters.Select(x =>
			{
				// The returned camera has a null definition and holds only the changed values.
				var camera = new Camera(machineId, x.DeviceId, 0, null, new CameraParameters(null));
				foreach (var pair in x.Parameters)
				{
					camera.Parameters.SetValue(pair.Key, pair.Value);
				}

				return (ICaptureDevice) camera;
			}).ToArray());
		}

		public Task StopPreview(long streamId)
		{
			Log.Add("Stop " + streamId);
			return Task.CompletedTask;
		}

		public Task StartPreview(ICaptureDevice device, long streamId, StreamParameters parameters)
		{
			Log.Add("Start " + streamId);
			return Task.CompletedTask;
		}

		public Task<long[]> GetStreams()
		{
			return Task.FromResult(Streams);
		}

		public Task<TestSession> StartSession()
		{
			Sessions++;
			return Task.FromResult(this);
		}

		/// <summary>
		/// Does nothing, so the shared session remains usable after a caller disposes it.
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// An event aggregator made on a thread without a SynchronizationContext, so that events reach their subscribers at once
		/// </summary>
		public static IEventAggregator NewEventAggregator()
		{
			return Task.Run(() => new EventAggregator()).Result;
		}

		/// <summary>
		/// Shorthand for building the pairs passed to AddCamera.
		/// </summary>
		public static KeyValuePair<int, object> Value(int id, object value)
		{
			return new KeyValuePair<int, object>(id, value);
		}
	}
}
