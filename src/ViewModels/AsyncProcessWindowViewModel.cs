using System;
using System.Windows.Threading;
using Livet;
using Livet.Messaging;
using Livet.Commands;

namespace Belvetra.FutonWriter.ViewModels
{
    public class AsyncProcessWindowViewModel : ViewModel
    {
        private string _ProcessDescription;
        public string ProcessDescription
        {
            get { return _ProcessDescription; }
            set
            {
                if (_ProcessDescription == value)
                    return;
                _ProcessDescription = value;
                RaisePropertyChanged("ProcessDescription");
            }
        }

        /// <summary>
        /// The view closes itself on the "CloseWindow" message; the key must match the view's
        /// messenger trigger. The message is raised on the UI thread once the window opened by the
        /// modal call has come up, so a close asked for before that is not lost.
        /// </summary>
        public void CloseWindow()
        {
            DispatcherHelper.UIDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => Messenger.Raise(new InteractionMessage("CloseWindow"))));
        }
    }
}
