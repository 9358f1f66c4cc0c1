/*
 * Tests how MachineManagerBase batches parameter updates and coordinates them with running
 * previews, and how PreviewManagerBase hands frames to preview streams. The fixture puts two
 * cameras on machine 1 in a TestSession, loads them through a real MachineRepositoryBase, and
 * builds the manager on the same session and preview manager. TestSession records the sessions
 * opened, the changes sent and a log of preview actions, and the tests read these back.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BulletTime.Memory;
using BulletTime.Model;
using BulletTime.Model.Events;
using BulletTime.Services;
using Xunit;
using static BulletTime.Tests.TestSession;

namespace BulletTime.Tests
{
	public class MachineManagerTests
	{
		private class TestMachineManager : MachineManagerBase<TestMachine, TestStatus, TestSession>
		{
			public TestMachineManager(IMachineRepositoryBase<TestMachine, TestStatus> repository, TestSession sessions,
				PreviewManagerBase<TestMachine, TestStatus, TestSession> previewManager) : base(repository, sessions, previewManager)
			{
			}

			/// <summary>
			/// A short window keeps the tests fast; updates applied within it are merged into one
			/// save.
			/// </summary>
			protected override int GetParameterUpdateTimeout()
			{
				return 100;
			}
		}

		private readonly TestSession _session = new TestSession();
		private readonly MachineRepositoryBase<TestMachine, TestStatus, MachineStatusChangedEventArgs<TestMachine, TestStatus>> _repository;
		private readonly PreviewManagerBase<TestMachine, TestStatus, TestSession> _previewManager;
		private readonly TestMachineManager _manager;

		public MachineManagerTests()
		{
			_session.AddCamera(1, 1, Definition(25, 50), Value(FpsId, 25.0), Value(GainId, 10L));
			_session.AddCamera(1, 2, Definition(25, 50), Value(FpsId, 25.0), Value(GainId, 10L));
			_repository = new MachineRepositoryBase<TestMachine, TestStatus, MachineStatusChangedEventArgs<TestMachine, TestStatus>>(
				new TestMachineFactory(), NewEventAggregator(), new DummyLocalizationService());
			// Constructors cannot await, so setup blocks on both steps; the machines are
			// initialized before their configuration is loaded.
			_repository.Initialize(_session).Wait();
			_repository.LoadConfiguration(_session).Wait();
			_previewManager = new PreviewManagerBase<TestMachine, TestStatus, TestSession>(_session);
			_manager = new TestMachineManager(_repository, _session, _previewManager);
			// Reset so the counts below cover only the sessions each test opens.
			_session.Sessions = 0;
		}

		[Fact]
		public async Task SoftChangesWithinTheTimeoutAreSavedOnce()
		{
			var camera = _repository.GetCamera(1);

			var first = _manager.UpdateParameters(camera, new Dictionary<int, object> { { GainId, 20L } }).Apply();
			var second = _manager.UpdateParameters(camera, new Dictionary<int, object> { { CustomId, 7L } }).Apply();
			// The second update is awaited first, and its result already holds both changes.
			var edited = await second;
			await first;

			// Both updates went out in one session as one change for camera 1, gain before the
			// custom value.
			Assert.Equal(1, _session.Sessions);
			var change = Assert.Single(_session.Changes);
			Assert.Equal(1, change.DeviceId);
			Assert.Equal(new[] { Value(GainId, 20L), Value(CustomId, 7L) }, change.Parameters);
			Assert.Equal(1, edited.Id);
			Assert.Equal(7L, edited.Parameters.GetValue(CustomId));
			Assert.Equal(20L, _repository.GetCamera(1).Parameters.GetValue(GainId));
		}

		[Fact]
		public async Task FpsChangeIsSavedWithThePreviewsStopped()
		{
			var camera = _repository.GetCamera(1);
			await _previewManager.StartPreview(camera, new StreamParameters());
			// The session now reports stream 1; the log shows the manager stopping it before the
			// change and starting it again afterwards.
			_session.Streams = new[] { 1L };

			var edited = await _manager.UpdateParameters(camera, new Dictionary<int, object> { { FpsId, 50.0 } }).Apply();

			Assert.Equal(new[] { "Start 1", "Stop 1", "Change", "Start 1" }, _session.Log);
			// The fps change reaches both cameras on the machine, not only the edited one.
			Assert.Equal(new[] { 1, 2 }, _session.Changes.ConvertAll(x => x.DeviceId));
			Assert.Equal(50.0, edited.Parameters.FrameRate);
			Assert.Equal(50.0, _repository.GetCamera(2).Parameters.FrameRate);
		}

		[Fact]
		public async Task FrameOfAStartedPreviewReachesItsStream()
		{
			var stream = await _previewManager.StartPreview(_repository.GetCamera(1), new StreamParameters());
			VideoStreamFrame received = null;
			// received is overwritten by each delivered frame, so it holds the last one.
			stream.NewFrame += (sender, frame) => received = frame;
			var container = new StreamingFrameContainer(new MemoryBlock[0]);

			_previewManager.OnFrameReceived(new VideoStreamFrame(container, VideoStreamFrameFormat.Jpeg, 1, 1, 2, 0, 1));
			_previewManager.OnFrameReceived(new VideoStreamFrame(container, VideoStreamFrameFormat.Jpeg, 1, 1, 1, 5, 1));

			// The last frame delivered is the one numbered 5, and the stream keeps it as its
			// current frame.
			Assert.Equal(5UL, received.FrameNumber);
			Assert.Same(received, stream.CurrentFrame);
		}
	}
}
