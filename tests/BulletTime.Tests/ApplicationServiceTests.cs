/*
 * Tests an application service driven by a fake cluster client that raises readiness,
 * async-message and server connect events on demand, with a service subclass that queues async
 * events and can fail its initialization. Connection status is observed through the event
 * aggregator, and each check waits up to five seconds for a publication, so a missing one fails
 * instead of hanging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using BulletTime.Model.Events;
using BulletTime.Network;
using BulletTime.Services;
using BulletTime.ViewModels;
using BulletTime.ViewModels.Dialog;
using Prism.Events;
using Xunit;

namespace BulletTime.Tests
{
	public class ApplicationServiceTests : IDisposable
	{
		/// <summary>
		/// Fake client whose events fire only when a test calls its methods; server discovery is
		/// not supported, its add and remove doing nothing.
		/// </summary>
		private class TestClusterClient : IClusterClient<ServerConfigurationBase>
		{
			public bool IsReady { get; set; }
			public event EventHandler NewServerDiscovered
			{
				add { }
				remove { }
			}

			public event EventHandler<object> AsyncEvent;
			public event EventHandler<ClientStatusChangedEventArgs> StatusChanged;
			public event EventHandler<ServerConfigurationBase> ServerConnected;
			public event EventHandler<ServerConfigurationBase> ServerDisconnected;

			public void SetReady(bool isReady)
			{
				IsReady = isReady;
				StatusChanged?.Invoke(this, new ClientStatusChangedEventArgs(isReady));
			}

			public void RaiseAsyncEvent(object e)
			{
				AsyncEvent?.Invoke(this, e);
			}

			public void Connect(int machine, bool connected)
			{
				// Each call reports a two-machine cluster; connected picks which event is raised,
				// and nothing is raised when no handler is attached.
				var info = new ServerConfigurationBase { MachineId = machine, MachinesInCluster = 2 };
				(connected ? ServerConnected : ServerDisconnected)?.Invoke(this, info);
			}
		}

		private class TestApplicationService : ApplicationServiceBase<ServerConfigurationBase>
		{
			public readonly BlockingCollection<object> AsyncEvents = new BlockingCollection<object>();
			public Exception InitializeError;

			public TestApplicationService(IEventAggregator eventAggregator, IClusterClient<ServerConfigurationBase> client)
				: base(eventAggregator, client)
			{
			}

			/// <summary>
			/// Fails initialization with the set exception when one is given, otherwise runs the
			/// base initialization.
			/// </summary>
			protected override Task InitializeAppAsync()
			{
				return InitializeError != null ? Task.FromException(InitializeError) : base.InitializeAppAsync();
			}

			/// <summary>
			/// Queues each async event so a test can wait for it on its own thread.
			/// </summary>
			protected override void ProcessAsyncEvent(object asyncEvent)
			{
				AsyncEvents.Add(asyncEvent);
			}
		}

		private readonly IEventAggregator _eventAggregator = TestSession.NewEventAggregator();
		private readonly TestClusterClient _client = new TestClusterClient();
		private readonly TestApplicationService _service;
		private readonly BlockingCollection<ConnectionStatusChangedEvent.EventArgs> _connectionStatus = new BlockingCollection<ConnectionStatusChangedEvent.EventArgs>();

		public ApplicationServiceTests()
		{
			_service = new TestApplicationService(_eventAggregator, _client);
			// Subscribed before Initialize, so a status published during initialization is
			// captured.
			_eventAggregator.GetEvent<ConnectionStatusChangedEvent>().Subscribe(_connectionStatus.Add, ThreadOption.UIThread);
			_service.Initialize();
		}

		private ConnectionStatusChangedEvent.EventArgs NextConnectionStatus()
		{
			// Waits up to 5000 ms; a timeout fails the test.
			Assert.True(_connectionStatus.TryTake(out var status, 5000));
			return status;
		}

		[Fact]
		public void FollowsTheClusterClient()
		{
			_client.SetReady(true);
			Assert.True(NextConnectionStatus().IsConnected);

			_client.RaiseAsyncEvent("frame");
			Assert.True(_service.AsyncEvents.TryTake(out var asyncEvent, 5000));
			Assert.Equal("frame", asyncEvent);

			_client.SetReady(false);
			Assert.False(NextConnectionStatus().IsConnected);
		}

		[Fact]
		public void InitializesWithAClientReadyBeforeTheService()
		{
			// Ready before the service exists, so no StatusChanged is raised; Initialize alone
			// must lead to a connected status, captured by the constructor's subscription on the
			// shared aggregator.
			var client = new TestClusterClient { IsReady = true };
			using (var service = new TestApplicationService(_eventAggregator, client))
			{
				service.Initialize();
				Assert.True(NextConnectionStatus().IsConnected);
				Assert.True(service.Initialized);
			}
		}

		[Fact]
		public void FailedInitializationPublishesNotConnected()
		{
			// Set before readiness so the initialization it triggers fails; the published status
			// must carry this very exception.
			_service.InitializeError = new InvalidOperationException("No cluster");

			_client.SetReady(true);

			var status = NextConnectionStatus();
			Assert.False(status.IsConnected);
			Assert.Same(_service.InitializeError, status.Error);
		}

		[Fact]
		public void ConnectionDialogFollowsTheMachines()
		{
			var dialog = new MachineConnectionDialogVm(_eventAggregator);

			_client.Connect(1, true);
			// Only machine 1 is connected, so the dialog must still report that it is connecting.
			Assert.Equal(new[] { true, false }, new[] { dialog.Machines[0].IsConnected, dialog.Machines[1].IsConnected });
			Assert.Equal("Connecting to servers...", dialog.Status);

			_client.Connect(2, true);
			Assert.Equal("Ready", dialog.Status);

			_client.Connect(1, false);
			Assert.Equal("Connecting to servers...", dialog.Status);
		}

		[Fact]
		public void ProgressTrackerStopsOnceDisposed()
		{
			var progress = new List<double>();
			var tracker = new ProgressTracker(_eventAggregator, (value, operation) => progress.Add(value));
			var progressChanged = _eventAggregator.GetEvent<CurrentOperationProgressChanged>();

			progressChanged.Publish(new CurrentOperationProgressChangedEventArgs(0.5, "record"));
			// After Dispose the tracker's callback must see no more progress, so only 0.5 is
			// expected.
			tracker.Dispose();
			progressChanged.Publish(new CurrentOperationProgressChangedEventArgs(0.75, "record"));

			Assert.Equal(new[] { 0.5 }, progress);
		}

		public void Dispose()
		{
			_service.Dispose();
		}
	}
}
