// Stands in for the Livet MVVM library: its messages, and the message triggers and actions that
// the windows use, built on the System.Windows.Interactivity replacement.
using System;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Threading;
using Livet.Messaging;

namespace Livet.Messaging
{
    public class InteractionMessage
    {
        public InteractionMessage(string messageKey)
        {
            this.MessageKey = messageKey;
        }

        public string MessageKey { get; private set; }
    }

    /// <summary>
    /// Unknown leaves the mode to the window's action.
    /// </summary>
    public enum TransitionMode
    {
        Unknown,
        Normal,
        Modal
    }

    public class TransitionMessage : InteractionMessage
    {
        public TransitionMessage(ViewModel transitionViewModel, string messageKey) : this(transitionViewModel, TransitionMode.Unknown, messageKey)
        {
        }

        public TransitionMessage(ViewModel transitionViewModel, TransitionMode mode, string messageKey) : base(messageKey)
        {
            this.TransitionViewModel = transitionViewModel;
            this.Mode = mode;
        }

        public ViewModel TransitionViewModel { get; private set; }
        public TransitionMode Mode { get; private set; }
    }

    /// <summary>
    /// With nobody listening, Raise does nothing.
    /// </summary>
    public class InteractionMessenger
    {
        public event EventHandler<InteractionMessage> Raised;

        public void Raise(InteractionMessage message)
        {
            var handler = this.Raised;
            if (handler != null)
                handler(this, message);
        }
    }
}

namespace Livet.Behaviors.Messaging
{
    /// <summary>
    /// Runs its actions with each message of its key that its messenger raises, on its element's
    /// thread.
    /// </summary>
    public class InteractionMessageTrigger : TriggerBase<FrameworkElement>
    {
        public static readonly DependencyProperty MessengerProperty = DependencyProperty.Register("Messenger", typeof(InteractionMessenger), typeof(InteractionMessageTrigger), new PropertyMetadata(OnMessengerChanged));

        public InteractionMessenger Messenger
        {
            get { return (InteractionMessenger)this.GetValue(MessengerProperty); }
            set { this.SetValue(MessengerProperty, value); }
        }

        public string MessageKey { get; set; }

        private static void OnMessengerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var trigger = (InteractionMessageTrigger)d;
            if (e.OldValue != null)
                ((InteractionMessenger)e.OldValue).Raised -= trigger.OnRaised;
            if (e.NewValue != null)
                ((InteractionMessenger)e.NewValue).Raised += trigger.OnRaised;
        }

        private void OnRaised(object sender, InteractionMessage message)
        {
            if (message.MessageKey != this.MessageKey)
                return;
            if (this.Dispatcher.CheckAccess())
                this.InvokeActions(message);
            else
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => this.InvokeActions(message)));
        }
    }

    /// <summary>
    /// Opens a window of WindowType on the message's view model, owned by the trigger's window.
    /// </summary>
    public class TransitionInteractionMessageAction : TriggerAction<FrameworkElement>
    {
        public Type WindowType { get; set; }
        public TransitionMode Mode { get; set; }

        protected override void Invoke(object parameter)
        {
            var message = (TransitionMessage)parameter;
            var window = (Window)Activator.CreateInstance(this.WindowType);
            window.DataContext = message.TransitionViewModel;
            window.Owner = Window.GetWindow(this.AssociatedObject);
            // The result of ShowDialog is dropped here, so no dialog result reaches the view
            // model; in Livet a modal transition stores it in the message's response.
            if ((message.Mode == TransitionMode.Unknown ? this.Mode : message.Mode) == TransitionMode.Modal)
                window.ShowDialog();
            else
                window.Show();
        }
    }
}

namespace Livet.Behaviors.Messaging.Windows
{
    public class WindowInteractionMessageAction : TriggerAction<FrameworkElement>
    {
        /// <summary>
        /// This stub ignores the message and always closes the trigger's window. Livet reads a
        /// WindowActionMessage, whose action can also minimize, maximize, restore or activate the
        /// window.
        /// </summary>
        protected override void Invoke(object parameter)
        {
            Window.GetWindow(this.AssociatedObject).Close();
        }
    }
}
