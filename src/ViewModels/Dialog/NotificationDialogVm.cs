/*
 * View model for a simple message dialog with an optional progress display. The code that shows it
 * keeps the instance, updates NotificationMessage and Progress while it is visible, and calls Hide
 * to close it. Hide's argument becomes the result that DialogService.ShowModal returns.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BulletTime.ViewModels.Dialog
{
    public class NotificationDialogVm : BulletTime.Services.IDialogVm, INotifyPropertyChanged
    {
        private int _progress;
        private string _notificationMessage;


        public event EventHandler<object> Closed;
        public event PropertyChangedEventHandler PropertyChanged;

        public string NotificationMessage
        {
            get => _notificationMessage;
            set
            {
                if (value == _notificationMessage) return;
                _notificationMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// No range is enforced here; any int is stored and reported.
        /// </summary>
        public int Progress
        {
            get => _progress;
            set
            {
                if (value == _progress) return;
                _progress = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Fixed at construction, so whether progress is shown cannot change while the dialog is
        /// visible.
        /// </summary>
        public bool ShowProgress { get; }

        public NotificationDialogVm(string notificationMessage, bool showProgress = false)
        {
            NotificationMessage = notificationMessage;
            ShowProgress = showProgress;
        }

        public void Hide(object result = null)
        {
            OnClosed(result);
        }

        protected virtual void OnClosed(object e)
        {
            Closed?.Invoke(this, e);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
