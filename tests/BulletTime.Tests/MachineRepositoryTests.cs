/*
 * Tests MachineRepositoryBase against a TestSession: loading machines and cameras, saving edited
 * parameters, and synchronizing frame rate and resolution across cameras. It also covers camera
 * lookup and how per-machine progress and status are combined into cluster values. The session
 * keeps its own remote copy of each camera and records every change sent. Tests compare what was
 * sent with what the repository then holds. Events are checked by subscribing on the shared
 * aggregator before the action runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BulletTime.Model;
using BulletTime.Model.Events;
using BulletTime.Services;
using Prism.Events;
using Xunit;
using static BulletTime.Tests.TestSession;

namespace BulletTime.Tests
{
	public class MachineRepositoryTests
	{
		private readonly TestSession _session = new TestSession();
		private readonly IEventAggregator _eventAggregator = NewEventAggregator();
		private readonly MachineRepositoryBase<TestMachine, TestStatus, MachineStatusChangedEventArgs<TestMachine, TestStatus>> _repository;

		public MachineRepositoryTests()
		{
			_repository = new MachineRepositoryBase<TestMachine, TestStatus, MachineStatusChangedEventArgs<TestMachine, TestStatus>>(
				new TestMachineFactory(), _eventAggregator, new DummyLocalizationService());
		}

		[Fact]
		public async Task SavesOnlyEditedValuesThatDifferFromTheRemote()
		{
			// AddCamera takes the machine id, then the camera id, then the definition and initial
			// values.
			_session.AddCamera(1, 1, Definition(25, 50), Value(FpsId, 25.0), Value(ResolutionId, new ImageResolution(640, 480)), Value(GainId, 10L)).Lens = "35mm";
			_session.AddCamera(2, 2, Definition(25, 50), Value(FpsId, 25.0), Value(GainId, 10L)).Lens = "85mm";
			await _repository.Initialize(_session);
			await _repository.LoadConfiguration(_session);
			Assert.Equal(new[] { 1, 2 }, _repository.Machines.Select(x => x.Id));
			Assert.Equal(new[] { "35mm", "85mm" }, new[] { _repository.GetCamera(1).Lens, _repository.GetCamera(2).Lens });
			Assert.Equal(10L, _repository.GetCamera(2).Parameters.GetValue(GainId));

			// The remote moved on: its fps already is what the edit sets, and its resolution is not edited
			_session.RemoteCameras[1][0].Parameters.SetValue(FpsId, 50.0);
			_session.RemoteCameras[1][0].Parameters.SetResolution(1920, 1080);
			IParametersEditChanges published = null;
			_eventAggregator.GetEvent<CameraParametersChangedEvent>().Subscribe(x => published = x.Changes, ThreadOption.UIThread);

			var edit = _repository.EditConfiguration();
			var camera = edit.Machines[0].Cameras[0];
			// This equals the remote's new fps, so nothing is sent for it.
			camera.Parameters.FrameRate = 50;
			camera.Parameters.SetValue(GainId, 20L);
			// The edit leaves the repository's camera untouched until it is saved.
			Assert.Equal(10L, _repository.GetCamera(1).Parameters.GetValue(GainId));
			await edit.SaveChanges(_session);

			var change = Assert.Single(_session.Changes);
			Assert.Equal(1, change.DeviceId);
			// Only gain is sent: fps already matches the remote, and the remote's new resolution
			// was never edited, so it is not overwritten.
			Assert.Equal(new[] { Value(GainId, 20L) }, change.Parameters);
			Assert.Equal(20L, _repository.GetCamera(1).Parameters.GetValue(GainId));
			// The published changes name gain but not fps, matching what was actually sent.
			Assert.True(published.ParameterOfTypeChanged(DeviceParameterType.Gain));
			Assert.False(published.ParameterOfTypeChanged(DeviceParameterType.Fps));
		}

		[Fact]
		public async Task SynchronizeSendsTheCommonFpsAndDefaultResolution()
		{
			_session.AddCamera(1, 1, Definition(25, 50));
			_session.AddCamera(1, 2, Definition(50, 100)).Lens = "50mm";
			var configurationChanged = false;
			_eventAggregator.GetEvent<MachinesConfigurationChangedEvent>().Subscribe(x => configurationChanged = true, ThreadOption.UIThread);
			await _repository.Initialize(_session);

			// The only rate that both definitions share is 50, so both cameras get 50 fps along
			// with 640 by 480.
			await _repository.SynchronizeMachineHwParameters(_session, false);

			Assert.Equal(new[] { 1, 2 }, _session.Changes.Select(x => x.DeviceId));
			foreach (var change in _session.Changes)
			{
				Assert.Equal(new[] { Value(FpsId, 50.0), Value(ResolutionId, new ImageResolution(640, 480)) },
					change.Parameters.OrderBy(x => x.Key));
			}

			Assert.True(configurationChanged);
			// Synchronizing keeps the lens set on the session's camera.
			Assert.Equal("50mm", _repository.Machines[0].Cameras[1].Lens);
		}

		[Fact]
		public async Task SynchronizeFailsWhereNoFpsIsCommon()
		{
			_session.AddCamera(1, 1, Definition(25));
			_session.AddCamera(1, 2, Definition(50));
			await _repository.Initialize(_session);

			// The failure comes before anything is sent, leaving the change list empty.
			await Assert.ThrowsAsync<Exception>(() => _repository.SynchronizeMachineHwParameters(_session, false));
			Assert.Empty(_session.Changes);
		}

		[Fact]
		public async Task UnknownCameraIsNotFound()
		{
			_session.AddCamera(1, 1, Definition(25));
			await _repository.Initialize(_session);
			await _repository.LoadConfiguration(_session);

			// Camera index 0 on machine 1 maps to global index 1.
			Assert.Equal(1, _repository.GetGlobalCameraIndex(1, 0));
			// Unknown ids throw a plain Exception rather than returning null.
			Assert.Throws<Exception>(() => _repository.GetCamera(99));
			Assert.Throws<Exception>(() => _repository.GetLocalCameraIndex(99));
		}

		[Fact]
		public async Task ClusterProgressIsTheLeastProgressOfItsMachines()
		{
			_session.AddCamera(1, 1, Definition(25));
			_session.AddCamera(2, 2, Definition(25));
			await _repository.Initialize(_session);
			var published = new List<Tuple<double, object>>();
			_eventAggregator.GetEvent<CurrentOperationProgressChanged>().Subscribe(x => published.Add(Tuple.Create(x.Progress, x.Operation)), ThreadOption.UIThread);

			using (_repository.TrackProgress(BaseOperationCode.PowerOnCameras))
			{
				// Machine 2 has not reported yet, so the minimum stays 0 and nothing new is
				// published.
				_repository.UpdateOperationProgress(1, 0.5f);
				// The least progress is now 0.25, which becomes the cluster value.
				_repository.UpdateOperationProgress(2, 0.25f);
			}

			// The last entry, 0 with no operation, comes from disposing the tracker.
			Assert.Equal(new[]
			{
				Tuple.Create(0.0, (object) BaseOperationCode.PowerOnCameras),
				Tuple.Create(0.25, (object) BaseOperationCode.PowerOnCameras),
				Tuple.Create(0.0, (object) null)
			}, published);
		}

		[Fact]
		public async Task ClusterStatusHoldsTheDistinctPendingOperationsOfItsMachines()
		{
			_session.AddCamera(1, 1, Definition(25));
			_session.AddCamera(2, 2, Definition(25));
			await _repository.Initialize(_session);

			_repository.SyncMachineStatus(Status(1, "calibrate", "record"));
			_repository.SyncMachineStatus(Status(2, "record"));

			// Machine 2 holds only its own operation, while the cluster merges both machines
			// without repeating "record".
			Assert.Equal(new object[] { "record" }, _repository.Machines[1].Status.PendingGlobalOperations);
			Assert.Equal(new object[] { "calibrate", "record" }, _repository.Cluster.Status.PendingGlobalOperations);
		}

		private static MachineStatusChangedEventArgs<TestMachine, TestStatus> Status(int machine, params object[] operations)
		{
			// Builds status event args for a bare machine that carries only the given pending
			// operations.
			return new MachineStatusChangedEventArgs<TestMachine, TestStatus>(
				new TestMachine(machine, null) { Status = new TestStatus { PendingGlobalOperations = operations } });
		}
	}
}
