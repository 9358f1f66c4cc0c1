/*
 * Keeps an application service in step with the cluster client's readiness from one background
 * thread. Client callbacks only record the new ready flag or queue an async event under _sync and
 * pulse it. The thread wakes, runs InitializeAppAsync when the cluster becomes ready or
 * UnInitializeApp when it stops being ready, and then hands queued events to ProcessAsyncEvent.
 * Connect, disconnect and init results are published through the event aggregator. Initialize must
 * be called to start the thread, and Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BulletTime.Model.Events;
using BulletTime.Network;
using NLog;
using Prism.Events;

namespace BulletTime.Services
{
    public class ApplicationServiceBase<TServerConfig>
        : IInitializable, IDisposable where TServerConfig: ServerConfigurationBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IEventAggregator _eventAggregator;
        private readonly IClusterClient<TServerConfig> _client;
        private readonly Thread _statusTrackingThread;
        /// <summary>
        /// Guards _asyncEvents, _clusterReady and _stopThreads, and is the monitor the tracking
        /// thread waits on.
        /// </summary>
        private readonly object _sync = new object();
        private readonly List<object> _asyncEvents = new List<object>();

        private bool _stopThreads;
        private bool _initialized;
        private bool _clusterReady;

        public bool Initialized => _initialized;

        public ApplicationServiceBase(IEventAggregator eventAggregator, IClusterClient<TServerConfig> client)
        {
            _eventAggregator = eventAggregator;
            _client = client;

            // Background, so a thread still waiting does not keep the process alive after the
            // app's foreground threads end.
            _statusTrackingThread = new Thread(StatusTrackingThreadProc) {IsBackground = true};

            client.StatusChanged += ClientOnStatusChanged;
            client.ServerConnected += ClientOnServerConnected;
            client.ServerDisconnected += ClientOnServerDisconnected;
            // Captures the current state so that, if the cluster is already ready, the thread
            // initializes on its first pass without waiting for a StatusChanged event.
            _clusterReady = client.IsReady;
        }

        /// <summary>
        /// Attached only while the app is initialized (see InitializeAppAsync and UnInitializeApp).
        /// It queues the event and wakes the tracking thread rather than handling it on the
        /// client's thread.
        /// </summary>
        private void ClientOnAsyncEvent(object sender, object e)
        {
            lock (_sync)
            {
                _asyncEvents.Add(e);
                Monitor.PulseAll(_sync);
            }
        }

        private void ClientOnServerDisconnected(object sender, TServerConfig info)
        {
            _eventAggregator.GetEvent<MachineConnectionStatusChangedEvent>().Publish( new MachineConnectionStatusChangedEvent.EventArgs(ConnectionEventType.Disconnected, info));
        }

        private void ClientOnServerConnected(object sender, TServerConfig info)
        {
            _eventAggregator.GetEvent<MachineConnectionStatusChangedEvent>().Publish(new MachineConnectionStatusChangedEvent.EventArgs(ConnectionEventType.Connected, info));
        }

        private void ClientOnStatusChanged(object sender, ClientStatusChangedEventArgs e)
        {
            lock (_sync)
            {
                _clusterReady = e.IsReady;
                Monitor.PulseAll(_sync);
            }
        }

        private void StatusTrackingThreadProc()
        {
            List<object> asyncEventsCopy = new List<object>();

            while (true)
            {
                lock (_sync)
                {
                    // Sleeps until there is work: a stop request, a readiness that differs from
                    // the init state, or queued events.
                    while (_stopThreads == false && _clusterReady == _initialized && _asyncEvents.Count == 0)
                    {
                        Monitor.Wait(_sync);
                    }

                    if (_stopThreads)
                        break;
                    

                    asyncEventsCopy.Clear();
                    // Events that arrive while not initialized are dropped by the Clear below
                    // instead of being delivered.
                    if (_initialized)
                    {
                        asyncEventsCopy.AddRange(_asyncEvents);
                    }

                    _asyncEvents.Clear();
                }

                if (_clusterReady != _initialized)
                {
                    if (_initialized)
                    {
                        UnInitializeApp();
                        _initialized = false;
                    }
                    else
                    {
                        // On failure _initialized stays false, so the wait loop falls straight
                        // through and initialization is retried after this 3000 ms pause, for as
                        // long as the cluster stays ready.
                        if (InitializeApp() == false)
                        {
                            Thread.Sleep(3000);
                        }
                    }
                }

                // Runs on every wake while initialized, including wakes caused only by queued
                // events, not just on readiness changes.
                if (_initialized)
                {
                    ProcessStatusChange();
                }

                // Handlers run outside the lock, so slow processing does not block client
                // callbacks that are queuing new events.
                foreach (var asyncEvent in asyncEventsCopy)
                {
                    ProcessAsyncEvent(asyncEvent);
                }
            }
        }

        protected virtual void ProcessAsyncEvent(object asyncEvent)
        {
        }

        /// <summary>
        /// Blocks the tracking thread until the override's task ends; a null task means nothing to
        /// do. Failures are logged and swallowed so the thread keeps running.
        /// </summary>
        private void ProcessStatusChange()
        {
            var actionTask = ProcessStatusChangeOverride();
            if (actionTask != null)
            {
                try
                {
                    actionTask.Wait();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to process the cluster's status change");
                }
            }
        }

        protected virtual Task ProcessStatusChangeOverride()
        {
            return null;
        }

        private bool InitializeApp()
        {
            try
            {
                InitializeAppAsync().Wait();
            }
            catch (Exception ex)
            {
                // Wait wraps failures in AggregateException; only its InnerException is published,
                // so listeners see the underlying cause.
                if (ex is AggregateException aggregateException)
                    ex = aggregateException.InnerException;

                _eventAggregator.GetEvent<ConnectionStatusChangedEvent>().Publish( new ConnectionStatusChangedEvent.EventArgs(false, ex));
                return false;
            }

            _initialized = true;
            _eventAggregator.GetEvent<ConnectionStatusChangedEvent>().Publish(new ConnectionStatusChangedEvent.EventArgs(true, null));
            return true;
        }

        /// <summary>
        /// Drains the queue on the caller's thread, whether or not the app is initialized, and
        /// without waiting for the tracking thread.
        /// </summary>
        protected void ForceProcessAsyncEvents()
        {
            List<object> asyncEventsCopy = new List<object>();
            lock (_sync)
            {
                asyncEventsCopy.Clear();
                asyncEventsCopy.AddRange(_asyncEvents);
                _asyncEvents.Clear();
            }

            foreach (var asyncEvent in asyncEventsCopy)
            {
                ProcessAsyncEvent(asyncEvent);
            }

        }

        /// <summary>
        /// Removes the handler before adding it so it is never attached twice, and clears events
        /// left over from an earlier session. An override that skips this base call receives no
        /// async events.
        /// </summary>
        protected virtual Task InitializeAppAsync()
        {
            _client.AsyncEvent -= ClientOnAsyncEvent;

            lock (_sync)
            {
                _asyncEvents.Clear();
            }

            _client.AsyncEvent += ClientOnAsyncEvent;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on the tracking thread, which then clears _initialized. The base publishes a "not
        /// connected" status with no exception.
        /// </summary>
        protected virtual void UnInitializeApp()
        {
            _client.AsyncEvent -= ClientOnAsyncEvent;

            lock (_sync)
            {
                _asyncEvents.Clear();
            }

            _eventAggregator.GetEvent<ConnectionStatusChangedEvent>().Publish(new ConnectionStatusChangedEvent.EventArgs(false, null));
        }

        public virtual void Initialize()
        {
            // Thread.Start throws if called a second time on the same thread.
            _statusTrackingThread.Start();
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // The thread sees the flag on its next wait check and exits. Dispose does not join
                // it, so work already running finishes first.
                _stopThreads = true;
                Monitor.PulseAll(_sync);
            }

            _client.StatusChanged -= ClientOnStatusChanged;
            _client.ServerConnected -= ClientOnServerConnected;
            _client.ServerDisconnected -= ClientOnServerDisconnected;
            _client.AsyncEvent -= ClientOnAsyncEvent;
        }
    }
}
