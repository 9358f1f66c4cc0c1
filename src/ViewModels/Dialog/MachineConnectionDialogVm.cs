/*
 * View model for the cluster connection dialog. It listens for MachineConnectionStatusChangedEvent
 * on the UI thread, raised by ApplicationServiceBase when a server connects or disconnects. Each
 * event resizes the machine list to the cluster size it reports, updates the matching machine's
 * connected flag, and recomputes the status text. Close raises Closed with EventArgs.Empty as the
 * dialog result.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BulletTime.Annotations;
using BulletTime.Model.Events;
using BulletTime.Services;
using Prism.Events;

namespace BulletTime.ViewModels.Dialog
{
    public class MachineConnectionDialogVm : INotifyPropertyChanged, IDialogVm
    {
        /// <summary>
        /// Per-machine state. Each flag raises PropertyChanged only when its value actually
        /// changes.
        /// </summary>
        public class MachineVm : INotifyPropertyChanged
        {
            private bool _isConnected;
            private bool _isError;
            private bool _isWarning;

            public int MachineId { get; }

            public bool IsConnected
            {
                get => _isConnected;
                set
                {
                    if (value == _isConnected) return;
                    _isConnected = value;
                    OnPropertyChanged();
                }
            }

            public bool IsWarning
            {
                get => _isWarning;
                set
                {
                    if (value == _isWarning) return;
                    _isWarning = value;
                    OnPropertyChanged();
                }
            }

            public bool IsError
            {
                get => _isError;
                set
                {
                    if (value == _isError) return;
                    _isError = value;
                    OnPropertyChanged();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public MachineVm(int machineId, bool isConnected, bool isError)
            {
                MachineId = machineId;
                IsConnected = isConnected;
                IsError = isError;
            }

            [NotifyPropertyChangedInvocator]
            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string _status;

        public ObservableCollection<MachineVm> Machines { get; } = new ObservableCollection<MachineVm>();

        public event EventHandler<object> Closed;
        public event PropertyChangedEventHandler PropertyChanged;
        public string Status
        {
            get => _status;
            set
            {
                if (value == _status) return;
                _status = value;
                OnPropertyChanged();
            }
        }

        public MachineConnectionDialogVm(IEventAggregator eventAggregator)
        {
            Status = "Searching for servers...";
            eventAggregator.GetEvent<MachineConnectionStatusChangedEvent>().Subscribe(OnMachineConnectionStatusChanged, ThreadOption.UIThread);
        }

        private void OnMachineConnectionStatusChanged(MachineConnectionStatusChangedEvent.EventArgs obj)
        {
            // Machine ids are 1-based and follow list positions. MachinesInCluster 3 on an empty
            // list adds ids 1, 2 and 3; shrinking removes from the end, so ids stay 1..N.
            while (Machines.Count < obj.ServerInfo.MachinesInCluster)
            {
                Machines.Add(new MachineVm(Machines.Count + 1, false, false));
            }

            while (Machines.Count > obj.ServerInfo.MachinesInCluster)
            {
                Machines.RemoveAt(Machines.Count - 1);
            }

            // An id outside 1..N matches nothing, and only the list size and status are updated.
            var machine = Machines.FirstOrDefault(x => x.MachineId == obj.ServerInfo.MachineId);
            if (machine != null)
            {
                machine.IsConnected = obj.EventType == ConnectionEventType.Connected;
                UpdateMachineStatus(machine);
            }

            // With no machines the status text is left unchanged. With 3 machines of which 2 are
            // connected, it reads "Connecting to servers...".
            if (Machines.Count > 0)
                Status = Machines.Any(x => x.IsConnected == false) ? "Connecting to servers..." : "Ready";
        }



        /// <summary>
        /// Called after IsConnected has been updated. This class itself sets only IsConnected, and
        /// the warning and error flags are left to overrides or other callers.
        /// </summary>
        protected virtual void UpdateMachineStatus(MachineVm machine)
        {
        }

        public void Close()
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
