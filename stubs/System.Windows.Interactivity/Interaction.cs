// Stands in for the Blend SDK's System.Windows.Interactivity library: only the members that the
// program, the Livet replacement and the windows call.
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Markup;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// A behavior, trigger or action that is attached to one element. It is a Freezable held in a
    /// collection that is the element's property value, so that its bindings see the element's
    /// DataContext.
    /// </summary>
    public abstract class AttachableObject : Freezable
    {
        protected DependencyObject Element { get; private set; }

        internal void Attach(DependencyObject element)
        {
            this.Element = element;
            this.OnAttached();
        }

        internal void Detach()
        {
            this.OnDetaching();
            this.Element = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(this.GetType());
        }
    }

    /// <summary>
    /// Attaches each item added to it to its element, once it has one.
    /// </summary>
    public class AttachableCollection<T> : FreezableCollection<T> where T : AttachableObject
    {
        private DependencyObject element;

        public AttachableCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += this.OnCollectionChanged;
        }

        internal void Attach(DependencyObject element)
        {
            this.element = element;
            foreach (var item in this)
                item.Attach(element);
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.element == null)
                return;
            if (e.OldItems != null)
                foreach (T item in e.OldItems)
                    item.Detach();
            if (e.NewItems != null)
                foreach (T item in e.NewItems)
                    item.Attach(this.element);
        }
    }

    public static class Interaction
    {
        // Registered under other names than Behaviors and Triggers, so that XAML goes through the
        // getters, which create the collections.
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(AttachableCollection<AttachableObject>), typeof(Interaction));
        private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached("ShadowTriggers", typeof(AttachableCollection<AttachableObject>), typeof(Interaction));

        public static AttachableCollection<AttachableObject> GetBehaviors(DependencyObject obj)
        {
            return GetCollection(obj, BehaviorsProperty);
        }

        public static AttachableCollection<AttachableObject> GetTriggers(DependencyObject obj)
        {
            return GetCollection(obj, TriggersProperty);
        }

        private static AttachableCollection<AttachableObject> GetCollection(DependencyObject obj, DependencyProperty property)
        {
            var collection = (AttachableCollection<AttachableObject>)obj.GetValue(property);
            if (collection == null)
            {
                collection = new AttachableCollection<AttachableObject>();
                obj.SetValue(property, collection);
                collection.Attach(obj);
            }
            return collection;
        }
    }

    public abstract class Behavior<T> : AttachableObject where T : DependencyObject
    {
        protected T AssociatedObject
        {
            get { return (T)this.Element; }
        }
    }

    public abstract class TriggerAction : AttachableObject
    {
        protected internal abstract void Invoke(object parameter);
    }

    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected T AssociatedObject
        {
            get { return (T)this.Element; }
        }
    }

    [ContentProperty("Actions")]
    public abstract class TriggerBase<T> : AttachableObject where T : DependencyObject
    {
        private static readonly DependencyProperty ActionsProperty = DependencyProperty.Register("Actions", typeof(AttachableCollection<TriggerAction>), typeof(TriggerBase<T>));

        protected TriggerBase()
        {
            this.SetValue(ActionsProperty, new AttachableCollection<TriggerAction>());
        }

        public AttachableCollection<TriggerAction> Actions
        {
            get { return (AttachableCollection<TriggerAction>)this.GetValue(ActionsProperty); }
        }

        protected T AssociatedObject
        {
            get { return (T)this.Element; }
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            this.Actions.Attach(this.Element);
        }

        protected void InvokeActions(object parameter)
        {
            foreach (var action in this.Actions)
                action.Invoke(parameter);
        }
    }

    /// <summary>
    /// Invokes its actions each time its element raises the event named by EventName.
    /// </summary>
    public class EventTrigger : TriggerBase<DependencyObject>
    {
        public string EventName { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
            var info = this.AssociatedObject.GetType().GetEvent(this.EventName);
            var method = typeof(EventTrigger).GetMethod("OnEvent", BindingFlags.NonPublic | BindingFlags.Instance);
            info.AddEventHandler(this.AssociatedObject, Delegate.CreateDelegate(info.EventHandlerType, this, method));
        }

        private void OnEvent(object sender, EventArgs e)
        {
            this.InvokeActions(e);
        }
    }

    public class InvokeCommandAction : TriggerAction<DependencyObject>
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(InvokeCommandAction));

        public ICommand Command
        {
            get { return (ICommand)this.GetValue(CommandProperty); }
            set { this.SetValue(CommandProperty, value); }
        }

        protected internal override void Invoke(object parameter)
        {
            var command = this.Command;
            if (command != null && command.CanExecute(null))
                command.Execute(null);
        }
    }
}
