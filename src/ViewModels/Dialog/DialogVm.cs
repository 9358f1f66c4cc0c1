/*
 * View model for the dialog host. It follows the DialogService queue through ShowDialogEvent on
 * the UI thread and exposes the current dialog and its visibility. The constructor also reads
 * CurrentDialog, so a dialog already shown before this view model existed is displayed.
 */
using Prism.Events;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BulletTime.Model.Events;
using BulletTime.Services;


namespace BulletTime.ViewModels.Dialog
{
    public class DialogVm : INotifyPropertyChanged
    {
        private bool _isDialogVisible;
        private IDialog _dialog;

        public bool IsDialogVisible
        {
            get => _isDialogVisible;
            set
            {
                if (value == _isDialogVisible) return;
                _isDialogVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// With no dialog, navigation is allowed; otherwise the dialog decides.
        /// </summary>
        public bool AllowNavigation
        {
            get => _dialog == null || _dialog.AllowNavigation;
        }

        public bool AllowSystemNavigation
        {
            get => _dialog == null || _dialog.AllowSystemNavigation;
        }

        public IDialog Dialog
        {
            get => _dialog;
            set
            {
                if (Equals(value, _dialog)) return;
                _dialog = value;
                OnPropertyChanged();
                // Both flags are computed from Dialog, so their bindings must be refreshed
                // whenever it changes.
                OnPropertyChanged(nameof(AllowNavigation));
                OnPropertyChanged(nameof(AllowSystemNavigation));
            }
        }

        public DialogVm(IEventAggregator eventAggregator, DialogService dialogService)
        {
            eventAggregator.GetEvent<ShowDialogEvent>().Subscribe(OnShowDialog, ThreadOption.UIThread);
            OnShowDialog(dialogService.CurrentDialog);
        }

        private void OnShowDialog(IDialog dialog)
        {
            Dialog = dialog;
            IsDialogVisible = dialog != null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
