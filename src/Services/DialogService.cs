/*
 * Shows modal dialogs one at a time from a priority queue. ShowModal queues a Dialog, publishes
 * the highest-priority entry through ShowDialogEvent, and awaits the view model's Closed event,
 * whose argument becomes the result. It then removes the entry and publishes the next one, or
 * null. The helper methods build GenericDialogVm instances whose buttons supply that result. The
 * class also wraps the system save-file and folder-picker dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using BulletTime.Model;
using BulletTime.Model.Events;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;


namespace BulletTime.Services
{
    public class DialogService
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ILocalizationService _localizationService;
        private long _id;

        public IDialog CurrentDialog { get; private set; }

        public DialogService(IEventAggregator eventAggregator, ILocalizationService localizationService)
        {
            _eventAggregator = eventAggregator;
            _localizationService = localizationService;
        }

        /// <summary>
        /// async void: the caller cannot await the dialog or see its exceptions. The button's value
        /// is null.
        /// </summary>
        public async void ShowErrorDialog(string message, string details, string okText)
        {
            await ShowModal("GenericDialog", new GenericDialogVm(DialogType.Error, message, details){Buttons = {new DialogButton(okText, null)}}, 1);
        }

        public async Task<bool> ShowErrorDialogWithConfirmation(string message, string details, string okText, string cancelText)
        {
            // The cast expects the dialog to close with one of the bool button values. A null or
            // non-bool result would throw on unboxing.
            return (bool)await ShowModal("GenericDialog", new GenericDialogVm(DialogType.Error, message, details)
            {
                Buttons =
                {
                    new DialogButton(okText, true), new DialogButton(cancelText, false)
                }
            }, 1);
        }

        public async Task<bool> ShowConfirmation(string message, string details)
        {
            return (bool)await ShowModal("GenericDialog", new GenericDialogVm(DialogType.Confirmation, message, details)
            {
                Buttons =
                {
                    new DialogButton(_localizationService.GetString("Yes"), true),
                    new DialogButton(_localizationService.GetString("No"), false)
                }
            }, 1);
        }

        public async void ShowNotification(string message, string details)
        {
            await ShowModal("GenericDialog", new GenericDialogVm(DialogType.Information, message, details)
            {
                Buttons =
                {
                    new DialogButton(_localizationService.GetString("Ok"), true)
                }
            }, 1);
        }



        public async void Show(string viewKey, IDialogVm viewModel, int priority, bool allowSystemNavigation = false)
        {
            await ShowModal(viewKey, viewModel, priority, allowSystemNavigation);
        }


        /// <summary>
        /// Priority must be zero or more. Higher values pre-empt lower ones, and a preempted dialog
        /// comes back once the higher one closes.
        /// </summary>
        public async Task<object> ShowModal(string viewKey, IDialogVm viewModel, int priority, bool allowSystemNavigation = false)
        {
            if (priority < 0)
                throw new ArgumentOutOfRangeException(nameof(priority));

            // Interlocked gives each dialog a unique, increasing id even when called from several
            // threads. Show uses it to break priority ties.
            var id = Interlocked.Increment(ref _id);
            var dialog = new Dialog(id, priority, viewKey, viewModel)
            {
                AllowSystemNavigation = allowSystemNavigation
            };

            lock (_dialogQueue)
            {
                _dialogQueue.Add(dialog);
            }

            Show();
            var result = await dialog.WaitForDialogTask.Task;

            lock (_dialogQueue)
            {
                _dialogQueue.Remove(dialog);
            }

            // Republishes after removal so the next waiting dialog, or null when the queue is
            // empty, replaces the closed one.
            Show();

            return result;
        }

        /// <summary>
        /// Picks the highest priority and, within it, the largest Id, so the newest dialog wins.
        /// Trace: [A(p1,id1), B(p1,id2), C(p0,id3)]: A sets priority 1 and id -1; B ties and -1
        /// &lt; 2, so B is chosen; C is lower and skipped. Result: B.
        /// </summary>
        private void Show()
        {
            long id = long.MinValue;
            int priority = int.MinValue;

            Dialog dialog = null;
            lock (_dialogQueue)
            {
                foreach (var d in _dialogQueue)
                {
                    if (d.Priority > priority)
                    {
                        priority = d.Priority;
                        id = -1;
                        dialog = d;
                    }
                    else if (d.Priority == priority)
                    {
                        if (id < d.Id)
                        {
                            id = d.Id;
                            dialog = d;
                        }
                    }
                }
            }
            CurrentDialog = dialog;
            // An empty queue publishes null, which DialogVm turns into "no dialog visible".
            _eventAggregator.GetEvent<ShowDialogEvent>().Publish(dialog);
        }

        private readonly List<Dialog> _dialogQueue = new List<Dialog>();

        /// <summary>
        /// Connects the view model's Closed event to WaitForDialogTask. Unsubscribing and
        /// TrySetResult make a second close harmless.
        /// </summary>
        private class Dialog : IDialog
        {
            public int Priority { get; }
            public long Id { get; }
            public string ViewKey { get; }
            public IDialogVm ViewModel { get; }
            public bool AllowNavigation { get; set; }

            public bool AllowSystemNavigation { get; set; }

            public readonly TaskCompletionSource<object> WaitForDialogTask = new TaskCompletionSource<object>();

            public Dialog(long id, int priority, string view, IDialogVm viewModel)
            {
                Id = id;
                Priority = priority;
                ViewKey = view;
                ViewModel = viewModel;

                viewModel.Closed += ViewModelOnClosed;
            }

            void ViewModelOnClosed(object sender, object o)
            {
                ViewModel.Closed -= ViewModelOnClosed;
                WaitForDialogTask.TrySetResult(o);
            }
        }
        public class GenericDialogVm : IDialogVm
        {
            public event EventHandler<object> Closed;

            public string Message { get; }
            public string Details { get; }
            public DialogType Type { get; }

            public List<DialogButton> Buttons { get; } = new List<DialogButton>();

            public ICommand ButtonClickedCommand { get; }


            public GenericDialogVm(DialogType type, string message, string details)
            {
                Type = type;
                Details = details;
                Message = message;
                ButtonClickedCommand = new DelegateCommand<object>(OnButtonClicked);
            }

            /// <summary>
            /// Any command parameter closes the dialog and becomes the dialog's result.
            /// </summary>
            private void OnButtonClicked(object obj)
            {
                OnClosed(obj);
            }


            protected virtual void OnClosed(object e)
            {
                Closed?.Invoke(this, e);
            }
        }

        public Stream OpenSaveFileDialog(string defaultName, string filter)
        {
            var fileDialog = new SaveFileDialog()
            {
                Filter = filter,
                FileName = defaultName,
                OverwritePrompt = true
            };
            // ShowDialog returns a nullable bool, so only an explicit true opens the file. The
            // caller owns the returned stream; cancelling returns null.
            if (fileDialog.ShowDialog() == true)
                return fileDialog.OpenFile();
            else
                return null;
        }

        public string OpenSelectFolderDialog(string defaultPath = null)
        {
            using (System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (defaultPath != null)
                    folderDialog.SelectedPath = defaultPath;

                // Returns null when the user cancels or when the chosen path is blank.
                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                    return folderDialog.SelectedPath;
            }
            return null;
        }
    }
}
