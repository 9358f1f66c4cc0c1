/*
 * Keeps the in-memory model of a bullet-time cluster's machines and cameras in step with a cluster
 * session. Initialize builds the machine list from the session's status. LoadConfiguration and
 * SynchronizeMachineHwParameters pull camera settings from each machine. Parameter edits go from
 * an EditContext clone through BuildChanges and ProcessChanges to the cluster, and the values the
 * cluster returns are written into both the active and the remote lists. Per-machine status and
 * progress updates are folded into a separate Cluster machine and announced through the event
 * aggregator. Initialize has to run first, because every other path looks machines up in the list
 * it fills.
 */
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BulletTime.Model;
using BulletTime.Model.Events;
using NLog;

namespace BulletTime.Services
{
    /// <summary>
    /// Contais information about machines forming 
    /// bullet-time cluster, as well as details about
    /// operations performed by each machine.
    /// </summary>
    public class MachineRepositoryBase<TMachine, TMachineStatus, TMachineStatusUpdateData> 
        :
        IMachineRepositoryBase<TMachine, TMachineStatus>
        where TMachine : Machine<TMachineStatus>
        where TMachineStatus : MachineStatusBase, new()
        where TMachineStatusUpdateData : MachineStatusChangedEventArgs<TMachine, TMachineStatus>

    {
        #region Private fields

        /// <summary>
        /// Builds the repository's machines and the aggregate Cluster machine, and is reused by
        /// EditContext to make clones.
        /// </summary>
        private readonly IMachineFactory<TMachine, TMachineStatus> _machineFactory;
        private readonly IEventAggregator _eventAggregator;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Backing list for Machines. Initialize fills it in place, so the read-only wrapper always
        /// shows its current contents.
        /// </summary>
        private readonly List<TMachine> _activeConfiguration;
        /// <summary>
        /// Backing list for RemoteConfiguration, holding the last state read from the cluster. It
        /// is cleared and refilled rather than replaced, so its wrapper stays valid. SyncWithMemory
        /// writes confirmed values into it.
        /// </summary>
        private readonly List<TMachine> _remoteConfiguration;
        /// <summary>
        /// Read-only view handed out as Machines. It wraps _activeConfiguration directly rather
        /// than a copy.
        /// </summary>
        private readonly MachinesCollection _readOnlyMachines;

        #endregion

        #region Internal and protected methods

        /// <summary>
        /// Creates a clone of the parameters
        /// </summary>
        protected CameraParameters CloneParameters(CameraParameters parameters)
        {
            // Null in gives null out, so a camera reported without parameters is created with
            // none.
            if (parameters == null)
                return null;

            // The clone is built on the definition as passed, and the values are then copied key
            // by key.
            var clone = new CameraParameters(parameters.Definition);

            foreach (var pair in parameters.Values)
            {
                clone.Values[pair.Key] = pair.Value;
            }

            return clone;
        }

        /// <summary>
        /// Loads settings such as cameras, lenses, etc from the cluster
        /// to this application.
        /// </summary>
        protected async Task LoadRemoteConfiguration(IClusterConnectionSession<TMachine, TMachineStatus> session)
        {
            // Cleared first so a repeated load does not accumulate entries. It ends with one entry
            // per machine, in the order of Machines.
            _remoteConfiguration.Clear();

            foreach (var machine in Machines)
            {
                // Machines are queried one at a time. A failing request stops the loop and leaves
                // the list only partly filled.
                var machineConfiguration = await session.GetConfiguration(machine);
                _remoteConfiguration.Add(machineConfiguration);
            }
        }

        /// <summary>
        /// Loads settings such as cameras, lenses, etc from the cluster
        /// to this application.
        /// </summary>
        public async Task LoadConfiguration(IClusterConnectionSession<TMachine, TMachineStatus> session)
        {
            await LoadRemoteConfiguration(session);

            foreach (var machineConfiguration in _remoteConfiguration)
            {
                // A remote entry whose id matches no local machine is skipped, so this load can
                // add cameras but never machines.
                var machine = Machines.FirstOrDefault(x => machineConfiguration.Id == x.Id);
                if (machine == null)
                    continue;

                foreach (var cameraConfig in machineConfiguration.Cameras)
                {
                    var camera = machine.Cameras.FirstOrDefault(x => x.Id == cameraConfig.Id);

                    // A camera not yet known locally is created with a copy of the remote
                    // parameters and a localized name from the CameraNameTemplate string with the
                    // id filled in.
                    if (camera == null)
                    {
                        camera = new Camera(
                            machine.Id,
                            cameraConfig.Id, 
                            cameraConfig.LocalId,
                            cameraConfig.HardwareId,
                            CloneParameters(cameraConfig.Parameters))
                        {
                            Name = _localizationService.GetString("CameraNameTemplate").Set("id", cameraConfig.Id)
                        };

                        machine.Cameras.Add(camera);
                    }
                    else
                    {
                        // For a known camera, the definition members and all values are replaced
                        // by the remote ones, so local values absent from the remote set are
                        // dropped.
                        camera.HardwareId = cameraConfig.HardwareId;
                        camera.Parameters.Definition.Members.Clear();
                        camera.Parameters.Definition.Members.AddRange(cameraConfig.Parameters.Definition.Members);
                        camera.Parameters.Values.Clear();

                        foreach (var valuePair in cameraConfig.Parameters.Values)
                        {
                            camera.Parameters.Values[valuePair.Key] = valuePair.Value;
                        }
                    }

                    // Placement and lens are taken from the remote side for new and known cameras
                    // alike.
                    camera.Direction = cameraConfig.Direction;
                    camera.Position = cameraConfig.Position;
                    camera.Rotation = cameraConfig.Rotation;

                    camera.Lens = cameraConfig.Lens;
                }
            }
        }

        /// <summary>
        /// Synchronizes machines in current bullet-time cluster with
        /// configuration stored in other areas of this application.
        /// </summary>
        public async Task SynchronizeMachineHwParameters(IClusterConnectionSession<TMachine, TMachineStatus> session, bool force = false)
        {
            // Unlike LoadConfiguration, this path keeps the local parameter values of known
            // cameras. It then fills gaps from saved settings and defaults, resolves a common
            // frame rate, pushes the result to the cluster and publishes
            // MachinesConfigurationChangedEvent.
            await LoadRemoteConfiguration(session);

            #region Create change sets

            // A new list over the same machine instances, so the edits made further down in this
            // method are part of the state being compared.
            var updated = new MachinesCollection(Machines.ToList());
            // Remote entries are matched by id into the order of Machines, because BuildChanges
            // pairs machines by index. A machine missing from the remote list makes First throw
            // InvalidOperationException.
            var remoteState = new MachinesCollection(updated.Select(x => _remoteConfiguration.First(t => t.Id == x.Id)).ToList());
            var changes = new List<Changes>();

            // If camera settings are completely unknown to us, then copy them from remote
            foreach (var machine in Machines)
            {
                // Known cameras keep their parameters here; only hardware id, placement and lens
                // are copied.
                foreach (var cameraConfig in _remoteConfiguration.First(x => x.Id == machine.Id).Cameras)
                {
                    var camera = machine.Cameras.FirstOrDefault(x => x.Id == cameraConfig.Id);
                    if (camera == null)
                    {
                        camera = new Camera(
                            machine.Id,
                            cameraConfig.Id,
                            cameraConfig.LocalId,
                            cameraConfig.HardwareId,
                            CloneParameters(cameraConfig.Parameters))
                        {
                            Name = _localizationService.GetString("CameraNameTemplate").Set("id", cameraConfig.Id)
                        };

                        machine.Cameras.Add(camera);
                    }

                    camera.HardwareId = cameraConfig.HardwareId;
                    camera.Direction = cameraConfig.Direction;
                    camera.Position = cameraConfig.Position;
                    camera.Rotation = cameraConfig.Rotation;

                    camera.Lens = cameraConfig.Lens;
                }
            }

            // Load settings
            foreach (var machine in Machines)
            {
                foreach (var camera in machine.Cameras)
                {
                    try
                    {
                        // Exceptions from the settings hook are swallowed, so one camera's saved
                        // settings cannot stop the others. Defaults are still applied afterwards.
                        LoadCameraSettings(camera, machine);
                    }
                    catch
                    {
                    }

                    // Runs after loading, so only the values that are still unset receive
                    // defaults.
                    TrySetDefaultParameters(camera.Parameters);
                }
            }

            // Search for all common FPS

            var map = new Dictionary<double, int>();
            var collect = new List<double>();
            double commonFps = 0;
            int totalNumberOfCameras = 0;

            bool hasDifferentFps = false;

            // This first pass only detects disagreement. commonFps takes the first non-zero frame
            // rate seen, and any later different rate sets the flag. With no cameras, or a single
            // shared rate, nothing below runs.
            foreach (var camera in Machines.SelectMany(x => x.Cameras))
            {
                totalNumberOfCameras++;

                if (commonFps == 0)
                {
                    commonFps = camera.Parameters.FrameRate;
                }
                else if (commonFps != camera.Parameters.FrameRate)
                {
                    hasDifferentFps = true;
                }
            }

            if (hasDifferentFps)
            {
                foreach (var camera in Machines.SelectMany(x => x.Cameras))
                {
                    // Each camera with an Fps definition votes for every rate it accepts. If the
                    // definition is a set, those are the set's values; otherwise they are the
                    // integers 0 through 79.
                    var fpsDef = camera.Parameters.Definition.FindByType(DeviceParameterType.Fps);

                    if (fpsDef != null)
                    {
                        collect.Clear();

                        if (fpsDef is SetDeviceParameterDefinition setDefinition)
                        {
                            collect.AddRange(setDefinition.Values.Select(x => (double)x));
                        }
                        else
                        {
                            for(int i = 0; i < 80; i++) collect.Add(i);
                        }

                        foreach (var fps in collect)
                        {
                            int count;
                            if (!map.TryGetValue(fps, out count))
                                count = 0;

                            // The map counts how many cameras offer each rate.
                            map[fps] = count + 1;
                        }
                    }
                    else
                    {
                        // Its frame rate can't be set, so it has no say in the common one
                        totalNumberOfCameras--;
                    }
                }

                // A rate qualifies only if its count equals the number of voting cameras, and the
                // lowest such rate is taken. Example: one camera offers 30 and 60 and another
                // offers 25 and 30. The map holds 25→1, 30→2 and 60→1, so 30 is chosen.
                var bestFps = map.Where(x => x.Value == totalNumberOfCameras).OrderBy(x => x.Key).ToArray();

                // Throws if no single rate is offered by every camera that has an Fps definition.
                if (bestFps.Length == 0)
                    throw new Exception("Can't select FPS which is supported by all cameras");

                // The chosen rate is written to every camera, including those without an Fps
                // definition.
                foreach (var camera in Machines.SelectMany(x => x.Cameras))
                {
                    camera.Parameters.FrameRate = bestFps[0].Key;
                }
            }

            // The remote state is passed as the original state, with no separate remote state, so
            // changes are measured against what the cluster reported. With force, every parameter
            // of each camera is included.
            changes.AddRange(BuildChanges(updated, remoteState, null, x => x.Cameras, force));
            #endregion

            // The configuration-changed event is published only after the cluster calls finish. An
            // exception from ProcessChanges skips it.
            await ProcessChanges(changes, session);

            _eventAggregator.GetEvent<MachinesConfigurationChangedEvent>().Publish(new MachinesConfigurationChangedEventArgs());
        }

        /// <summary>
        /// Hook for subclasses to restore stored settings for a camera before defaults are filled
        /// in. The base does nothing.
        /// </summary>
        protected virtual void LoadCameraSettings(Camera camera, TMachine machine)
        {
        }

        /// <summary>
        /// Allows override to persist settings on disk or somewhere
        /// </summary>
        public virtual void SaveSettings()
        {
        }      

        /// <summary>
        /// Sets parameters to their default values: resolution, pixel format, fps, etc
        /// </summary>
        private void TrySetDefaultParameters(CameraParameters parameters)
        {
            // Each default is applied only where the parameter has no value. Resolution takes the
            // smallest pixel area, for example 640x480 over 1920x1080.
            if (parameters.GetValue(DeviceParameterType.Resolution) == null)
            {
                var resolutions = parameters.Definition.FindByType(DeviceParameterType.Resolution) as SetDeviceParameterDefinition;

                if (resolutions != null && resolutions.Values.Count > 0)
                {
                    var minResolution = resolutions.Values.OfType<ImageResolution>().OrderBy(x => x.Height * x.Width).First();

                    parameters.SetResolution(minResolution.Width, minResolution.Height);
                }
            }

            if (parameters.GetValue(DeviceParameterType.PixelFormat) == null)
            {
                var formats = parameters.Definition.FindByType(DeviceParameterType.PixelFormat) as SetDeviceParameterDefinition;

                if (formats != null && formats.Values.Count > 0)
                {
                    // Pixel format takes the entry with the smallest component bit depth.
                    var minValue = formats.Values.OfType<ImageFormat>().OrderBy(x => x.ComponentBitDepth).First();

                    parameters.ImageFormat = minValue;
                }
            }

            var collection = new List<DeviceParametersDefinition>();

            // The definition tree is flattened so nested set parameters with discrete steps are
            // covered too. Each gets its smallest long value when it is unset and its set is
            // non-empty.
            parameters.Definition.EnumerateRecursive(collection);

            foreach (var set in
                collection.OfType<SetDeviceParameterDefinition>()
                    .Where(x => x.Flags.HasFlag(DeviceParameterAttributeFlags.DiscreteSteps)))
            {
                if (parameters.GetValue(set.Id) == null 
                    && set.ValueType == typeof(long) 
                    && set.Values.Count > 0)
                {
                    var minValue = set.Values.OfType<long>().OrderBy(x => x).First();

                    parameters.SetValue(set.Id, minValue);
                }
            }

            // Frame rate is handled last and defaults to the lowest rate the set offers.
            if (parameters.GetValue(DeviceParameterType.Fps) == null)
            {
                var set = parameters.Definition.FindByType(DeviceParameterType.Fps) as SetDeviceParameterDefinition;

                if (set != null && set.Values.Count > 0)
                {
                    var fps = set.Values.OfType<double>().OrderBy(x => x).First();

                    parameters.FrameRate = fps;
                }
            }

        }

        /// <summary>
        /// Compares machines position by position, with no id matching. All three collections must
        /// list the same machines in the same order, and each machine's devices in the same order.
        /// </summary>
        private static List<Changes> BuildChanges<T>(
            IMachinesCollection<TMachine, TMachineStatus> actualState, 
            IMachinesCollection<TMachine, TMachineStatus> originalState,
            IMachinesCollection<TMachine, TMachineStatus> remoteState,
            Func<TMachine, List<T>> selector,
            bool forceChanges = false) 
            where T : ICaptureDevice
        {
            var changeCollection = new List<ObjectsDifference>();
            var changes = new List<Changes>();

            for (int i = 0; i < actualState.Count; i++)
            {
                var machine = actualState[i];

                var actualDevices =  selector(machine);
                var originalDevices = selector(originalState[i]);
                // The remote state is optional; SynchronizeMachineHwParameters passes null.
                var remoteDevices = remoteState != null ? selector(remoteState[i]) : null;

                changeCollection.Clear();

                for (int j = 0; j < actualDevices.Count; j++)
                {
                    ObjectsDifference difference;

                    // Normally a device's difference is taken against its original copy. With
                    // forceChanges it is built from the actual device alone.
                    if (!forceChanges)
                    {
                        difference = ObjectsDifference.Build(actualDevices[j], originalDevices[j]);
                    }
                    else
                    {
                        difference = ObjectsDifference.Build(actualDevices[j]);
                    }

                    ObjectsDifference finalDifference;

                    if (remoteDevices != null)
                    {
                        // When a remote state exists, the local difference is intersected with the
                        // difference between the actual device and its remote copy.
                        var serverDifference = ObjectsDifference.Build(actualDevices[j], remoteDevices[j]);
                        finalDifference = difference.Intersect(serverDifference);
                    }
                    else
                    {
                        finalDifference = difference;
                    }

                    changeCollection.Add(finalDifference);
                }

                // One Changes entry is produced for each machine that has at least one device. It
                // carries one difference per device, in device order, and is tagged with the
                // device type.
                if (changeCollection.Count > 0)
                {
                    changes.Add(new Changes(changeCollection.ToArray(), machine, typeof(T)));
                }               
            }

            return changes;
        }

        /// <summary>
        /// Processes any differences betweeen current UI state of parameters
        /// and their saved state. Changes include configuraton of cameras and
        /// machines.
        /// </summary>
        /// <param name="changes">Changes that need to be applied</param>
        /// <param name="session">Session with cluster opened</param>
        private async Task ProcessChanges(
            List<Changes> changes, 
            IClusterConnectionSession<TMachine, TMachineStatus> session)
        {
            // Only camera change sets are sent; entries of any other type are ignored here.
            await ProcessCameraChanges(
                    changes.Where(x => x.Type == typeof(Camera)).ToArray(),
                    session);
        }

        /// <summary>
        /// Copies the values returned by the cluster into the matching devices, by id, in both
        /// Machines and the remote configuration, so both reflect what the cluster accepted. Values
        /// are merged key by key, so keys that were not returned keep their old values.
        /// </summary>
        private void SyncWithMemory<T>(ICaptureDevice[] changes, Func<TMachine, List<T>> selector)
            where T : ICaptureDevice
        {
            foreach (var device in Machines.SelectMany(selector))
            {
                var change = changes.FirstOrDefault(x => x.Id == device.Id);

                if (change != null)
                {
                    foreach (var pair in change.Parameters.Values)
                    {
                        device.Parameters.Values[pair.Key] = pair.Value;
                    }
                }
            }

            foreach (var device in _remoteConfiguration.SelectMany(selector))
            {
                var change = changes.FirstOrDefault(x => x.Id == device.Id);

                if (change != null)
                {
                    foreach (var pair in change.Parameters.Values)
                    {
                        device.Parameters.Values[pair.Key] = pair.Value;
                    }
                }
            }
        }

        private async Task ProcessCameraChanges(Changes[] changes, IClusterConnectionSession<TMachine, TMachineStatus> session)
        {
            // One ChangeCameraParameters request per machine is started before any is awaited, so
            // the machines are updated concurrently.
            var syncTasks = new List<Task<ICaptureDevice[]>>();

            foreach (var change in changes)
            {
                syncTasks.Add(
                    session.ChangeCameraParameters(
                        change.Machine.Id,
                            change.Differences.Select(x => new ChangedDeviceParameters(x.DeviceId, x.ChangedParameters.ToArray())).ToArray()));
            }

            // If any request fails, WhenAll throws and no returned values are written to memory.
            await Task.WhenAll(syncTasks);

            var changed = syncTasks.SelectMany(x => x.Result).ToArray();

            SyncWithMemory(changed, x => x.Cameras);
        }

        /// <summary>
        /// Read-only view over the remote list, set once in the constructor.
        /// </summary>
        public IMachinesCollection<TMachine, TMachineStatus> RemoteConfiguration { get; }

        /// <summary>
        /// Gets bullet-time cluster
        /// </summary>
        public IMachinesCollection<TMachine, TMachineStatus> Machines
        {
            get { return _readOnlyMachines; }
        }

        /// <summary>
        /// Gets machine representing overall state of bullet-time cluster.
        /// </summary>
        public TMachine Cluster { get; private set; }

        public MachineRepositoryBase(IMachineFactory<TMachine, TMachineStatus> machineFactory, 
            IEventAggregator eventAggregator, 
            ILocalizationService localizationService)
        {
            _machineFactory = machineFactory;
            _eventAggregator = eventAggregator;
            _localizationService = localizationService;

            _activeConfiguration = new List<TMachine>();
            _remoteConfiguration = new List<TMachine>();
            _readOnlyMachines = new MachinesCollection(_activeConfiguration);

            // The aggregate Cluster machine uses id 0 and is kept outside Machines.
            Cluster = _machineFactory.CreateMachine(0, "Cluster");

            RemoteConfiguration = new MachinesCollection(_remoteConfiguration);
        }

        protected virtual void ComputeClusterStatus(TMachineStatus clusterStatus, IList<TMachine> machines)
        {
            
        }

        private void UpdateClusterStatus()
        {
            // A fresh status is built each time from the distinct union of every machine's pending
            // global operations, plus whatever the subclass hook adds.
            var newStatus = new TMachineStatus();
            newStatus.PendingGlobalOperations = _activeConfiguration.SelectMany(x => x.Status.PendingGlobalOperations).Distinct().ToArray();

            ComputeClusterStatus(newStatus, _activeConfiguration);

            // Cluster.Status is replaced and OnClusterStatusChanged is raised only when the new
            // status does not compare Equal to the current one.
            if (!Equals(Cluster.Status, newStatus))
            {
                Cluster.Status = newStatus;
                OnClusterStatusChanged();
            }
        }

        protected virtual void OnClusterStatusChanged()
        {
        }

        protected virtual void OnMachineStatusChanged(TMachineStatusUpdateData args)
        {
            
        }

        public void SyncMachineStatus(TMachineStatusUpdateData args)
        {
            // Updates for machine ids not found in Machines are ignored.
            var machine = Machines.FirstOrDefault(x => x.Id == args.Machine.Id);

            if (machine != null)
            {
                // A changed status triggers the subclass hook and a cluster status recompute.
                // SyncMachineStatusOverride below runs on every update for a known machine,
                // whether or not the status changed.
                if (!Equals(machine.Status, args.Machine.Status))
                {
                    machine.Status = args.Machine.Status;
                    OnMachineStatusChanged(args);
                    UpdateClusterStatus();
                }

                SyncMachineStatusOverride(machine, args);
            }
        }

        /// <summary>
        /// Can be overriden in inheritor to adjust or change
        /// status of the machine
        /// </summary>
        protected virtual void SyncMachineStatusOverride(TMachine machine, TMachineStatusUpdateData args)
        {
        }

        public void UpdateOperationProgress(int machineId, float progress)
        {
            // Unknown machine ids are ignored and no progress event is raised.
            var machine = Machines.FirstOrDefault(x => x.Id == machineId);

            if (machine != null)
            {
                machine.CurrentOperationProgress = progress;
                UpdateClusterOperationProgress();
            }
        }
        
        private void UpdateClusterOperationProgress()
        {
            // The cluster reports the first non-null operation among the machines and the smallest
            // progress among the machines running one. Example: progress 0.4 and 0.7 gives 0.4.
            // With no running operation, the infinity start value becomes 0.
            var machineCurrentOperation = Machines.Select(x => x.CurrentOperation).FirstOrDefault(x => x != null);
            var newProgress = float.PositiveInfinity;

            foreach (var machine in Machines.Where(x => x.CurrentOperation != null))
            {
                newProgress = Math.Min(newProgress, machine.CurrentOperationProgress);
            }

            newProgress = float.IsInfinity(newProgress) ? 0 : newProgress;

            // The event fires only when the progress or the operation actually changes.
            if (newProgress != Cluster.CurrentOperationProgress || machineCurrentOperation != Cluster.CurrentOperation)
            {
                Cluster.CurrentOperation = machineCurrentOperation;
                Cluster.CurrentOperationProgress = newProgress;
                _eventAggregator.GetEvent<CurrentOperationProgressChanged>()
                    .Publish(new CurrentOperationProgressChangedEventArgs(Cluster.CurrentOperationProgress, Cluster.CurrentOperation));
            }            
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public async Task Initialize(IClusterConnectionSession<TMachine, TMachineStatus> session)
        {
            // Replaces the whole machine set with what the session reports. The remote list holds
            // the session's objects directly. The active list holds fresh factory machines with a
            // localized name and the reported status, in the same order.
            var newStatus = await session.GetStatus();

            _activeConfiguration.Clear();
            _remoteConfiguration.Clear();

            foreach (var machine in newStatus)
            {
                var instance = _machineFactory.CreateMachine(
                    machine.Id,
                    _localizationService.GetString("MachineNameTemplate").Set("machineId", machine.Id));

                instance.Status = machine.Status;
                _remoteConfiguration.Add(machine);
                _activeConfiguration.Add(instance);
            }

            UpdateClusterStatus();
        }

        public IMachinesStateEditContext<TMachine, TMachineStatus> EditConfiguration()
        {
            // Each call makes an independent editing copy; nothing reaches the cluster until
            // SaveChanges is called.
            return new EditContext(Machines, this);
        }

        /// <summary>
        /// Gets local index of the camera on the local machine
        /// </summary>
        public int GetLocalCameraIndex(int cameraId)
        {
            // Throws with a localized CameraNotFound message when no camera has the id.
            var camera = _activeConfiguration.SelectMany(x => x.Cameras).FirstOrDefault(x => x.Id == cameraId);
            if (camera == null)
                throw new Exception(_localizationService.GetString("CameraNotFound").Set("cameraId", cameraId));

            return camera.LocalId;
        }

        public int GetGlobalCameraIndex(int machineId, int cameraId)
        {
            // Looks up a camera by its owning machine id and per-machine local id. Unlike the
            // other lookups, a miss returns -1 instead of throwing.
            var camera = _activeConfiguration.SelectMany(x => x.Cameras).FirstOrDefault(x => x.Machine == machineId && x.LocalId == cameraId);
            if (camera == null)
            {
                return -1;
            }

            return camera.Id;
        }

        /// <summary>
        /// Gets camera by identifier
        /// </summary>
        /// <exception cref="Exception">Camera not found</exception>
        public Camera GetCamera(int cameraId)
        {
            var camera = _activeConfiguration.SelectMany(x => x.Cameras).FirstOrDefault(x => x.Id == cameraId);
            if (camera == null)
                throw new Exception(_localizationService.GetString("CameraNotFound").Set("cameraId", cameraId));

            return camera;
        }

        public ICaptureDevice GetDevice(Type deviceType, int deviceId)
        {
            // Only the Camera type is handled; any other type throws with a localized
            // DeviceTypeNotFound message.
            if (deviceType == typeof(Camera))
            {
                var camera = _activeConfiguration.SelectMany(x => x.Cameras).FirstOrDefault(x => x.Id == deviceId);
                if (camera == null)
                    throw new Exception(_localizationService.GetString("CameraNotFound").Set("cameraId", deviceId));

                return camera;
            }

            throw new Exception(_localizationService.GetString("DeviceTypeNotFound")
                .Set("deviceType", deviceType.FullName));
        }

        /// <summary>
        /// Marks every machine as running the given operation at zero progress and returns a
        /// tracker whose Dispose clears it, so callers can wrap the work in a using block.
        /// </summary>
        public IDisposable TrackProgress(object code)
        {
            SetCurrentOperationCode(code);
            return new ProgressTracker(this);
        }

        private void SetCurrentOperationCode(object code)
        {
            // Resetting every machine's progress to 0 also restarts the cluster progress at 0.
            foreach (var machine in Machines)
            {
                machine.CurrentOperation = code;
                machine.CurrentOperationProgress = 0;
            }

            UpdateClusterOperationProgress();
        }

        #endregion

        #region Inner types for bulk operations

        /// <summary>
        /// Builds changeset from list of <see cref="ObjectsDifference"/>
        /// </summary>
        private class ChangesList : IParametersEditChanges
        {
            private readonly List<Changes> _changes;

            public ChangesList(List<Changes> changes)
            {
                _changes = changes;
            }

            /// <inheritdoc />
            public bool ParameterOfTypeChanged(DeviceParameterType type)
            {
                // True as soon as any machine's change set touches a parameter of the given type.
                foreach (var change in _changes)
                {
                    if (change.ParameterOfTypeChanged(type))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Contains changeset for particular machine
        /// </summary>
        private class Changes : IParametersEditChanges
        {
            public readonly ObjectsDifference[] Differences;
            public readonly TMachine Machine;
            public readonly Type Type;
            public Changes(ObjectsDifference[] differences, TMachine machine, Type type)
            {
                Differences = differences;
                Machine = machine;
                Type = type;
            }

            /// <summary>
            /// Updates parameters in the machine inplace
            /// </summary>
            public void Apply()
            {
                // Difference i is applied to camera i of the machine, relying on the index order
                // set by BuildChanges.
                for (int i = 0; i < Differences.Length; i++)
                {
                        Differences[i].Apply(Machine.Cameras[i]);
                }
            }

            /// <inheritdoc />
            public bool ParameterOfTypeChanged(DeviceParameterType type)
            {
                for (int i = 0; i < Differences.Length; i++)
                {
                    var camera = Machine.Cameras[i];

                    foreach (var pair in Differences[i].ChangedParameters)
                    {
                        // Each changed parameter id is resolved against the camera's definition to
                        // read its type. The first match ends the search.
                        var param = camera.Parameters.Definition.FindById(pair.Key);

                        if (param.Type == type)
                            return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Captures diffeence between two machine configurations and applies them.
        /// </summary>
        private class EditContext : IMachinesStateEditContext<TMachine, TMachineStatus>
        {
            private readonly MachineRepositoryBase<TMachine, TMachineStatus, TMachineStatusUpdateData> _repository;
            private readonly MachinesCollection _originalState;

            public IMachinesCollection<TMachine, TMachineStatus> Machines { get; }

            public EditContext(IMachinesCollection<TMachine, TMachineStatus> machines, 
                MachineRepositoryBase<TMachine, TMachineStatus, TMachineStatusUpdateData> repository)
            {
                _repository = repository;
                Machines = machines;
                // Two separate clones are made: one kept untouched as the baseline and one exposed
                // for editing, so edits can be compared with the state at the time the context was
                // created.
                _originalState = new MachinesCollection(machines.Select(CloneMachine).ToList());
                Machines = new MachinesCollection(machines.Select(CloneMachine).ToList());
            }

            private TMachine CloneMachine(TMachine machine)
            {
                // Clones keep the same id and name. Each camera gets its own CameraParameters with
                // copied values, which is passed to the camera constructor used by DeepClone.
                var result = _repository._machineFactory.CreateMachine(machine.Id, machine.Name);

                foreach (var camera in machine.Cameras)
                {
                    var parameters = new CameraParameters(camera.Parameters.Definition);

                    foreach (var valuePair in camera.Parameters.Values)
                    {
                        parameters.Values[valuePair.Key] = valuePair.Value;
                    }

                    result.Cameras.Add(Utility.DeepClone(camera,
                        t => new Camera(t.Machine, t.Id, t.LocalId, t.HardwareId, parameters)));
                }

                return result;
            }

            private List<Changes> BuildChanges()
            {
                var changes = new List<Changes>();

                // Edited machines are compared with the baseline and with the repository's current
                // remote configuration.
                changes.AddRange(MachineRepositoryBase<TMachine, TMachineStatus, TMachineStatusUpdateData>.BuildChanges(Machines, _originalState, _repository.RemoteConfiguration, x => x.Cameras));

                return changes;
            }

            public async Task SaveChanges(IClusterConnectionSession<TMachine, TMachineStatus> communicationSession)
            {
                // Order matters: changes go to the cluster first, are then applied locally, then
                // CameraParametersChangedEvent is published, and then settings are saved. If the
                // cluster call throws, none of the later steps run.
                var changes = BuildChanges();

                await _repository.ProcessChanges(
                    changes,
                    communicationSession);

                foreach (var change in changes)
                {
                    if (change.Type == typeof(Camera))
                        change.Apply();
                }

                _repository._eventAggregator.GetEvent<CameraParametersChangedEvent>().Publish(
                    new CameraParametersChangedEvent.EventArgs(new ChangesList(changes)));

                _repository.SaveSettings();
            }
        }

        /// <summary>
        /// Clears UI notifications about pending operations
        /// </summary>
        private class ProgressTracker : IDisposable
        {
            private readonly MachineRepositoryBase<TMachine, TMachineStatus, TMachineStatusUpdateData> _repository;

            public ProgressTracker(MachineRepositoryBase<TMachine, TMachineStatus, TMachineStatusUpdateData> repository)
            {
                _repository = repository;
            }

            /// <inheritdoc />
            public void Dispose()
            {
                // Setting the code to null marks all machines idle and resets progress to 0, which
                // updates the cluster progress.
                _repository.SetCurrentOperationCode(null);
            }
        }

        /// <summary>
        /// Read-only wrapper over a list that stays live, so later changes to the backing list show
        /// through.
        /// </summary>
        protected class MachinesCollection : ReadOnlyCollection<TMachine>, IMachinesCollection<TMachine, TMachineStatus>
        {
            public MachinesCollection(IList<TMachine> list) : base(list)
            {
            }
        }

        #endregion
    }
}
