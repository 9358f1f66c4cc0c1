/*
 * Keeps running previews by stream identifier, the dictionary under its own lock and each start,
 * stop and WithPreview serialised by one async lock. Frames are routed to a preview by the stream
 * identifier they carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BulletTime.Model;
using BulletTime.Model.Events;

namespace BulletTime.Services
{
	/// <summary>
	/// Starts and stops camera previews, and stops them while a change is saved
	/// </summary>
	public class PreviewManagerBase<TMachine, TMachineStatus, TMessageSession>
		where TMachine : Machine<TMachineStatus> where TMachineStatus : MachineStatusBase
		where TMessageSession : IClusterConnectionSession<TMachine, TMachineStatus>
	{
		/// <summary>
		/// What is needed to restart a preview: device, parameters and the stream info handed to
		/// the caller.
		/// </summary>
		private class Preview
		{
			public ICaptureDevice Device;
			public StreamParameters Parameters;
			public VideoStreamInfo StreamInfo;
		}

		private readonly IClusterSessionFactory<TMessageSession, TMachine, TMachineStatus> _sessionFactory;
		private readonly Dictionary<long, Preview> _previews = new Dictionary<long, Preview>();
		private readonly AsyncLock _previewLock = new AsyncLock();
		/// <summary>
		/// Last stream identifier issued; incremented atomically, so identifiers are unique and
		/// start at 1.
		/// </summary>
		private long _lastStreamId;

		public PreviewManagerBase(IClusterSessionFactory<TMessageSession, TMachine, TMachineStatus> sessionFactory)
		{
			_sessionFactory = sessionFactory;
		}

		public async Task<VideoStreamInfo> StartPreview(ICaptureDevice device, StreamParameters parameters)
		{
			var streamId = Interlocked.Increment(ref _lastStreamId);
			var preview = new Preview { Device = device, Parameters = parameters, StreamInfo = new VideoStreamInfo() };

			using (await _previewLock.Lock())
			using (var session = await _sessionFactory.StartSession())
			{
				await session.StartPreview(device, streamId, parameters);
				lock (_previews)
				{
					// Registered only after the session call returns; if it throws nothing is
					// recorded, and frames arriving before this point are dropped by
					// OnFrameReceived.
					_previews[streamId] = preview;
				}
			}

			return preview.StreamInfo;
		}

		public async Task StopPreview(VideoStreamInfo streamInfo)
		{
			using (await _previewLock.Lock())
			{
				long streamId;
				lock (_previews)
				{
					// First throws InvalidOperationException when the stream info is not
					// registered, for example when it is stopped twice.
					streamId = _previews.First(x => x.Value.StreamInfo == streamInfo).Key;
					_previews.Remove(streamId);
				}

				using (var session = await _sessionFactory.StartSession())
				{
					await session.StopPreview(streamId);
				}
			}
		}

		/// <summary>
		/// Runs the action on one session with the running streams stopped, then starts this manager's previews again
		/// </summary>
		public async Task WithPreview(Func<TMessageSession, Task> action)
		{
			using (await _previewLock.Lock())
			using (var session = await _sessionFactory.StartSession())
			{
				// Stops every stream the session reports, not only the ones this manager started.
				foreach (var streamId in await session.GetStreams())
				{
					await session.StopPreview(streamId);
				}

				try
				{
					await action(session);
				}
				finally
				{
					// In finally, so previews restart under their old identifiers even when the
					// action throws.
					KeyValuePair<long, Preview>[] previews;
					lock (_previews)
					{
						previews = _previews.ToArray();
					}

					foreach (var preview in previews)
					{
						await session.StartPreview(preview.Value.Device, preview.Key, preview.Value.Parameters);
					}
				}
			}
		}

		/// <summary>
		/// Delivers a received frame to the preview of its stream
		/// </summary>
		public void OnFrameReceived(VideoStreamFrame frame)
		{
			Preview preview;
			lock (_previews)
			{
				_previews.TryGetValue((long) frame.StreamId, out preview);
			}

			preview?.StreamInfo.PushFrame(frame);
		}
	}
}
