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
        /// messenger trigger.
        /// </summary>
        public void CloseWindow()
        {
            Messenger.Raise(new InteractionMessage("CloseWindow"));
        }
    }
}
