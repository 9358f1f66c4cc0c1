/*
 * Applies camera parameter changes across a cluster of machines through either an immediate path
 * or a debounced one. A batch sorts changed values into well-known and custom parameters and marks
 * the change hard when it involves frame rate, a hard parameter, or a well-known type that is hard
 * on any camera in the repository. Hard batches take _updateLock, edit the configuration and save
 * it at once over a preview-manager connection. Soft batches go through Update, which merges edits
 * per reference object into one pending edit context; a one-shot timer then saves all pending
 * contexts under the same lock after GetParameterUpdateTimeout milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BulletTime.Model;

namespace BulletTime.Services
{
    public abstract class MachineManagerBase<TMachine, TMachineStatus, TMessageSession>
		where TMachine : Machine<TMachineStatus> where TMachineStatus : MachineStatusBase
		where TMessageSession : IClusterConnectionSession<TMachine, TMachineStatus>
	{
	    /// <summary>
	    /// Built from parameter id to value pairs for one camera; Apply pushes them to the cluster.
	    /// </summary>
	    public class UpdateParametersBatch
	    {
	        private readonly Camera _camera;
	        private readonly MachineManagerBase<TMachine, TMachineStatus, TMessageSession> _machineManager;
	        public bool HardChange { get; }

            readonly Dictionary<DeviceParameterType, object> _wellKnownParams = new Dictionary<DeviceParameterType, object>();
	        readonly Dictionary<int, object> _customParams = new Dictionary<int, object>();

            public UpdateParametersBatch(Camera camera, Dictionary<int, object> values, MachineManagerBase<TMachine, TMachineStatus, TMessageSession> machineManager)
	        {
                _camera = camera;
	            _machineManager = machineManager;
	            foreach (var param in values)
	            {
                    // The result is dereferenced directly, so each id in values must exist in the
                    // camera's definition.
                    var definition = camera.Parameters.Definition.FindById(param.Key);
                    if (definition.Type != DeviceParameterType.Custom)
                    {
                        _wellKnownParams[definition.Type] = param.Value;
                    }
                    else
                    {
                        _customParams[param.Key] = param.Value;
                    }
                    // Frame rate is always hard; any other parameter counts as hard only if its
                    // own definition says so.
                    if (definition.Type == DeviceParameterType.Fps)
                    {
                        HardChange = true;
                    }
                    HardChange |= definition.IsHard;
	            }

	            // Well-known values are applied by type, so each type is also checked against
	            // every camera's definition in the repository; custom parameters are not checked
	            // this way.
	            if (!HardChange && _wellKnownParams.Count > 0)
	            {
	                foreach (var clusterCamera in machineManager._repository.Machines.SelectMany(x => x.Cameras))
	                {
	                    foreach (var wellKnownParam in _wellKnownParams)
	                    {
	                        var definition = clusterCamera.Parameters.Definition.FindByType(wellKnownParam.Key);
	                        if (definition != null && definition.IsHard)
	                        {
	                            HardChange = true;
	                            // This break leaves only the inner loop; the check below exits the
	                            // outer one.
	                            break;
	                        }
	                    }
	                    if (HardChange)
	                    {
	                        break;
	                    }
	                }
	            }
	        }

	        public async Task<Camera> Apply()
	        {
	            if (HardChange)
	            {
	                // The timer flush takes the same lock, so it cannot run between this edit and
	                // its save.
	                using (await _machineManager._updateLock.Lock())
	                {
	                    var editContext = _machineManager._repository.EditConfiguration();
	                    // UpdateHard runs first so its edits are in the context when SaveChanges
	                    // sends them.
	                    var result = UpdateHard(editContext);

	                    await _machineManager._previewManager.WithPreview(async connection =>
	                    {
	                        await editContext.SaveChanges(connection);
	                    });
	                    return result;
	                }
	            }

	            // The task completes when the debounced save finishes, or with null if a later
	            // update for the same camera supersedes it.
	            return await _machineManager.Update(_camera, UpdateSoft);
	        }

	        protected virtual Camera UpdateHard(IMachinesStateEditContext<TMachine, TMachineStatus> editContext)
	        {
	            object fps;
	            // A frame rate goes to every camera on every machine, not only those sharing the
	            // hardware id, and the cast requires a boxed double.
	            if (_wellKnownParams.TryGetValue(DeviceParameterType.Fps, out fps))
	            {
	                foreach (var editedCamera in editContext.Machines.SelectMany(x => x.Cameras))
	                {
	                    editedCamera.Parameters.FrameRate = (double) fps;
	                }
	            }

                return UpdateParameters(_camera, editContext);
            }

            protected virtual Camera UpdateSoft(IMachinesStateEditContext<TMachine, TMachineStatus> editContext)
            {
                return UpdateParameters(_camera, editContext);
            }

	        private Camera UpdateParameters(Camera camera, IMachinesStateEditContext<TMachine, TMachineStatus> editContext)
	        {
	            Camera result = null;
	            // Every camera with the target's hardware id gets the well-known values, but
	            // custom ids only apply where the definition equals the source camera's; the
	            // result is the copy with the same Id, or null if none matches.
	            foreach (var editedCamera in editContext.Machines.SelectMany(x => x.Cameras).Where(x => x.HardwareId == camera.HardwareId))
	            {
	                if (editedCamera.Id == camera.Id)
	                {
	                    result = editedCamera;
	                }
	                foreach (var wellKnownParam in _wellKnownParams)
	                {
	                    editedCamera.Parameters.SetValue(wellKnownParam.Key, wellKnownParam.Value);
	                }

	                if (camera.Parameters.Definition.Equals(editedCamera.Parameters.Definition))
	                {
	                    foreach (var param in _customParams)
	                    {
	                        editedCamera.Parameters.SetValue(param.Key, param.Value);
	                    }
	                }
	            }
	            return result;
	        }
	    }

		private readonly IMachineRepositoryBase<TMachine, TMachineStatus> _repository;
	    private readonly Timer _updateParametersTimer;
	    private readonly IClusterSessionFactory<TMessageSession, TMachine, TMachineStatus> _communicator;
	    private readonly PreviewManagerBase<TMachine, TMachineStatus, TMessageSession> _previewManager;

	    protected abstract int GetParameterUpdateTimeout();

	    /// <summary>
	    /// Pending soft edits keyed by reference object, guarded by lock(_updates).
	    /// </summary>
	    private readonly Dictionary<object, UpdateTask> _updates = new Dictionary<object, UpdateTask>();
		private readonly AsyncLock _updateLock = new AsyncLock();

		protected MachineManagerBase(IMachineRepositoryBase<TMachine, TMachineStatus> repository, IClusterSessionFactory<TMessageSession, TMachine, TMachineStatus> communicator, PreviewManagerBase<TMachine, TMachineStatus, TMessageSession> previewManager)
		{
			_repository = repository;
		    _communicator = communicator;
		    _previewManager = previewManager;
		    // The timer starts disarmed; Update arms it as a one-shot.
		    _updateParametersTimer = new Timer(OnUpdateParameters, this, Timeout.Infinite, Timeout.Infinite);
		}

		private static void OnUpdateParameters(Object state)
		{
            ((MachineManagerBase<TMachine, TMachineStatus, TMessageSession>)state).UpdateParameters();
		}

		class UpdateTask
		{
		    public readonly IMachinesStateEditContext<TMachine, TMachineStatus> EditContext;

		    public object ReferenceObject { get; set; }

		    /// <summary>
		    /// Completes with ReferenceObject after the save, with the exception on failure, or
		    /// with null when superseded.
		    /// </summary>
		    public readonly TaskCompletionSource<object> Tcs = new TaskCompletionSource<object>();

		    public UpdateTask(IMachinesStateEditContext<TMachine, TMachineStatus> editContext)
		    {
		        EditContext = editContext;
		    }
		}

	    private async void UpdateParameters()
		{
		    UpdateTask[] updates;
	        lock (_updates)
	        {
	            // Taking and clearing the pending set under the lock means updates arriving during
	            // the save start a new edit context and rearm the timer.
	            updates = _updates.Values.ToArray();
	            _updates.Clear();
	        }

	        using (await _updateLock.Lock())
	        {
	            foreach (var updateTask in updates)
	            {
                    // Each pending context gets its own session; a failure goes to that task's
                    // awaiter and does not stop the others.
                    try
	                {
	                    using (var connection = await _communicator.StartSession())
	                    {
	                        await updateTask.EditContext.SaveChanges(connection);
	                    }

                        updateTask.Tcs.TrySetResult(updateTask.ReferenceObject);
	                }
	                catch (Exception e)
	                {
	                    updateTask.Tcs.TrySetException(e);
	                }
	            }
	        }
	    }

		private async Task<T> Update<T>(T referenceObject, Func<IMachinesStateEditContext<TMachine, TMachineStatus>, T> update)
		{
		    UpdateTask previousUpdate;
            UpdateTask currentUpdate;
            lock (_updates)
			{
				_updates.TryGetValue(referenceObject, out previousUpdate);
                if (previousUpdate != null)
                {
                    // Reusing the pending context lets successive edits accumulate, so one save
                    // carries all of them.
                    currentUpdate = new UpdateTask(previousUpdate.EditContext);
                }
                else
                {
                    currentUpdate = new UpdateTask(_repository.EditConfiguration());
                }
                _updates[referenceObject] = currentUpdate;
                // The delegate runs synchronously here, and its return value is what the caller's
                // task eventually yields.
                currentUpdate.ReferenceObject = update.Invoke(currentUpdate.EditContext);
			}

			// Each call restarts the countdown, so a burst is saved once after the last call; with
			// a 500 ms timeout and calls at 0 and 300 ms, the save runs at 800 ms.
			_updateParametersTimer.Change(GetParameterUpdateTimeout(), Timeout.Infinite);

		    // The superseded caller gets null because its edits travel in the newer task's save.
		    previousUpdate?.Tcs.TrySetResult(null);
		    return (T)await currentUpdate.Tcs.Task;
		}

	    public UpdateParametersBatch UpdateParameters(Camera camera, Dictionary<int, object> values)
	    {
	        // The hard or soft decision is made here, at construction, before Apply.
	        return new UpdateParametersBatch(camera, values, this);
	    }
	}
}
