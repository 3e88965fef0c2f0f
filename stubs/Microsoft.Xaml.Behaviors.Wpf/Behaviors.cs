// Stand-in for the Microsoft.Xaml.Behaviors.Wpf package (not served here): the behavior and trigger action
// bases, and event triggers attached to elements from XAML through Interaction.Triggers. They are
// Freezables, so bindings inside them see the element's data context.
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
{
    public interface IAttachedObject
    {
        DependencyObject? AssociatedObject { get; }
        void Attach(DependencyObject dependencyObject);
        void Detach();
    }

    /// <summary>
    /// What behaviors and trigger actions share: attaching to one element of the type they are made for.
    /// </summary>
    public abstract class AttachableObject : Animatable, IAttachedObject
    {
        private readonly Type _associatedType;
        private DependencyObject? _associatedObject;

        protected AttachableObject(Type associatedType) => _associatedType = associatedType;

        DependencyObject? IAttachedObject.AssociatedObject => _associatedObject;

        protected DependencyObject? AssociatedObjectCore => _associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            if (!_associatedType.IsInstanceOfType(dependencyObject))
            {
                throw new InvalidOperationException($"{GetType().Name} attaches to {_associatedType.Name}, not {dependencyObject.GetType().Name}.");
            }

            _associatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            _associatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
    }

    public abstract class Behavior(Type associatedType) : AttachableObject(associatedType);

    public abstract class Behavior<T>() : Behavior(typeof(T)) where T : DependencyObject
    {
        protected T AssociatedObject => (T)AssociatedObjectCore!;
    }

    public abstract class TriggerAction(Type associatedType) : AttachableObject(associatedType)
    {
        internal void CallInvoke(object parameter) => Invoke(parameter);

        protected abstract void Invoke(object parameter);
    }

    public abstract class TriggerAction<T>() : TriggerAction(typeof(T)) where T : DependencyObject
    {
        protected T AssociatedObject => (T)AssociatedObjectCore!;
    }

    /// <summary>
    /// Runs its actions when the element raises the named event (Loaded by default).
    /// </summary>
    [ContentProperty(nameof(Actions))]
    public class EventTrigger : Animatable, IAttachedObject
    {
        private DependencyObject? _associatedObject;
        private Delegate? _handler;
        private EventInfo? _event;

        public EventTrigger() => Actions = new AttachedCollection<TriggerAction>(() => _associatedObject);

        public EventTrigger(string eventName) : this() => EventName = eventName;

        public string EventName { get; set; } = "Loaded";

        public AttachedCollection<TriggerAction> Actions { get; }

        DependencyObject? IAttachedObject.AssociatedObject => _associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            _associatedObject = dependencyObject;
            foreach (var action in Actions)
            {
                action.Attach(dependencyObject);
            }

            _event = dependencyObject.GetType().GetEvent(EventName)
                ?? throw new ArgumentException($"{dependencyObject.GetType().Name} has no event {EventName}.");
            // (object, object) binds to any (sender, args) handler type.
            var raise = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!;
            _handler = Delegate.CreateDelegate(_event.EventHandlerType!, this, raise);
            _event.AddEventHandler(dependencyObject, _handler);
        }

        public void Detach()
        {
            if (_event is not null && _associatedObject is not null)
            {
                _event.RemoveEventHandler(_associatedObject, _handler);
            }

            foreach (var action in Actions)
            {
                action.Detach();
            }

            _associatedObject = null;
        }

        private void OnEvent(object? sender, object? eventArgs)
        {
            foreach (var action in Actions)
            {
                action.CallInvoke(eventArgs!);
            }
        }

        protected override Freezable CreateInstanceCore() => new EventTrigger();
    }

    /// <summary>
    /// Attaches what is added to the element the collection belongs to, and detaches what is removed.
    /// </summary>
    public class AttachedCollection<T> : FreezableCollection<T> where T : DependencyObject, IAttachedObject
    {
        private readonly Func<DependencyObject?> _owner;

        internal AttachedCollection(Func<DependencyObject?> owner)
        {
            _owner = owner;
            ((INotifyCollectionChanged)this).CollectionChanged += (_, e) =>
            {
                foreach (T item in e.OldItems ?? Array.Empty<T>())
                {
                    item.Detach();
                }

                if (_owner() is { } element)
                {
                    foreach (T item in e.NewItems ?? Array.Empty<T>())
                    {
                        item.Attach(element);
                    }
                }
            };
        }
    }

    public sealed class TriggerCollection : AttachedCollection<EventTrigger>
    {
        internal TriggerCollection(DependencyObject owner) : base(() => owner)
        {
        }
    }

    public static class Interaction
    {
        private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
            "ShadowTriggers", typeof(TriggerCollection), typeof(Interaction));

        public static TriggerCollection GetTriggers(DependencyObject element)
        {
            if (element.GetValue(TriggersProperty) is not TriggerCollection triggers)
            {
                triggers = new TriggerCollection(element);
                element.SetValue(TriggersProperty, triggers);
            }

            return triggers;
        }
    }
}
