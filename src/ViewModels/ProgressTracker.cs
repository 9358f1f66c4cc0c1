/*
 * Forwards CurrentOperationProgressChanged events, on the UI thread, to a callback as a progress
 * value and an operation object. Forwarding lasts until Dispose releases the subscription token.
 */
using System;
using BulletTime.Model.Events;
using Prism.Events;

namespace BulletTime.ViewModels
{
    public class ProgressTracker : IDisposable
    {
        private readonly Action<double, object> _callback;
        private readonly SubscriptionToken _token;


        public ProgressTracker(IEventAggregator eventAggregator, Action<double, object> callback)
        {
            _callback = callback;
            _token = eventAggregator.GetEvent<CurrentOperationProgressChanged>().Subscribe(OnProgressChanged, ThreadOption.UIThread);
        }
        
        private void OnProgressChanged(CurrentOperationProgressChangedEventArgs obj)
        {
            _callback(obj.Progress, obj.Operation);
        }

        public void Dispose()
        {
            _token.Dispose();
        }
    }
}
